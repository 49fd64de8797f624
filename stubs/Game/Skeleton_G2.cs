// Skeleton (temporary): empty declarations of the stand-in types owned by group G2; to be replaced by real stand-ins.

public class Item : UnityEngine.MonoBehaviour { }
public class ItemCooking : UnityEngine.MonoBehaviour { }
public class ItemAction : UnityEngine.MonoBehaviour { }
public class Action_ApplyAffliction : UnityEngine.MonoBehaviour { }
public class Action_ApplyMassAffliction : UnityEngine.MonoBehaviour { }
public class Action_CallScoutmaster : UnityEngine.MonoBehaviour { }
public class Action_ClearAllStatus : UnityEngine.MonoBehaviour { }
public class Action_GiveExtraStamina : UnityEngine.MonoBehaviour { }
public class Action_InflictPoison : UnityEngine.MonoBehaviour { }
public class Action_ModifyStatus : UnityEngine.MonoBehaviour { }
public class Action_PlayItemAnimation : UnityEngine.MonoBehaviour { }
public class Action_RandomMushroomEffect : UnityEngine.MonoBehaviour { }
public class Action_RaycastDart : UnityEngine.MonoBehaviour { }
public class Action_ReduceUses : UnityEngine.MonoBehaviour { }
public class Action_RestoreHunger : UnityEngine.MonoBehaviour { }
public class Action_SacrificeFriend : UnityEngine.MonoBehaviour { }
public class Action_WarpToRandomPlayer : UnityEngine.MonoBehaviour { }
public class AdditionalCookingBehavior : UnityEngine.MonoBehaviour { }
public class Backpack : UnityEngine.MonoBehaviour { }
public class BackpackData : UnityEngine.MonoBehaviour { }
public class BackpackOnBackVisuals : UnityEngine.MonoBehaviour { }
public class BackpackVisuals : UnityEngine.MonoBehaviour { }
public class BackpackWheel : UnityEngine.MonoBehaviour { }
public class BackpackWheelSlice : UnityEngine.MonoBehaviour { }
public class ItemBackpackVisuals : UnityEngine.MonoBehaviour { }
public class Parachute : UnityEngine.MonoBehaviour { }
public class Glider : UnityEngine.MonoBehaviour { }
public class Parasol : UnityEngine.MonoBehaviour { }
public class Rope : UnityEngine.MonoBehaviour { }
public class RopeSegment : UnityEngine.MonoBehaviour { }
public class RopeShooter : UnityEngine.MonoBehaviour { }
public class RopeSpool : UnityEngine.MonoBehaviour { }
public class RopeAnchorWithRope : UnityEngine.MonoBehaviour { }
public class VineShooter : UnityEngine.MonoBehaviour { }
public class JetpackItem : UnityEngine.MonoBehaviour { }
public class Dynamite : UnityEngine.MonoBehaviour { }
public class MagicBean : UnityEngine.MonoBehaviour { }
public class StickyItemComponent : UnityEngine.MonoBehaviour { }
public class TiedBalloon : UnityEngine.MonoBehaviour { }
public class TiedBalloonCollision : UnityEngine.MonoBehaviour { }
public class ShittyPiton : UnityEngine.MonoBehaviour { }
public class RescueHook : UnityEngine.MonoBehaviour { }
public class Bonkable : UnityEngine.MonoBehaviour { }
public class Breakable : UnityEngine.MonoBehaviour { }
public class Snowball : UnityEngine.MonoBehaviour { }
public class RitualDaggerFeedBehavior : UnityEngine.MonoBehaviour { }
public class MobItem : UnityEngine.MonoBehaviour { }
public class InventoryItemUI : UnityEngine.MonoBehaviour { }
public class ThornOnMe : UnityEngine.MonoBehaviour { }
public class WarpOnThrow : UnityEngine.MonoBehaviour { }
public class RemoveAfterSeconds : UnityEngine.MonoBehaviour { }
public class GrowOverTime : UnityEngine.MonoBehaviour { }
public class AnimationVFX : UnityEngine.MonoBehaviour { }
public class ItemInstanceData { }
public class CookingBehavior_DisableScripts { }
public class BackpackReference { }
public class BackpackSlot { }
public class ItemSlot { }
public enum ItemState { Ground, Held, InBackpack }
namespace Peak { public class Action_CloneSelectedItem : ItemAction { } }
namespace Peak { public class Action_HealingGem : ItemAction { } }
namespace Peak { public class Action_SuperJumpAmulet : ItemAction { } }
namespace Peak { public class BreakableHelper { } }
