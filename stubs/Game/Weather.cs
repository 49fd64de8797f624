// Stand-ins for the game's weather and status zones: WindChillZone (storms), FogSphere, OrbFogHandler,
// HotSun, StatusField and the Peak status fields, StatusEmitter, GloomSafeZone, StormVisual, FogConfig,
// WindHeightEffect, waterfalls and water: only what src/ uses.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

// A storm (snow, rain or wind) over a box of the map: it blows on and off, and while it blows it
// adds its status to the local character inside the box and pushes characters (and items) along.
public class WindChillZone : MonoBehaviour
{
    public Bounds windZoneBounds;
    public bool setSlippy;
    public Vector2 windTimeRangeOn = new Vector2(10f, 20f);
    public Vector2 windTimeRangeOff = new Vector2(30f, 60f);
    public float windForce = 4f;
    public float statusApplicationPerSecond = 0.05f;
    public CharacterAfflictions.STATUSTYPE statusType;
    public bool useIntensityCurve;
    public AnimationCurve windIntensityCurve;
    public float windIntensity;
    public Vector3 currentWindDirection = Vector3.forward;
    public float windItemFactor = 1f;
    public float lightVolumeSampleThreshold_lower;
    public float lightVolumeSampleThreshold_margin;
    public bool useRaycast;
    public float minRaycastDistance;
    public float maxRaycastDistance;
    public bool windActive;
    public bool localCharacterInsideBounds;
    public bool observedCharacterInsideBounds;
    public float windPlayerFactor;
    public float hasBeenActiveFor;
    public float currentForceMult;
    public float StormProgress;
    public float timeUntilStorm;
    public float untilSwitch;
    public float timeUntilNextWind;
    public float forceRadius;
    public float delayBeforeForce;
    public float grabStaminaMultiplierDuringWind = 1f;
    public float ragdolledWindForceMult = 0.5f;
    public bool windMovesItems;
    public RunSettings.SETTINGTYPE disableIfSettingDisabled;

    private void Awake()
    {
        if (windIntensityCurve == null)
        {
            windIntensityCurve = AnimationCurve.Linear(0f, 1f, 1f, 1f);
        }
    }

    private void Start()
    {
        untilSwitch = Random.Range(windTimeRangeOff.x, windTimeRangeOff.y);
    }

    private void Update()
    {
        HandleTime();
        Character local = Character.localCharacter;
        localCharacterInsideBounds = local != null && windZoneBounds.Contains(local.transform.position);
        if (windActive)
        {
            hasBeenActiveFor += Time.deltaTime;
            windIntensity = useIntensityCurve ? windIntensityCurve.Evaluate(Mathf.Clamp01(hasBeenActiveFor / Mathf.Max(windTimeRangeOn.y, 0.01f))) : 1f;
            currentForceMult = hasBeenActiveFor >= delayBeforeForce ? 1f : 0f;
        }
        else
        {
            hasBeenActiveFor = 0f;
            windIntensity = 0f;
            currentForceMult = 0f;
        }
        if (windActive && localCharacterInsideBounds)
        {
            ApplyStatus(local);
        }
        else
        {
            windPlayerFactor = 0f;
        }
    }

    // Counts down to the next switch of the wind, on or off.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void HandleTime()
    {
        untilSwitch -= Time.deltaTime;
        if (untilSwitch > 0f)
        {
            return;
        }
        bool set = !windActive;
        Vector2 range = set ? windTimeRangeOn : windTimeRangeOff;
        untilSwitch = Random.Range(range.x, range.y);
        Vector3 direction = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward;
        RPCA_ToggleWind(set, direction);
    }

    private void FixedUpdate()
    {
        if (!windActive || !windMovesItems)
        {
            return;
        }
        foreach (Item item in FindObjectsByType<Item>(FindObjectsSortMode.None))
        {
            if (windZoneBounds.Contains(item.transform.position))
            {
                AddWindForceToItem(item);
            }
        }
    }

    [PunRPC]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void RPCA_ToggleWind(bool set, Vector3 windDir)
    {
        windActive = set;
        currentWindDirection = windDir;
    }

