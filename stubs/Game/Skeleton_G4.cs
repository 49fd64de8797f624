// Skeleton (temporary): empty declarations of the stand-in types owned by group G4; to be replaced by real stand-ins.

public class BoardingPass : UnityEngine.MonoBehaviour { }
public class AirportCheckInKiosk : UnityEngine.MonoBehaviour { }
public class AscentUI : UnityEngine.MonoBehaviour { }
public class AchievementManager : UnityEngine.MonoBehaviour { }
public class CustomOptionBase : UnityEngine.MonoBehaviour { }
public class CustomOptionItemToggle : UnityEngine.MonoBehaviour { }
public class CustomOptionMulti : UnityEngine.MonoBehaviour { }
public class CustomOptionsWindow : UnityEngine.MonoBehaviour { }
public class CharacterCustomization : UnityEngine.MonoBehaviour { }
public class PassportManager : UnityEngine.MonoBehaviour { }
public class PassportButton : UnityEngine.MonoBehaviour { }
public class PlayerCustomizationDummy : UnityEngine.MonoBehaviour { }
public class EndScreen : UnityEngine.MonoBehaviour { }
public class GUIManager : UnityEngine.MonoBehaviour { }
public class StaminaBar : UnityEngine.MonoBehaviour { }
public class MainCameraMovement : UnityEngine.MonoBehaviour { }
public class FootStepPlayer : UnityEngine.MonoBehaviour { }
public class RunManager : UnityEngine.MonoBehaviour { }
public class Customization : UnityEngine.MonoBehaviour { }
public class CustomizationOption : UnityEngine.MonoBehaviour { }
public class CustomizationRefs : UnityEngine.MonoBehaviour { }
public class VoiceObscuranceFilter : UnityEngine.MonoBehaviour { }
public class Ascents { }
public class AscentData { }
public class RunSettings { }
public class LocalizedText { }
public class GlobalEvents { }
public class CharacterCustomizationData { }
public class SFX_Instance { }
public enum STEAMSTATTYPE { INVALID, ASCENTS_BEAT }
namespace Zorro.Core { public class Singleton { } }
namespace Zorro.Core { public class SingletonAsset { } }
namespace Zorro.Core.Serizalization { public class BinaryDeserializer { } }
namespace Peak.Island { public class _IslandPlaceholder { } }
