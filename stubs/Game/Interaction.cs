// Stand-in for the game's use-targeting (what the local scout looks at and can interact with): only what src/ uses,
// and the press of the interact key on it.
using UnityEngine;

// Something a scout can interact with by looking at it.
public interface IInteractible
{
    void Interact(Character interactor);
}

// Something interacted with by holding the interact key through a cast (a suitcase opened).
public interface IInteractibleConstant : IInteractible
{
    float GetInteractTime(Character interactor);
    void Interact_CastFinished(Character interactor);
}

// The local scout's targeting: finds the interactible under the look.
public class Interaction : MonoBehaviour
{
    public static Interaction instance;
    public float distance = 4f;
    // The scout being looked at, if any.
    public CharacterInteractible bestCharacter;
    // What interact is held on, for how long, and whether it was held the frame before (a press is once).
    private IInteractibleConstant casting;
    private float castTime;
    private bool held;

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
        DoInteractableRaycasts(out IInteractible best, distance, true);
        bestCharacter = best as CharacterInteractible;
        Interact(Character.localCharacter, best);
    }

    // A press interacts with what is looked at; held through a constant interactible's cast, it finishes the cast.
    private void Interact(Character local, IInteractible best)
    {
        if (local == null) return;
        bool pressed = local.input.interactWasPressed && !held;
        held = local.input.interactIsPressed;
        if (pressed && best != null)
        {
            best.Interact(local);
            casting = best as IInteractibleConstant;
            castTime = 0f;
        }
        if (casting == null) return;
        if (!local.input.interactIsPressed || best != casting)
        {
            casting = null;
            return;
        }
        castTime += Time.deltaTime;
        if (castTime < casting.GetInteractTime(local)) return;
        casting.Interact_CastFinished(local);
        casting = null;
    }

    // The nearest interactible along the local scout's look within maxDistance; scouts count only if includeCharacters.
    public void DoInteractableRaycasts(out IInteractible interactableResult, float maxDistance, bool includeCharacters)
    {
        interactableResult = null;
        Character local = Character.localCharacter;
        if (local == null || !Physics.Raycast(local.Center, local.data.lookDirection, out RaycastHit hit, maxDistance)) return;
        IInteractible found = hit.collider.GetComponentInParent<IInteractible>();
        if (found is Component part && !includeCharacters && part.GetComponentInParent<Character>() != null) return;
        interactableResult = found;
    }
}
