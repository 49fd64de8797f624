// Stand-in for the engine's animation: Animator (parameters and the state last played), RuntimeAnimatorController
// and AnimationClip (the stand-in game's clips have no curves: sampling one moves nothing).
using System.Collections.Generic;

namespace UnityEngine
{
    public class AnimationClip : Object
    {
        public void SampleAnimation(GameObject go, float time)
        {
        }
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips = new AnimationClip[0];
    }

    public class Animator : Behaviour
    {
        private static readonly Dictionary<string, int> hashes = new Dictionary<string, int>();
        private readonly Dictionary<int, bool> parameters = new Dictionary<int, bool>();

        public RuntimeAnimatorController runtimeAnimatorController;
        public float speed = 1f;
        public string currentState { get; private set; }
        public float currentStateTime { get; private set; }

        // Parameter ids: one number for each name, handed out in the order names are first seen.
        public static int StringToHash(string name)
        {
            lock (hashes)
            {
                if (!hashes.TryGetValue(name, out int id)) hashes[name] = id = hashes.Count + 1;
                return id;
            }
        }

        public void SetBool(string name, bool value) => parameters[StringToHash(name)] = value;
        public void SetBool(int id, bool value) => parameters[id] = value;
        public bool GetBool(string name) => parameters.TryGetValue(StringToHash(name), out bool v) && v;
        public void SetTrigger(string name) => parameters[StringToHash(name)] = true;

        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            currentState = stateName;
            currentStateTime = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime;
        }
    }
}
