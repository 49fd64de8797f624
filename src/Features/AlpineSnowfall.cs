using HarmonyLib;
using UnityEngine;

namespace UltimateAscent.Features;

/// <summary>
/// Snow falls around the camera while it is over the Alpine biome and not under cover, fading in and out.
/// </summary>
internal static class AlpineSnowfall
{
    // Flakes a second at the full snowfall.
    internal const float Rate = 146.66667f;

    /// <summary>
    /// The fade moves amount by 1/FadeSeconds per second, so snow goes from none to full in 3
    /// seconds and back.
    /// </summary>
    private const float FadeSeconds = 3f;

    // A roof this close above the camera counts as cover.
    private const float Cover = 30f;

    private static ParticleSystem snow;
    private static float amount;
    private static bool overAlps;
    private static bool overGround;

    // Biome and shelter are looked up twice a second rather than every frame.
    private static float lastLook = float.NegativeInfinity;

    internal static bool Covered { get; private set; }

    internal static float Amount => amount;

    /// <summary>
    /// Reads 0 until the particle system has first been made.
    /// </summary>
    internal static int Flakes => snow != null ? snow.particleCount : 0;

    // Clears all state; the snow is made again when it is next needed.
    internal static void Reset()
    {
        snow = null;
        amount = 0f;
        lastLook = float.NegativeInfinity;
        overAlps = false;
        overGround = false;
        Covered = false;
    }

    internal static void Tick()
    {
        Transform camera = MainCamera.instance != null ? MainCamera.instance.transform : null;
        bool over = false;

        if (camera != null && Core.Map.Ready)
        {
            // Only every 0.5 s; between looks, the last biome, ground and cover results stand.
            if (Time.time - lastLook >= 0.5f)
            {
                lastLook = Time.time;
                overGround = Core.Map.TryGetGroundBiome(camera.position, out Biome.BiomeType ground);
                overAlps = overGround && ground == Biome.BiomeType.Alpine;
                Covered = Physics.Raycast(camera.position, Vector3.up, Cover, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore);
            }
            // When no ground biome is found under the camera, the map's own Alpine flag decides
            // instead. Cover blocks snow either way.
            over = (overGround ? overAlps : Core.Map.InAlpine) && !Covered;
        }

        // At 60 frames a second, each frame moves amount by about 0.0056 toward 1 or 0.
        amount = Mathf.MoveTowards(amount, over ? 1f : 0f, Time.deltaTime / FadeSeconds);

        // Nothing is built until snow is first wanted. Once built, the system is kept even at zero
        // amount.
        if (amount <= 0f && snow == null) return;

        // If the smoke template is not there yet, Make fails and is tried again on the next tick.
        if (snow == null && !Make()) return;

        // Keep over you rather than over where you were standing: it has to fall wherever you walk.
        if (camera != null) snow.transform.position = camera.position + Vector3.up * 6f;

        ParticleSystem.EmissionModule emission = snow.emission;
        // Emission scales with the fade: at amount 0.5 that is about 73 flakes a second.
        emission.rateOverTimeMultiplier = Rate * amount;

        // At zero the system is not stopped. Emission is just zero, so flakes already in the air
        // finish falling.
        if (amount > 0f && !snow.isPlaying) snow.Play();
    }

    private static bool Make()
    {
        // Built from the same smoke template A23 uses.
        ParticleSystem smoke = A23_HotSun.SmokeTemplate();
        if (smoke == null) return false;

        snow = KilnAsh.Particles(smoke, "UltimateAscent Alpine Snow", new Vector3(30f, 6f, 30f), 3200, 12f, 16f, 0.04f, 0.08f, 0f, 0f, new Color(0.9f, 0.93f, 0.97f, 0.9f), Color.white, 0f);

        ParticleSystemRenderer renderer = snow.GetComponent<ParticleSystemRenderer>();
        // A copy, so the template's shared material keeps its own colours.
        Material material = new Material(renderer.sharedMaterial) { name = "UltimateAscent Alpine Snow" };

        // Pale blue-grey flakes with little shading.
        material.SetColor("_Color", new Color(0.84f, 0.88f, 0.93f, 1f));
        material.SetColor("_Color2", new Color(0.94f, 0.96f, 0.98f, 0f));
        material.SetColor("_Color3", new Color(1f, 1f, 1f, 0f));
        material.SetFloat("_ShadowStr", 0.2f);

        renderer.sharedMaterial = material;

        // A steady fall with a slight sideways drift.
        ParticleSystem.VelocityOverLifetimeModule velocity = snow.velocityOverLifetime;
        velocity.enabled = true;
        velocity.space = ParticleSystemSimulationSpace.World;
        velocity.x = new ParticleSystem.MinMaxCurve(-0.15f, 0.15f);
        velocity.y = new ParticleSystem.MinMaxCurve(-1.0f, -0.7f);
        velocity.z = new ParticleSystem.MinMaxCurve(-0.15f, 0.15f);

        ParticleSystem.NoiseModule noise = snow.noise;
        noise.enabled = true;
        noise.strength = 0.35f;
        noise.frequency = 0.4f;
        noise.scrollSpeed = 0.3f;
        noise.damping = true;

        // Nothing grows: a flake stays its size until it meets the ground, which is what makes it read as snow.
        ParticleSystem.SizeOverLifetimeModule size = snow.sizeOverLifetime;
        size.enabled = false;

        // The template's other motion is switched off.
        ParticleSystem.LimitVelocityOverLifetimeModule limit = snow.limitVelocityOverLifetime;
        limit.enabled = false;
        ParticleSystem.ForceOverLifetimeModule force = snow.forceOverLifetime;
        force.enabled = false;
        ParticleSystem.InheritVelocityModule inherit = snow.inheritVelocity;
        inherit.enabled = false;

        ParticleSystem.CollisionModule collision = snow.collision;
        collision.enabled = true;
        collision.type = ParticleSystemCollisionType.World;
        collision.mode = ParticleSystemCollisionMode.Collision3D;
        collision.collidesWith = HelperFunctions.terrainMapMask;
        collision.quality = ParticleSystemCollisionQuality.Medium;
        // A lifetime loss of 1 ends a flake on its first hit with the terrain.
        collision.lifetimeLoss = 1f;
        collision.sendCollisionMessages = false;

        return true;
    }

}
