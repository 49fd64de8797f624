// Stand-in for the game's use-targeting (what the local scout looks at and can interact with): only what src/ uses.
using UnityEngine;

// Something a scout can interact with by looking at it.
public interface IInteractible
{
}

// The local scout's targeting: finds the interactible under the look.
public class Interaction : MonoBehaviour
{
    public static Interaction instance;
    public float distance = 4f;
    // The scout being looked at, if any.
    public CharacterInteractible bestCharacter;

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
        DoInteractableRaycasts(out IInteractible best, distance, true);
        bestCharacter = best as CharacterInteractible;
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
