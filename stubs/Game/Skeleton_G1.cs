// Skeleton (temporary): empty declarations of the stand-in types owned by group G1; to be replaced by real stand-ins.

public class Character : UnityEngine.MonoBehaviour { }
public class CharacterAfflictions : UnityEngine.MonoBehaviour { }
public class CharacterMovement : UnityEngine.MonoBehaviour { }
public class CharacterClimbing : UnityEngine.MonoBehaviour { }
public class CharacterItems : UnityEngine.MonoBehaviour { }
public class CharacterBackpackHandler : UnityEngine.MonoBehaviour { }
public class CharacterVineClimbing : UnityEngine.MonoBehaviour { }
public class CharacterRopeHandling : UnityEngine.MonoBehaviour { }
public class CharacterGrabbing : UnityEngine.MonoBehaviour { }
public class CharacterCarrying : UnityEngine.MonoBehaviour { }
public class CharacterBalloons : UnityEngine.MonoBehaviour { }
public class CharacterRagdoll : UnityEngine.MonoBehaviour { }
public class CharacterInput : UnityEngine.MonoBehaviour { }
public class CharacterData : UnityEngine.MonoBehaviour { }
public class CharacterStats : UnityEngine.MonoBehaviour { }
public class CharacterVoiceHandler : UnityEngine.MonoBehaviour { }
public class CharacterInteractible : UnityEngine.MonoBehaviour { }
public class CharacterSpawner : UnityEngine.MonoBehaviour { }
public class Bodypart : UnityEngine.MonoBehaviour { }
public class PersistentPlayerData { }
public class Affliction { }
namespace Peak.Afflictions { public class Affliction_AdjustDrowsyOverTime : Affliction { } }
namespace Peak.Afflictions { public class Affliction_AdjustColdOverTime : Affliction { } }
namespace Peak.Afflictions { public class Affliction_Chaos : Affliction { } }
namespace Peak.Afflictions { public class Affliction_FasterBoi : Affliction { } }
namespace Peak.Afflictions { public class Affliction_Glowing : Affliction { } }
namespace Peak.Afflictions { public class Affliction_InfiniteStamina : Affliction { } }
namespace Peak.Afflictions { public class Affliction_Blind : Affliction { } }
namespace Peak.Afflictions { public class Affliction_ClearAllStatus : Affliction { } }
namespace Peak.Afflictions { public class Affliction_Invincibility : Affliction { } }
namespace Peak.Afflictions { public class Affliction_LowGravity : Affliction { } }
namespace Peak.Afflictions { public class Affliction_MassSuperJump : Affliction { } }
namespace Peak.Afflictions { public class Affliction_Numb : Affliction { } }
namespace Peak.Afflictions { public class Affliction_RadiateInfiniteStam : Affliction { } }
namespace Peak.Quicksave { public class PlayerRunData { } }