    // The wind on the character's body, as open as it stands to the sky, brings the zone's status.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void ApplyStatus(Character character)
    {
        windPlayerFactor = GetWindIntensityAtPoint(character.Center, lightVolumeSampleThreshold_lower, lightVolumeSampleThreshold_margin);
        float amount = windPlayerFactor * statusApplicationPerSecond * Time.deltaTime;
        if (amount > 0f)
        {
            character.refs.afflictions.AddStatus(statusType, amount);
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void AddWindForceToItem(Item item)
    {
        Rigidbody body = item.GetComponent<Rigidbody>();
        if (body != null)
        {
            body.AddForce(currentWindDirection * (windForce * windItemFactor * currentForceMult), ForceMode.Acceleration);
        }
    }

    // How open a point is to the sky: 1 in the open, 0 under cover (terrain or map straight above).
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static float GetWindIntensityAtPoint(Vector3 point, float lowerThreshold, float margin)
    {
        return Physics.Raycast(point + Vector3.up, Vector3.up, 100f, HelperFunctions.terrainMapMask) ? 0f : 1f;
    }
}

// The fog sphere that closes in on the players: outside it, the local character gets cold and hurt.
public class FogSphere : MonoBehaviour
{
    public Renderer rend;
    public MaterialPropertyBlock mpb;
    public Vector3 fogPoint;
    public float currentSize = 500f;
    public float ENABLE = 1f;
    public float REVEAL_AMOUNT;
    public float coldPerSecond = 0.02f;
    public float injuryPerSecond = 0.01f;

    private void Update()
    {
        SetSharderVars();
    }

    // Writes the fog's values to its renderer and applies its two statuses to a local character outside it.
    private void SetSharderVars()
    {
        if (mpb == null)
        {
            mpb = new MaterialPropertyBlock();
        }
        if (rend != null)
        {
            mpb.SetFloat("_Enable", ENABLE);
            mpb.SetFloat("_Size", currentSize);
            rend.SetPropertyBlock(mpb);
        }
        Character local = Character.localCharacter;
        if (local == null || ENABLE <= 0f || Vector3.Distance(local.transform.position, fogPoint) <= currentSize)
        {
            return;
        }
        CharacterAfflictions afflictions = local.refs.afflictions;
        afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Cold, coldPerSecond * Time.deltaTime, false, true, true, false, false);
        afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, injuryPerSecond * Time.deltaTime, false, true, true, false, false);
    }
}

// Moves the fog up the mountain: it waits at each origin (the one of the segment the scouts have reached), then
// closes in at its speed.
public class OrbFogHandler : MonoBehaviour
{
    [System.Serializable]
    public class FogSphereOrigin
    {
        public Vector3 position;
        public float size = 500f;
        public bool disableFog;
    }

    public FogSphere sphere;
    public FogSphereOrigin[] origins = new FogSphereOrigin[0];
    public int currentID;
    public float speed = 0.3f;
    public float waitTime = 120f;
    public float currentWaitTime;

    private void Start()
    {
        SetFogOrigin(currentID);
    }

