// Skeleton (temporary): empty declarations of the stand-in types owned by group U1; to be replaced by real stand-ins.

namespace UnityEngine { public class Object { } }
namespace UnityEngine { public class GameObject : Object { } }
namespace UnityEngine { public class Component : Object { } }
namespace UnityEngine { public class Transform : Component { } }
namespace UnityEngine { public class Behaviour : Component { } }
namespace UnityEngine { public class MonoBehaviour : Behaviour { } }
namespace UnityEngine { public class Collider : Component { } }
namespace UnityEngine { public class Rigidbody : Component { } }
namespace UnityEngine { public class Coroutine { } }
namespace UnityEngine { public class Collision { } }
namespace UnityEngine { public class RectTransform : Transform { } }
namespace UnityEngine { public class AnimationCurve { } }
namespace UnityEngine { public class Resources { } }
namespace UnityEngine { public class Physics { } }
namespace UnityEngine { public class Time { } }
namespace UnityEngine { public class Mathf { } }
namespace UnityEngine { public class Debug { } }
namespace UnityEngine { public class Random { } }
namespace UnityEngine { public class Application { } }
namespace UnityEngine { public struct Vector2 { } }
namespace UnityEngine { public struct Vector3 { } }
namespace UnityEngine { public struct Quaternion { } }
namespace UnityEngine { public struct Color { } }
namespace UnityEngine { public struct Color32 { } }
namespace UnityEngine { public struct Rect { } }
namespace UnityEngine { public struct Bounds { } }
namespace UnityEngine { public struct Matrix4x4 { } }
namespace UnityEngine { public struct RaycastHit { } }
namespace UnityEngine { public struct LayerMask { } }
namespace UnityEngine { public enum ForceMode { Force, Acceleration, Impulse, VelocityChange } }
namespace UnityEngine { public enum HideFlags { None = 0, HideAndDontSave = 61 } }
namespace UnityEngine.SceneManagement { public struct Scene { } }
