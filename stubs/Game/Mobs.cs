// Stand-ins for the game's creatures: MushroomZombie and its manager, Mob (with Scorpion), BeeSwarm and
// Beehive, GhostBall and its spawner, Looker, Tornado and its spawner, Condor, Mandrake, the tick (Bugfix)
// and BugPhobia: only what src/ uses.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

// A zombie: a character driven by its own mind.
public class MushroomZombie : MonoBehaviourPun
{
    public enum State
    {
        Dormant,
        Chasing,
        Lunging,
        Stunned,
        Dead,
        Exploding,
    }

    public Character character;
    public PhotonView view;
    public State currentState;
    public bool isMushroomMan;
    public float distanceToEnable = 40f;
    public Character currentTarget;
    public float stunnedFor;
    public int lastSfx = -1;
    public int outfitIndex = -1;

    private void Start()
    {
        view = GetComponent<PhotonView>();
        if (character == null)
        {
            character = GetComponent<Character>();
        }
        // The scene's manager keeps every zombie in it.
        if (ZombieManager.Instance != null)
        {
            ZombieManager.Instance.RegisterZombie(this);
        }
    }

    // Every character's fall is told to the zombies; each checks whether it was its own body.
    private void OnEnable()
    {
        Character.Fell += TestCharacterFell;
    }

    private void OnDisable()
    {
        Character.Fell -= TestCharacterFell;
    }

    private void Update()
    {
        if (currentState == State.Stunned)
        {
            stunnedFor -= Time.deltaTime;
            if (stunnedFor <= 0f)
            {
                currentState = State.Chasing;
            }
            return;
        }
        if (currentState == State.Dormant || currentState == State.Chasing)
        {
            TryLookForTarget();
            currentState = currentTarget != null ? State.Chasing : State.Dormant;
        }
    }

    // Dresses the zombie's character in the outfit of the given index.
    [PunRPC]
    private void RPC_SetOutfit(int outfit)
    {
        outfitIndex = outfit;
    }

    [PunRPC]
    public void RPC_PlaySFX(int sfx)
    {
        lastSfx = sfx;
    }

    public void SetCurrentTarget(Character target, float forceForTime)
    {
        currentTarget = target;
    }

    // The nearest living character within distanceToEnable becomes the target.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void TryLookForTarget()
    {
        Character best = null;
        float bestDistance = distanceToEnable;
        foreach (Character c in FindObjectsByType<Character>(FindObjectsSortMode.None))
        {
            if (c == null || c == character)
            {
                continue;
            }
            float distance = Vector3.Distance(c.transform.position, transform.position);
            if (distance < bestDistance)
            {
                best = c;
                bestDistance = distance;
            }
        }
        SetCurrentTarget(best, 0f);
    }

    public void ClearMushroomVisuals()
    {
        isMushroomMan = false;
    }

    // A fall of its own character knocks it down, for the game's 3 s.
    private void TestCharacterFell(Character fallenCharacter, float seconds)
    {
        if (fallenCharacter != character || currentState == State.Dead || currentState == State.Exploding)
        {
            return;
        }
        currentState = State.Stunned;
        stunnedFor = 3f;
    }
}

// Keeps the zombies of a scene.
public class ZombieManager : MonoBehaviour
{
    public static ZombieManager Instance;
    public List<MushroomZombie> zombies = new List<MushroomZombie>();

    private void Awake()
    {
        Instance = this;
    }

    public void RegisterZombie(MushroomZombie zombie)
    {
        if (!zombies.Contains(zombie))
        {
            zombies.Add(zombie);
        }
    }
}

// Keeps the effects a mushroom can have.
public class MushroomManager : MonoBehaviour
{
    public static MushroomManager instance;
    public int[] mushroomEffects = new int[0];
    public float[] mushroomStamAmt = new float[0];

    private void Awake()
    {
        instance = this;
    }
}

// A walking creature that patrols and goes for targets.
public class Mob : MonoBehaviourPun
{
    public enum MobState
    {
        Patrol,
        Chase,
        Attack,
        Sleep,
    }

