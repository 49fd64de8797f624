// Skeleton (temporary): empty declarations of the stand-in types owned by group G3; to be replaced by real stand-ins.

public class Scoutmaster : UnityEngine.MonoBehaviour { }
public class MushroomZombie : UnityEngine.MonoBehaviour { }
public class Mob : UnityEngine.MonoBehaviour { }
public class BeeSwarm : UnityEngine.MonoBehaviour { }
public class Looker : UnityEngine.MonoBehaviour { }
public class Tornado : UnityEngine.MonoBehaviour { }
public class TornadoSpawner : UnityEngine.MonoBehaviour { }
public class WindChillZone : UnityEngine.MonoBehaviour { }
public class FogSphere : UnityEngine.MonoBehaviour { }
public class OrbFogHandler : UnityEngine.MonoBehaviour { }
public class Lava : UnityEngine.MonoBehaviour { }
public class LavaRising : UnityEngine.MonoBehaviour { }
public class AOE : UnityEngine.MonoBehaviour { }
public class ArrowShooter : UnityEngine.MonoBehaviour { }
public class SwingingAxe : UnityEngine.MonoBehaviour { }
public class SpikeRoller : UnityEngine.MonoBehaviour { }
public class SpikeTrap : UnityEngine.MonoBehaviour { }
public class MovingSawBlade : UnityEngine.MonoBehaviour { }
public class Campfire : UnityEngine.MonoBehaviour { }
public class Luggage : UnityEngine.MonoBehaviour { }
public class RespawnChest : UnityEngine.MonoBehaviour { }
public class Spawner : UnityEngine.MonoBehaviour { }
public class SingleItemSpawner : UnityEngine.MonoBehaviour { }
public class SpawnList : UnityEngine.MonoBehaviour { }
public class Biome : UnityEngine.MonoBehaviour { }
public class MapHandler : UnityEngine.MonoBehaviour { }
public class DayNightManager : UnityEngine.MonoBehaviour { }
public class HotSun : UnityEngine.MonoBehaviour { }
public class StatusField : UnityEngine.MonoBehaviour { }
public class WaterfallTrigger : UnityEngine.MonoBehaviour { }
public class WaterfallPusher : UnityEngine.MonoBehaviour { }
public class WaterZone : UnityEngine.MonoBehaviour { }
public class CollisionModifier : UnityEngine.MonoBehaviour { }
public class ScoutCannon : UnityEngine.MonoBehaviour { }
public class ClimbHandle : UnityEngine.MonoBehaviour { }
public class JungleVine : UnityEngine.MonoBehaviour { }
public class VoidInvisWall : UnityEngine.MonoBehaviour { }
public class OrbThatMakesYouSleepy : UnityEngine.MonoBehaviour { }
public class VenusFlyTrap : UnityEngine.MonoBehaviour { }
public class ClimbModifierSurface : UnityEngine.MonoBehaviour { }
public class StormVisual : UnityEngine.MonoBehaviour { }
public class BerryBush : UnityEngine.MonoBehaviour { }
public class GhostBallSpawner : UnityEngine.MonoBehaviour { }
public class MountainProgressHandler : UnityEngine.MonoBehaviour { }
public class LootData { }
public static class HelperFunctions { }
public interface ISpawner { }
[System.Flags] public enum SpawnPool { None = 0 }
public enum Segment { Beach, Tropics, Alpine, Caldera, TheKiln, Peak, TheAfterlife }
public enum Rarity { Common }
public enum SpawnFlavor { }
namespace Peak { public class GhostBall : UnityEngine.MonoBehaviour { } }
namespace Peak { public class EarlyWorm : UnityEngine.MonoBehaviour { } }
namespace Peak { public class StatusFieldBase : UnityEngine.MonoBehaviour { } }
namespace Peak { public class StatusFieldGloom : UnityEngine.MonoBehaviour { } }
namespace Peak { public class ScoutStatue : UnityEngine.MonoBehaviour { } }
namespace Peak { public class AntiSphere : UnityEngine.MonoBehaviour { } }
namespace Peak { public class EndgameFlareSpawner : UnityEngine.MonoBehaviour { } }
namespace Peak { public class GenericOptimizer : UnityEngine.MonoBehaviour { } }