    private void Update()
    {
        // The fog goes on to the origin of each segment the scouts reach.
        MapHandler map = MapHandler.Instance;
        if (map != null && map.currentSegment > currentID && map.currentSegment < origins.Length)
        {
            SetFogOrigin(map.currentSegment);
        }
        if (sphere == null || currentID < 0 || currentID >= origins.Length)
        {
            return;
        }
        currentWaitTime += Time.deltaTime;
        if (TimeToMove())
        {
            Move();
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Move()
    {
        sphere.currentSize = Mathf.Max(0f, sphere.currentSize - speed * Time.deltaTime);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool TimeToMove()
    {
        return currentWaitTime > waitTime;
    }

    // The fog starts over at an origin: the sphere round it at its size, and the wait begun again.
    private void SetFogOrigin(int id)
    {
        currentID = id;
        currentWaitTime = 0f;
        if (sphere != null && id >= 0 && id < origins.Length)
        {
            sphere.fogPoint = origins[id].position;
            sphere.currentSize = origins[id].size;
        }
    }
}

// The Mesa's sun: those standing in its box in sunlight get hot, unless sunscreen keeps it off.
public class HotSun : MonoBehaviour
{
    public Bounds bounds;
    public float rate = 0.5f;
    public float heatPerSecond = 0.05f;
    private float counter;

    public void Update()
    {
        Character local = Character.localCharacter;
        if (local == null || !bounds.Contains(local.transform.position))
        {
            return;
        }
        counter += Time.deltaTime;
        if (counter <= rate)
        {
            return;
        }
        local.refs.afflictions.AddSunHeat(heatPerSecond * counter);
        counter = 0f;
    }
}

// A field that adds a status to the local character inside its radius, every frame or in ticks.
public class StatusField : MonoBehaviour
{
    public CharacterAfflictions.STATUSTYPE statusType;
    public float statusAmountPerSecond = 0.05f;
    public float radius = 5f;
    public bool tickBased;
    public float tick;
    public float timeBetweenTicks = 1f;

    private void Update()
    {
        Character local = Character.localCharacter;
        if (local != null && Vector3.Distance(local.transform.position, transform.position) <= radius)
        {
            TickStatus();
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void TickStatus()
    {
        CharacterAfflictions afflictions = Character.localCharacter.refs.afflictions;
        if (!tickBased)
        {
            afflictions.AdjustStatus(statusType, statusAmountPerSecond * Time.deltaTime);
            return;
        }
        tick += Time.deltaTime;
        if (tick >= timeBetweenTicks)
        {
            tick = 0f;
            afflictions.AdjustStatus(statusType, statusAmountPerSecond * timeBetweenTicks);
        }
    }
}

// The storm's look (snow, rain or wind): particles driven by the zone's wind.
public class StormVisual : MonoBehaviour
{
    public enum StormType
    {
        Snow,
        Rain,
        Wind,
    }

    public ParticleSystem[] part = new ParticleSystem[0];
    public StormType stormType;
    public bool usePhotosensitiveMode;
    public bool useWindChillZoneIntensity;
    public float windchillZoneMult = 1f;
    public float windParticleMult = 1f;
    public ParticleSystemForceField particleForceField;
}

// The look of a storm's fog.
public class FogConfig : MonoBehaviour
{
    public float windSkyBrightnessValue;
    public float windTextureInfluence;
    public Color windTint;
    public Texture2D windTexture;
    public float windSphereScale;
    public Vector2 windSpeed;
    public float windFogDensity;
    public float WindFogTextureDensity;
    public float windMixInfluence;
    public float maxVal;
    public bool straightDown;
    public WindChillZone zone;
    public bool useWindChillZoneIntensity;
}

// Scales a storm's effect by height: from at fromHeight to to at toHeight.
public class WindHeightEffect : MonoBehaviour
{
    public float from;
    public float to;
    public float fromHeight;
    public float toHeight;
}

// A zone in the Gloom where scouts are safe from its status.
public class GloomSafeZone : MonoBehaviour
{
    public static List<GloomSafeZone> ALL = new List<GloomSafeZone>();
    public float statusProtectionRadius = 5f;

    private void OnEnable()
    {
        ALL.Add(this);
    }

    private void OnDisable()
    {
        ALL.Remove(this);
    }

    public static bool CharacterProtectedFromStatus(Character character, out GloomSafeZone zone, out float distance)
    {
        foreach (GloomSafeZone candidate in ALL)
        {
            distance = Vector3.Distance(candidate.transform.position, character.transform.position);
            if (distance <= candidate.statusProtectionRadius)
            {
                zone = candidate;
                return true;
            }
        }
        zone = null;
        distance = float.MaxValue;
        return false;
    }
}

// Sends a status to the local character near it (a campfire's heat), per second.
public class StatusEmitter : MonoBehaviour
{
    public CharacterAfflictions.STATUSTYPE statusType;
    public float amount = 0.05f;
    public float radius = 3f;

    private void Update()
    {
        Character local = Character.localCharacter;
        if (local != null && Vector3.Distance(local.transform.position, transform.position) <= radius)
        {
            local.refs.afflictions.AddStatus(statusType, amount * Time.deltaTime);
        }
    }
}

// The trigger at a waterfall's foot.
public class WaterfallTrigger : MonoBehaviour
{
    public float push = 10f;

    private void OnTriggerStay(Collider other)
    {
        Rigidbody body = other.attachedRigidbody;
        if (body != null)
        {
            body.AddForce(Vector3.down * push, ForceMode.Acceleration);
        }
    }
}

// The splash of a waterfall's stream: throws a character down once per cooldown.
public class WaterfallPusher : MonoBehaviour
{
    public float cooldown = 1f;
    public float fallTime = 1f;
    public float downwardKnockback = 10f;
    public AudioSource sfx;
    private float lastPush = float.NegativeInfinity;

    private void OnTriggerEnter(Collider other)
    {
        Rigidbody body = other.attachedRigidbody;
        if (body == null || Time.time < lastPush + cooldown)
        {
            return;
        }
        lastPush = Time.time;
        body.AddForce(Vector3.down * downwardKnockback, ForceMode.VelocityChange);
        if (sfx != null)
        {
            sfx.Play();
        }
    }
}

// A body of water: its box.
public class WaterZone : MonoBehaviour
{
    public Bounds zoneBounds;
}

namespace Peak
{
    // The base of the newer status fields: notes whether the local character is in range.
    public class StatusFieldBase : MonoBehaviour
    {
        public float radius = 5f;
        public bool characterInField;

        private void Update()
        {
            Character local = Character.localCharacter;
            characterInField = local != null && Vector3.Distance(local.transform.position, transform.position) <= radius;
        }
    }

    // The Gloom's fog field: drowsiness and extra statuses while inside.
    public class StatusFieldGloom : StatusFieldBase
    {
        [System.Serializable]
        public class AdditionalStatus
        {
            public CharacterAfflictions.STATUSTYPE statusType;
        }

        public float statusAmountPerSecond = 0.02f;
        public List<AdditionalStatus> additionalStatuses = new List<AdditionalStatus>();

        private void LateUpdate()
        {
            if (characterInField)
            {
                TickStatus();
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void TickStatus()
        {
            CharacterAfflictions afflictions = Character.localCharacter.refs.afflictions;
            afflictions.AdjustStatus(CharacterAfflictions.STATUSTYPE.Drowsy, statusAmountPerSecond * Time.deltaTime);
            foreach (AdditionalStatus extra in additionalStatuses)
            {
                afflictions.AdjustStatus(extra.statusType, statusAmountPerSecond * Time.deltaTime);
            }
        }
    }
}
