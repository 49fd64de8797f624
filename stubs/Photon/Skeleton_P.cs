// Skeleton (temporary): empty declarations of the stand-in types owned by group P; to be replaced by real stand-ins.

namespace Photon.Pun { public class PhotonView : UnityEngine.MonoBehaviour { } }
namespace Photon.Pun { public class MonoBehaviourPun : UnityEngine.MonoBehaviour { } }
namespace Photon.Pun { public class MonoBehaviourPunCallbacks : MonoBehaviourPun { } }
namespace Photon.Pun { public static class PhotonNetwork { } }
namespace Photon.Pun { public class PhotonStream { } }
namespace Photon.Pun { public struct PhotonMessageInfo { } }
namespace Photon.Pun { public interface IPunObservable { } }
namespace Photon.Pun { public class DefaultPool { } }
namespace Photon.Pun { [System.AttributeUsage(System.AttributeTargets.Method)] public class PunRPC : System.Attribute { } }
namespace Photon.Pun { public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer } }
namespace Photon.Realtime { public class Player { } }
namespace Photon.Realtime { public interface IOnEventCallback { } }
namespace Photon.Realtime { public class RaiseEventOptions { } }
namespace Photon.Realtime { public enum ReceiverGroup { Others, All, MasterClient } }
namespace ExitGames.Client.Photon { public class Hashtable : System.Collections.Generic.Dictionary<object, object> { } }
namespace ExitGames.Client.Photon { public class EventData { } }
namespace ExitGames.Client.Photon { public struct SendOptions { } }
namespace BepInEx { public class BaseUnityPlugin : UnityEngine.MonoBehaviour { } }
namespace BepInEx { [System.AttributeUsage(System.AttributeTargets.Class)] public class BepInPlugin : System.Attribute { public BepInPlugin(string GUID, string Name, string Version) { } } }
namespace BepInEx { [System.AttributeUsage(System.AttributeTargets.Class, AllowMultiple = true)] public class BepInDependency : System.Attribute { public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 } public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { } } }
namespace BepInEx { [System.AttributeUsage(System.AttributeTargets.Class, AllowMultiple = true)] public class BepInIncompatibility : System.Attribute { public BepInIncompatibility(string IncompatibilityGUID) { } } }
namespace BepInEx.Configuration { public class ConfigFile { } }
namespace BepInEx.Configuration { public class ConfigEntry<T> { } }
namespace BepInEx.Logging { public class ManualLogSource { } }
namespace BepInEx.Bootstrap { public static class Chainloader { } }