    public MobItem _mobItem;
    public Rigidbody rig;
    public Transform mesh;
    public Vector3 startPos;
    public Vector3 patrolPos;
    public float untilNextPatrolPos;
    public float movementSpeed = 1f;
    public MobState mobState;
    public Character targetChar;
    public Character forcedCharacterTarget;
    public bool forceNoMovement;
    public bool sleeping;
    public bool attacking;
    public float patrolRadius = 5f;
    public float aggroDistance = 10f;
    public float attackRange = 1f;
    public float attackTime = 1f;
    public float inRangeForAttackTime;
    public float turnRate = 360f;

    private void Start()
    {
        startPos = transform.position;
        patrolPos = startPos;
    }

    public virtual void Update()
    {
        // Carried as an item, it is still.
        if (_mobItem != null && _mobItem.itemState != ItemState.Ground) return;
        Targeting();
        if (targetChar != null)
        {
            mobState = MobState.Chase;
            bool inRange = Vector3.Distance(targetChar.transform.position, transform.position) <= attackRange;
            inRangeForAttackTime = inRange ? inRangeForAttackTime + Time.deltaTime : 0f;
            attacking = inRange;
            if (inRangeForAttackTime >= attackTime)
            {
                inRangeForAttackTime = 0f;
                InflictAttack(targetChar);
            }
        }
        else
        {
            mobState = sleeping ? MobState.Sleep : MobState.Patrol;
            attacking = false;
            untilNextPatrolPos -= Time.deltaTime;
            if (untilNextPatrolPos <= 0f)
            {
                GetNewPatrolPos();
            }
        }
        if (!forceNoMovement && !sleeping)
        {
            Vector3 goal = targetChar != null ? targetChar.transform.position : patrolPos;
            transform.position = Vector3.MoveTowards(transform.position, goal, movementSpeed * Time.deltaTime);
        }
    }

