// Stand-in for the engine's Time (advanced by EngineLoop.RunFrame), Random (seedable with
// InitState), Debug (writes to the console), Application (persistentDataPath is a folder under the
// system temp folder, one per process) and Screen.
using System;
using System.IO;

namespace UnityEngine
{
    public static class Time
    {
        static double now;
        static double fixedNow;
        static double unscaledNow;
        static float frameDelta;
        static bool inFixedStep;

        // Inside FixedUpdate, time and deltaTime are the fixed step's, as in the engine.
        public static float time => (float)timeAsDouble;
        public static double timeAsDouble => inFixedStep ? fixedNow : now;
        public static float deltaTime => inFixedStep ? fixedDeltaTime : frameDelta;
        public static float unscaledTime => (float)unscaledNow;
        public static float unscaledDeltaTime { get; private set; }
        public static float fixedTime => (float)fixedNow;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }

        internal static void BeginFrame(float unscaledDelta)
        {
            frameCount++;
            unscaledDeltaTime = unscaledDelta;
            unscaledNow += unscaledDelta;
            // The frame delta is not capped here, unlike Unity, which limits deltaTime by
            // Time.maximumDeltaTime (a third of a second by default).
            frameDelta = unscaledDelta * timeScale;
            now += frameDelta;
        }

        internal static bool NextFixedStep()
        {
            if (fixedDeltaTime <= 0f || fixedNow + fixedDeltaTime > now + 1e-6) return false;
            fixedNow += fixedDeltaTime;
            inFixedStep = true;
            return true;
        }

        internal static void EndFixedSteps() => inFixedStep = false;
    }

    public static class Random
    {
        static System.Random generator = new();

        public static void InitState(int seed) => generator = new System.Random(seed);

        // Inclusive of both ends, as in the engine.
        public static float value => (float)(generator.Next(0, 16777217) / 16777216.0);

        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        public static int Range(int minInclusive, int maxExclusive)
            => maxExclusive > minInclusive ? generator.Next(minInclusive, maxExclusive)
                : maxExclusive < minInclusive ? generator.Next(maxExclusive + 1, minInclusive + 1) : minInclusive;

        public static Vector2 insideUnitCircle
        {
            get
            {
                float angle = value * 2f * MathF.PI, r = MathF.Sqrt(value);
                return new Vector2(MathF.Cos(angle) * r, MathF.Sin(angle) * r);
            }
        }

        public static Vector3 onUnitSphere
        {
            get
            {
                float z = Range(-1f, 1f), angle = value * 2f * MathF.PI, r = MathF.Sqrt(1f - z * z);
                return new Vector3(MathF.Cos(angle) * r, MathF.Sin(angle) * r, z);
            }
        }

        public static Vector3 insideUnitSphere => onUnitSphere * MathF.Cbrt(value);

        public static Quaternion rotation
        {
            get
            {
                // A uniform random unit quaternion.
                float u1 = value, u2 = value * 2f * MathF.PI, u3 = value * 2f * MathF.PI;
                float a = MathF.Sqrt(1f - u1), b = MathF.Sqrt(u1);
                return new Quaternion(a * MathF.Sin(u2), a * MathF.Cos(u2), b * MathF.Sin(u3), b * MathF.Cos(u3));
            }
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.WriteLine("Exception: " + exception);
    }

    public static class Application
    {
        static string dataPath;

        /// <summary>
        /// Always true here, unlike Unity, where it is false in edit mode.
        /// </summary>
        public static bool isPlaying => true;

        public static string persistentDataPath
        {
            get
            {
                if (dataPath == null)
                {
                    dataPath = Path.Combine(Path.GetTempPath(), "standin-game-data-" + Environment.ProcessId);
                    Directory.CreateDirectory(dataPath);
                }
                return dataPath;
            }
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Always 1080 here, unlike Unity, where it is the current window or screen height in
        /// pixels.
        /// </summary>
        public static int height => 1080;
    }
}
