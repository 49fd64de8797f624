// Stand-in for the engine's particle system: ParticleSystem with its modules (plain objects holding values),
// MinMaxCurve/MinMaxGradient, Particle, ParticleSystemRenderer and ParticleSystemForceField.
// The simulation is advanced lazily from Time.time whenever the particles are looked at (particleCount,
// GetParticles, Emit): live particles age and move, and a playing system emits at its rate.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Particles are emitted, aged and moved, but none of Unity's module effects are applied: each
    /// particle flies straight at its start velocity. Every system draws from one generator seeded
    /// with 1, so runs repeat, whereas Unity seeds each system separately.
    /// </summary>
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemCollisionType { Planes, World }
    public enum ParticleSystemCollisionMode { Collision3D, Collision2D }
    public enum ParticleSystemCollisionQuality { High, Medium, Low }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemForceFieldShape { Sphere, Hemisphere, Cylinder, Box }

    public class ParticleSystem : Component
    {
        private static readonly System.Random random = new System.Random(1);

        public struct MinMaxCurve
        {
            /// <summary>
            /// Curve and TwoCurves hold no curves here. Evaluate treats every mode but Constant as
            /// a pick between the two constants, where Unity would read the curves.
            /// </summary>
            public ParticleSystemCurveMode mode;
            public float constantMin;
            public float constantMax;

            public MinMaxCurve(float constant) { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);

            // A value for a particle: the constant, or one picked between the two constants.
            internal float Evaluate(float lerp) => mode == ParticleSystemCurveMode.Constant ? constantMax : constantMin + (constantMax - constantMin) * lerp;

            // The engine's "...Multiplier" of a constant curve: the constant; setting it scales both ends.
            internal float Multiplier => constantMax;
            internal MinMaxCurve Scaled(float to)
            {
                if (constantMax != 0f) constantMin *= to / constantMax;
                else if (mode == ParticleSystemCurveMode.Constant) constantMin = to;
                constantMax = to;
                return this;
            }
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color colorMin;
            public Color colorMax;
            public Gradient gradient;

            public MinMaxGradient(Color color) { mode = ParticleSystemGradientMode.Color; colorMin = colorMax = color; gradient = null; }
            public MinMaxGradient(Color min, Color max) { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; gradient = null; }
            public MinMaxGradient(Gradient gradient) { mode = ParticleSystemGradientMode.Gradient; colorMin = colorMax = new Color(1f, 1f, 1f, 1f); this.gradient = gradient; }

            public Color color { get => colorMax; set => colorMin = colorMax = value; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);

            /// <summary>
            /// TwoGradients and RandomColor give colorMax here, where Unity samples gradients.
            /// </summary>
            internal Color Evaluate(float lerp) => mode switch
            {
                ParticleSystemGradientMode.TwoColors => Color.Lerp(colorMin, colorMax, lerp),
                ParticleSystemGradientMode.Gradient when gradient != null => gradient.Evaluate(lerp),
                _ => colorMax,
            };
        }

        public struct Particle
        {
            public Vector3 position;
            public Vector3 velocity;
            public Color32 startColor;
            public float startSize;
            public float startLifetime;
            public float remainingLifetime;
        }

        public struct EmitParams
        {
            private Vector3 m_position;
            internal bool positionSet;

            public Vector3 position { get => m_position; set { m_position = value; positionSet = true; } }
            public bool applyShapeToPosition;
        }

        /// <summary>
        /// The time of a burst is never read: Play emits every burst at once, whereas Unity emits
        /// each one at its time.
        /// </summary>
        public struct Burst
        {
            public float time;
            public MinMaxCurve count;
        }

        // Module data belongs to one system; a cloned system copies it the first time it reads it.
        public abstract class Module
        {
            internal ParticleSystem owner;
            public bool enabled = true;
            internal virtual Module Copy() => (Module)MemberwiseClone();
        }

        public class MainModule : Module
        {
            public float duration = 5f;
            public bool loop = true;
            /// <summary>
            /// Nothing in the stub starts a system by itself. It plays only after Play is called,
            /// whereas Unity starts it on awake when this is set.
            /// </summary>
            public bool playOnAwake = true;
            public int maxParticles = 1000;
            public float simulationSpeed = 1f;
            public ParticleSystemSimulationSpace simulationSpace;
            public MinMaxCurve startLifetime = 5f;
            public MinMaxCurve startSpeed = 5f;
            public MinMaxCurve startSize = 1f;
            public MinMaxCurve gravityModifier = 0f;
            public MinMaxGradient startColor = new Color(1f, 1f, 1f, 1f);

            public float startSizeMultiplier { get => startSize.Multiplier; set => startSize = startSize.Scaled(value); }
            public float startLifetimeMultiplier { get => startLifetime.Multiplier; set => startLifetime = startLifetime.Scaled(value); }
        }

        public class EmissionModule : Module
        {
            internal Burst[] bursts = new Burst[0];

            public MinMaxCurve rateOverTime = 10f;
            public float rateOverTimeMultiplier { get => rateOverTime.Multiplier; set => rateOverTime = rateOverTime.Scaled(value); }

            public int burstCount
            {
                get => bursts.Length;
                set { var all = new Burst[Math.Max(0, value)]; Array.Copy(bursts, all, Math.Min(bursts.Length, all.Length)); bursts = all; }
            }

            public Burst GetBurst(int index) => bursts[index];
            public void SetBurst(int index, Burst burst) { var all = (Burst[])bursts.Clone(); all[index] = burst; bursts = all; }
        }

        public class ShapeModule : Module
        {
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float radius = 1f;
            public Vector3 position;
            public Vector3 rotation;
            public Vector3 scale = new Vector3(1f, 1f, 1f);
        }

        public class VelocityOverLifetimeModule : Module
        {
            public ParticleSystemSimulationSpace space;
            public MinMaxCurve x, y, z;
        }

        public class NoiseModule : Module
        {
            public MinMaxCurve strength = 1f;
            public float frequency = 0.5f;
            public MinMaxCurve scrollSpeed = 0f;
            public bool damping = true;
        }

        public class CollisionModule : Module
        {
            public ParticleSystemCollisionType type;
            public ParticleSystemCollisionMode mode;
            public ParticleSystemCollisionQuality quality;
            public LayerMask collidesWith;
            public MinMaxCurve lifetimeLoss = 0f;
            public bool sendCollisionMessages;
        }

        public class ColorOverLifetimeModule : Module
        {
            public MinMaxGradient color = new Color(1f, 1f, 1f, 1f);
        }

        public class TrailModule : Module
        {
            public MinMaxCurve widthOverTrail = 1f;
        }

        public class SizeOverLifetimeModule : Module { }
        public class LimitVelocityOverLifetimeModule : Module { }
        public class ForceOverLifetimeModule : Module { }
        public class InheritVelocityModule : Module { }

        private class State : Module
        {
            internal List<Particle> live = new List<Particle>();
            internal bool playing;
            internal float clock = float.NaN;
            internal float played;
            internal float owed;
            internal override Module Copy() { var s = (State)base.Copy(); s.live = new List<Particle>(live); return s; }
        }

        private MainModule m_main;
        private EmissionModule m_emission;
        private ShapeModule m_shape;
        private VelocityOverLifetimeModule m_velocity;
        private NoiseModule m_noise;
        private CollisionModule m_collision;
        private ColorOverLifetimeModule m_colorOverLifetime;
        private TrailModule m_trails;
        private SizeOverLifetimeModule m_size;
        private LimitVelocityOverLifetimeModule m_limit;
        private ForceOverLifetimeModule m_force;
        private InheritVelocityModule m_inherit;
        private State m_state;

        private T Own<T>(ref T module, bool on = true) where T : Module, new()
        {
            if (module == null) module = new T { owner = this, enabled = on };
            else if (module.owner != this) { module = (T)module.Copy(); module.owner = this; }
            return module;
        }

        public MainModule main => Own(ref m_main);
        public EmissionModule emission => Own(ref m_emission);
        public ShapeModule shape => Own(ref m_shape);
        public VelocityOverLifetimeModule velocityOverLifetime => Own(ref m_velocity, false);
        public NoiseModule noise => Own(ref m_noise, false);
        public CollisionModule collision => Own(ref m_collision, false);
        public ColorOverLifetimeModule colorOverLifetime => Own(ref m_colorOverLifetime, false);
        public TrailModule trails => Own(ref m_trails, false);
        public SizeOverLifetimeModule sizeOverLifetime => Own(ref m_size, false);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => Own(ref m_limit, false);
        public ForceOverLifetimeModule forceOverLifetime => Own(ref m_force, false);
        public InheritVelocityModule inheritVelocity => Own(ref m_inherit, false);
        private State state => Own(ref m_state);

        public bool isPlaying => state.playing;

        public int particleCount
        {
            get { Simulate(); return state.live.Count; }
        }

        public void Play(bool withChildren = true)
        {
            foreach (ParticleSystem system in Systems(withChildren))
            {
                State s = system.state;
                system.Simulate();
                if (s.playing) continue;
                s.playing = true;
                s.played = 0f;
                // Bursts are emitted when play starts.
                foreach (Burst burst in system.emission.bursts) system.Spawn((int)burst.count.Evaluate(Next()), default);
            }
        }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (ParticleSystem system in Systems(withChildren))
            {
                system.Simulate();
                system.state.playing = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) system.state.live.Clear();
            }
        }

        public void Emit(int count)
        {
            Simulate();
            Spawn(count, default);
        }

        public void Emit(EmitParams emitParams, int count)
        {
            Simulate();
            Spawn(count, emitParams);
        }

        public int GetParticles(Particle[] particles)
        {
            Simulate();
            int n = Math.Min(particles.Length, state.live.Count);
            state.live.CopyTo(0, particles, 0, n);
            return n;
        }

        // The first `size` entries become the live particles; those with no lifetime left are gone.
        public void SetParticles(Particle[] particles, int size)
        {
            Simulate();
            state.live.Clear();
            for (int i = 0; i < Math.Min(size, particles.Length); i++)
                if (particles[i].remainingLifetime > 0f) state.live.Add(particles[i]);
        }

        private IEnumerable<ParticleSystem> Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        private static float Next() { lock (random) return (float)random.NextDouble(); }

        /// <summary>
        /// Gravity, noise, collision, velocity over lifetime and colour over lifetime are never
        /// applied while stepping, whereas Unity changes the particles by those modules.
        /// </summary>
        private void Simulate()
        {
            State s = state;
            float now = Time.time;
            float dt = float.IsNaN(s.clock) ? 0f : Math.Max(0f, now - s.clock) * main.simulationSpeed;
            s.clock = now;
            if (dt <= 0f) return;
            for (int i = s.live.Count - 1; i >= 0; i--)
            {
                Particle p = s.live[i];
                p.remainingLifetime -= dt;
                if (p.remainingLifetime <= 0f) { s.live.RemoveAt(i); continue; }
                p.position += p.velocity * dt;
                s.live[i] = p;
            }
            if (!s.playing) return;
            s.played += dt;
            if (!main.loop && s.played > main.duration) { s.playing = false; return; }
            if (!emission.enabled) return;
            s.owed += emission.rateOverTime.Evaluate(Next()) * dt;
            int due = (int)s.owed;
            s.owed -= due;
            Spawn(due, default);
        }

        private void Spawn(int count, EmitParams emitParams)
        {
            MainModule m = main;
            ShapeModule sh = shape;
            List<Particle> live = state.live;
            bool world = m.simulationSpace == ParticleSystemSimulationSpace.World;
            for (int i = 0; i < count && live.Count < m.maxParticles; i++)
            {
                Vector3 at = emitParams.positionSet ? emitParams.position : sh.position + (world ? transform.position : Vector3.zero);
                if (sh.enabled && (!emitParams.positionSet || emitParams.applyShapeToPosition))
                {
                    // Every shape but Box gives a point in a cube of half-width radius, and the
                    // shape's rotation is ignored. Unity places points on the chosen sphere, cone
                    // or circle.
                    at += sh.shapeType == ParticleSystemShapeType.Box
                        ? new Vector3((Next() - 0.5f) * sh.scale.x, (Next() - 0.5f) * sh.scale.y, (Next() - 0.5f) * sh.scale.z)
                        : new Vector3(Next() * 2f - 1f, Next() * 2f - 1f, Next() * 2f - 1f) * sh.radius;
                }
                Color c = m.startColor.Evaluate(Next());
                float life = m.startLifetime.Evaluate(Next());
                // Velocity points along transform.forward whatever the shape. Unity aims particles
                // by the shape, outward from a sphere or along a cone.
                live.Add(new Particle
                {
                    position = at,
                    velocity = transform.forward * m.startSpeed.Evaluate(Next()),
                    startColor = new Color32(Byte(c.r), Byte(c.g), Byte(c.b), Byte(c.a)),
                    startSize = m.startSize.Evaluate(Next()),
                    startLifetime = life,
                    remainingLifetime = life,
                });
            }
        }

        private static byte Byte(float v) => (byte)Math.Round(Math.Clamp(v, 0f, 1f) * 255f);
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
        public float lengthScale = 2f;
        public Material trailMaterial;
    }

    public class ParticleSystemForceField : Behaviour
    {
        public ParticleSystemForceFieldShape shape;
        public float startRange;
        public float endRange = 1f;
        public float length;
    }
}