    // A forced target, else the nearest character within aggroDistance.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Targeting()
    {
        targetChar = forcedCharacterTarget;
        if (targetChar != null)
        {
            return;
        }
        float best = aggroDistance;
        foreach (Character c in FindObjectsByType<Character>(FindObjectsSortMode.None))
        {
            float distance = Vector3.Distance(c.transform.position, transform.position);
            if (distance < best)
            {
                best = distance;
                targetChar = c;
            }
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void GetNewPatrolPos()
    {
        patrolPos = startPos + new Vector3(Random.Range(-patrolRadius, patrolRadius), 0f, Random.Range(-patrolRadius, patrolRadius));
        untilNextPatrolPos = Random.Range(2f, 5f);
    }

    public virtual void InflictAttack(Character character)
    {
    }
}

// The scorpion: a mob that is also an item.
public class Scorpion : Mob
{
}

// A swarm of bees from a hive.
public class BeeSwarm : MonoBehaviourPun
{
    public int beehiveID = -1;
    public Beehive beehive;
    public Character currentAggroCharacter;
    public float maxHiveDistance = 30f;
    public float hiveAggroDistance = 10f;
    public float currentLastSawHiveDistance;
    public bool dispersing;
    public float angryFor;

    private void Update()
    {
        TryGetBeehive();
        UpdateAggro();
        UpdateDisperse();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void TryGetBeehive()
    {
        if (beehive == null && beehiveID >= 0)
        {
            PhotonView hiveView = PhotonView.Find(beehiveID);
            beehive = hiveView != null ? hiveView.GetComponent<Beehive>() : null;
        }
        if (beehive != null)
        {
            currentLastSawHiveDistance = Vector3.Distance(transform.position, beehive.transform.position);
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void TryDeAggro()
    {
        if (currentAggroCharacter != null && angryFor <= 0f && currentLastSawHiveDistance > maxHiveDistance)
        {
            currentAggroCharacter = null;
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void UpdateAggro()
    {
        angryFor -= Time.deltaTime;
        TryDeAggro();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void UpdateDisperse()
    {
        if (dispersing)
        {
            currentAggroCharacter = null;
        }
    }

    public void GetAngry(float amount)
    {
        angryFor = Mathf.Max(angryFor, amount);
        dispersing = false;
    }

    public void Disperse()
    {
        dispersing = true;
    }
}

// A beehive that sends out its swarm.
public class Beehive : MonoBehaviourPun
{
    public static List<Beehive> ALL_BEEHIVES = new List<Beehive>();
    public BeeSwarm beeSwarmPrefab;

    private void Awake()
    {
        ALL_BEEHIVES.Add(this);
    }

    private void OnDestroy()
    {
        ALL_BEEHIVES.Remove(this);
    }
}

// Spawns the Gloom's ghosts at characters below its marks.
public class GhostBallSpawner : MonoBehaviourPun
{
    public Transform maxHeightTransform;
    public Transform spawnMaxDepthTransform;
    public float spawnOffset = 10f;
    public float spawnOffsetRandomization = 5f;
    public Vector2 timeBetweenSpawns = new Vector2(60f, 120f);
    public float currentSpawnTime;
    public Peak.GhostBall ghostPrefab;

    // The first ghost comes one wait after the Gloom wakes.
    private void Start()
    {
        currentSpawnTime = Random.Range(timeBetweenSpawns.x, timeBetweenSpawns.y);
    }

    private void Update()
    {
        UpdateSpawning();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool IsValidTarget(Character c)
    {
        if (c == null || maxHeightTransform == null || spawnMaxDepthTransform == null)
        {
            return false;
        }
        Vector3 at = c.transform.position;
        return at.y <= maxHeightTransform.position.y && at.z <= spawnMaxDepthTransform.position.z - spawnOffset;
    }

    public void UpdateSpawning()
    {
        currentSpawnTime -= Time.deltaTime;
        if (currentSpawnTime > 0f)
        {
            return;
        }
        currentSpawnTime = Random.Range(timeBetweenSpawns.x, timeBetweenSpawns.y);
        foreach (Character c in FindObjectsByType<Character>(FindObjectsSortMode.None))
        {
            if (ghostPrefab != null && IsValidTarget(c))
            {
                Vector3 at = c.transform.position + Vector3.back * (spawnOffset + Random.Range(0f, spawnOffsetRandomization));
                Peak.GhostBall ghost = Instantiate(ghostPrefab, at, Quaternion.identity);
                ghost.target = c;
                return;
            }
        }
    }
}

// Eyes in the dark that switch on and off.
public class Looker : MonoBehaviourPun
{
    public PhotonView view;
    public Transform pivot;
    public GameObject guy;
    public Animator anim;
    public bool hasChecked;
    public bool neverReturn;
    public float selfDestructCounter = 5f;
    public float untilSwitch = 10f;
    public float hasLookedAtMeFor;
    public bool isActive;

    private void Awake()
    {
        view = GetComponent<PhotonView>();
    }

    private void Update()
    {
        if (!hasChecked)
        {
            ToggleLookers();
            hasChecked = true;
        }
        untilSwitch -= Time.deltaTime;
        if (untilSwitch <= 0f)
        {
            RPCA_Switch(!isActive);
        }
    }

    // Only one Looker among its siblings stays.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void ToggleLookers()
    {
        if (transform.parent == null)
        {
            return;
        }
        foreach (Looker sibling in transform.parent.GetComponentsInChildren<Looker>())
        {
            if (sibling != this)
            {
                sibling.RPCA_DisableLooker();
            }
        }
    }

    [PunRPC]
    public void RPCA_Switch(bool active)
    {
        isActive = active;
        untilSwitch = 10f;
        if (anim != null)
        {
            anim.SetBool("IsActive", active);
        }
    }

    [PunRPC]
    public void RPCA_CodeRed()
    {
        neverReturn = true;
    }

    [PunRPC]
    public void RPCA_DisableLooker()
    {
        gameObject.SetActive(false);
    }
}

// A tornado that wanders and catches characters.
public class Tornado : MonoBehaviour
{
    public PhotonView view;
    public Vector3 tornadoPos;
    public Vector3 vel;
    public Transform target;
    public float captureRadius = 8f;
    public float targetRange = 100f;
    public List<Character> caughtCharacters = new List<Character>();
    public List<Character> ignoredCharacters = new List<Character>();

    private void Awake()
    {
        view = GetComponent<PhotonView>();
        tornadoPos = transform.position;
    }

    [PunRPC]
    public void RPCA_InitTornado(int viewID)
    {
        view = PhotonView.Find(viewID);
        tornadoPos = transform.position;
    }

    private void Update()
    {
        TargetSelection();
        Movement();
    }

    public void FixedUpdate()
    {
        foreach (Character character in FindObjectsByType<Character>(FindObjectsSortMode.None))
        {
            bool inside = Vector3.Distance(character.transform.position, tornadoPos) < captureRadius;
            if (inside && !caughtCharacters.Contains(character))
            {
                caughtCharacters.Add(character);
            }
            else if (!inside)
            {
                caughtCharacters.Remove(character);
            }
        }
        foreach (Character character in caughtCharacters.ToArray())
        {
            CapturedCharacter(character);
        }
    }

    // Heads for the nearest character within its reach.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void TargetSelection()
    {
        target = null;
        float best = targetRange;
        foreach (Character character in FindObjectsByType<Character>(FindObjectsSortMode.None))
        {
            float distance = Vector3.Distance(character.transform.position, tornadoPos);
            if (distance < best)
            {
                best = distance;
                target = character.transform;
            }
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Movement()
    {
        Vector3 goal = target != null ? target.position : tornadoPos;
        vel = Vector3.MoveTowards(vel, goal - tornadoPos, Time.deltaTime);
        tornadoPos += vel * Time.deltaTime;
        transform.position = tornadoPos;
    }

    // Whirls a caught character up and around.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void CapturedCharacter(Character character)
    {
        if (ignoredCharacters.Contains(character))
        {
            return;
        }
        character.AddForce((tornadoPos - character.transform.position + Vector3.up * 4f) * Time.fixedDeltaTime);
    }
}

// Spawns tornadoes now and then.
public class TornadoSpawner : MonoBehaviour
{
    public float minSpawnTime = 60f;
    public float maxSpawnTime = 300f;
    public float untilNext;
    public Tornado tornadoPrefab;

    public void Update()
    {
        untilNext -= Time.deltaTime;
        if (untilNext > 0f)
        {
            return;
        }
        untilNext = Random.Range(minSpawnTime, maxSpawnTime);
        if (tornadoPrefab != null)
        {
            Instantiate(tornadoPrefab, transform.position, Quaternion.identity);
        }
    }
}

// The big bird that carries scouts off; it keeps a nest.
public class Condor : MonoBehaviourPun
{
    public GameObject nest;
}

// The mandrake: screams when pulled.
public class Mandrake : MonoBehaviourPun
{
}

namespace Peak
{
    // The Gloom's ghost: rises, chases its target and burns out or explodes.
    public class GhostBall : MonoBehaviourPun
    {
        public Character target;
        public bool risingFromSpawn;
        public float burnTick;
        public float burnHealth = 1f;
        public float repelForce = 10f;
        public float speed = 2f;
        public Rigidbody rig;
        public ParticleSystem flame;
        public Animator anim;
        public int AN_BURNING;
        public bool _playedBurnDeath;
        public float lifetime = 60f;
        public float timeBeforeExplosion = 2.1f;
        public float timeBeforeNoGoingBackImGonnaExplode = 1.5f;
        public float alive;

        public void Update()
        {
            UpdateLifetime();
            UpdateMovement();
            UpdateAnimations();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void UpdateMovement()
        {
            if (target == null)
            {
                return;
            }
            transform.position = Vector3.MoveTowards(transform.position, target.transform.position, speed * Time.deltaTime);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void UpdateLifetime()
        {
            alive += Time.deltaTime;
            if (burnTick > 0f)
            {
                burnTick -= Time.deltaTime;
                burnHealth -= Time.deltaTime;
            }
            if (alive >= lifetime || burnHealth <= 0f)
            {
                _playedBurnDeath = burnHealth <= 0f;
                Destroy(gameObject);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void UpdateAnimations()
        {
            if (anim != null)
            {
                anim.SetBool("Burning", burnTick > 0f);
            }
        }
    }
}

// The tick that bites on and stays: its item form.
public class Bugfix : MonoBehaviourPun
{
    public Item bugItem;
}

// Swaps a creature's look for a plainer one under the bug-phobia setting.
public class BugPhobia : MonoBehaviour
{
    public GameObject[] defaultGameObjects = new GameObject[0];
}
