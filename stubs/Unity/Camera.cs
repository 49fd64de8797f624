// Stand-in for the engine's Camera and Light: components placed by their transforms, with the values src/ reads.
namespace UnityEngine
{
    // src/ only looks through a camera's transform.
    public class Camera : Behaviour
    {
    }

    public class Light : Behaviour
    {
        public float intensity = 1f;
    }
}
