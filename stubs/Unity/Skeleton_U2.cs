// Skeleton (temporary): empty declarations of the stand-in types owned by group U2; to be replaced by real stand-ins.

namespace UnityEngine { public class Mesh : Object { } }
namespace UnityEngine { public class Material : Object { } }
namespace UnityEngine { public class MaterialPropertyBlock { } }
namespace UnityEngine { public class Texture : Object { } }
namespace UnityEngine { public class Texture2D : Texture { } }
namespace UnityEngine { public class Sprite : Object { } }
namespace UnityEngine { public class AudioClip : Object { } }
namespace UnityEngine { public class AudioSource : Behaviour { } }
namespace UnityEngine { public class AudioLowPassFilter : Behaviour { } }
namespace UnityEngine { public class ParticleSystem : Component { } }
namespace UnityEngine { public class ParticleSystemForceField : Behaviour { } }
namespace UnityEngine { public class Animator : Behaviour { } }
namespace UnityEngine { public class AnimationClip : Object { } }
namespace UnityEngine { public class AssetBundle : Object { } }
namespace UnityEngine { public class Renderer : Component { } }
namespace UnityEngine { public class MeshRenderer : Renderer { } }
namespace UnityEngine { public class SkinnedMeshRenderer : Renderer { } }
namespace UnityEngine { public class MeshFilter : Component { } }
namespace UnityEngine { public struct BoneWeight { } }
namespace UnityEngine { public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce } }
namespace UnityEngine.Audio { public class AudioMixer : UnityEngine.Object { } }
namespace UnityEngine.Audio { public class AudioMixerGroup : UnityEngine.Object { } }
namespace UnityEngine.UI { public class Graphic : UnityEngine.Behaviour { } }
namespace UnityEngine.UI { public class Image : Graphic { } }
namespace UnityEngine.UI { public class RawImage : Graphic { } }
namespace UnityEngine.UI { public class Button : UnityEngine.Behaviour { } }
namespace UnityEngine.UI { public class Toggle : UnityEngine.Behaviour { } }
namespace UnityEngine.UI { public class GridLayoutGroup : UnityEngine.Behaviour { } }
namespace UnityEngine.UI { public class LayoutElement : UnityEngine.Behaviour { } }
namespace UnityEngine.EventSystems { public class PointerEventData { } }
namespace UnityEngine.EventSystems { public interface IPointerClickHandler { } }
namespace UnityEngine.EventSystems { public interface IPointerDownHandler { } }
namespace UnityEngine.EventSystems { public interface IPointerExitHandler { } }
namespace UnityEngine.EventSystems { public interface IPointerUpHandler { } }
namespace UnityEngine.EventSystems { public interface IPointerEnterHandler { } }
namespace TMPro { public class TMP_Text : UnityEngine.UI.Graphic { } }
namespace TMPro { public class TextMeshProUGUI : TMP_Text { } }
