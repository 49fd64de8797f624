// Stand-in for the engine's animation: Animator (parameters and the state last played), RuntimeAnimatorController
// and AnimationClip (curves on child transforms' local positions, applied by SampleAnimation).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class AnimationClip : Object
    {
        private readonly List<(string path, string property, AnimationCurve curve)> curves = new List<(string, string, AnimationCurve)>();

        // Properties "m_LocalPosition.x", ".y" or ".z" of the transform at relativePath ("" for the root).
        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve) => curves.Add((relativePath, propertyName, curve));

        public void SampleAnimation(GameObject go, float time)
        {
            foreach (var (path, property, curve) in curves)
            {
                Transform target = string.IsNullOrEmpty(path) ? go.transform : go.transform.Find(path);
                if (target == null) continue;
                Vector3 p = target.localPosition;
                float v = curve.Evaluate(time);
                if (property.EndsWith(".x")) p.x = v;
                else if (property.EndsWith(".y")) p.y = v;
                else if (property.EndsWith(".z")) p.z = v;
                target.localPosition = p;
            }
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
