/*
 * Builds ready-to-adopt storm zones (snow, rain or wind) under a given parent, or returns null
 * when the embedded asset bundle cannot be used. Create first calls EnsureLoaded, which loads the
 * bundle from the assembly's manifest resource once and keeps the particle prefab, fog texture and
 * two derived particle materials in static fields. The per-kind builders then configure the zone's
 * fields, attach a particle system instanced from the prefab, and add the fog and visual
 * components that point back at the zone. Release drops all cached assets and unloads the bundle;
 * after a load failure, EnsureLoaded keeps returning false without trying again.
 */
using HarmonyLib;
using UnityEngine;

namespace UltimateAscent.Features.Weather;

// Builds the three storm zones (snow, rain, wind) from a small asset bundle
// embedded in the DLL: a particle prefab and a fog texture, from which the
// storm spheres, fog and visuals are assembled in code.
internal static class StormFactory
{
    /// <summary>
    /// Must match the manifest resource name of the bundle embedded in the assembly; a mismatch
    /// makes GetManifestResourceStream return null and disables every storm.
    /// </summary>
    private const string ResourceName = "UltimateAscent.NativeAlpineSnow.bundle";

    /// <summary>
    /// The loaded bundle doubles as the "already loaded" flag: EnsureLoaded returns true at once
    /// while it is non-null.
    /// </summary>
    private static AssetBundle bundle;
    private static GameObject particlesPrefab;
    private static Texture2D fogTexture;
    private static Material rainMaterial;
    private static Material windMaterial;
    /// <summary>
    /// Set only when loading throws, so every later Create returns null instead of retrying the
    /// load.
    /// </summary>
    private static bool failed;

    /// <summary>
    /// Any kind other than Rain or Wind falls back to the snow name, matching the default branch in
    /// Create.
    /// </summary>
    internal static string ZoneName(StormKind kind) => kind switch
    {
        StormKind.Rain => "RainStorm",
        StormKind.Wind => "WindStorm",
        _ => "SnowStorm",
    };

    // A finished but disabled storm the game can adopt in SpawnStormOnMountain.
    internal static WindChillZone Create(StormKind kind, Transform parent)
    {
        // Null tells the caller that no storm can be built this session; no GameObject is created
        // in that case.
        if (!EnsureLoaded())
            return null;

        GameObject root = new GameObject(ZoneName(kind));
        // Build it dormant, so no Awake runs half-wired.
        root.SetActive(false);
        // If a builder throws, the half-built root is destroyed and the exception is rethrown, so
        // no inactive orphan object is left under the parent.
        try
        {
            // The false argument keeps local values, so the builder's later world-position
            // assignment decides where the zone ends up.
            root.transform.SetParent(parent, false);
            WindChillZone zone = root.AddComponent<WindChillZone>();

            switch (kind)
            {
                case StormKind.Rain: BuildRain(root, zone); break;
                case StormKind.Wind: BuildWind(root, zone); break;
                default: BuildSnow(root, zone); break;
            }

            // This runs after the builder has set the root position, so the bounds are centred on
            // the kind's own location. For snow that is (0, 580, 841), with the box reaching 5000
            // units out on each axis.
            zone.windZoneBounds = new Bounds(root.transform.position, Vector3.one * 10000f);
            return zone;
        }
        catch
        {
            Object.Destroy(root);
            throw;
        }
    }

    // Everything the three kinds share.
    private static void CommonZone(WindChillZone zone)
    {
        // These three values are applied before each kind's own settings, so a builder can still
        // override them afterwards.
        zone.forceRadius = 2f;
        zone.delayBeforeForce = 2f;
        zone.windItemFactor = 1f;
    }

    private static void BuildSnow(GameObject root, WindChillZone zone)
    {
        // Assigned as a world position, whatever the parent's transform is.
        root.transform.position = new Vector3(0f, 580f, 841f);

        CommonZone(zone);
        zone.grabStaminaMultiplierDuringWind = 1f;
        zone.windTimeRangeOn = new Vector2(15f, 25f);
        zone.windTimeRangeOff = new Vector2(30f, 90f);
        zone.lightVolumeSampleThreshold_lower = 0.15f;
        zone.lightVolumeSampleThreshold_margin = 0.15f;
        zone.statusType = CharacterAfflictions.STATUSTYPE.Cold;
        zone.statusApplicationPerSecond = 0.07f;
        zone.windForce = 4f;
        zone.ragdolledWindForceMult = 0.5f;
        zone.windMovesItems = false;
        zone.windIntensityCurve = AnimationCurve.Linear(0f, 1f, 1f, 1f);
        zone.disableIfSettingDisabled = RunSettings.SETTINGTYPE.StormSnow;

        // Adds a height-based ramp between the two heights, 530 and 570, with from and to values
        // that fall from 0.13 to 0.08.
        WindHeightEffect height = root.AddComponent<WindHeightEffect>();
        height.from = 0.13f;
        height.to = 0.08f;
        height.fromHeight = 530f;
        height.toHeight = 570f;

        // The tag is optional decoration; NewChild logs and carries on when the tag is not
        // defined.
        GameObject sphere = NewChild(root, "StormSphere", "Storm");
        ParticleSystem particles = Particles(sphere, new Vector3(0f, 0f, -14.38f), Quaternion.identity, 1f);

        Fog(sphere, zone, skyBrightness: 0.5f, textureInfluence: 0.3f,
            tint: new Color(0.75f, 0.75f, 0.75f, 1f), sphereScale: 0.25f,
            speed: new Vector2(0f, 1.5f), density: 50f, textureDensity: 15f,
            mix: 0f, maxVal: 1f, straightDown: false, useIntensity: false);
        // Snow is the only kind built with photosensitive mode enabled.
        Visual(sphere, StormVisual.StormType.Snow, particles, photosensitive: true,
            useIntensity: false, forceField: null);
    }

    // The rain streaks use a copy of the bundle's particle material, recoloured
    // and stretched.
    private static void BuildRain(GameObject root, WindChillZone zone)
    {
        root.transform.position = new Vector3(0f, 333.9f, 308.9f);

        CommonZone(zone);
        zone.grabStaminaMultiplierDuringWind = 1f;
        zone.windTimeRangeOn = new Vector2(20f, 40f);
        zone.windTimeRangeOff = new Vector2(40f, 80f);
        zone.lightVolumeSampleThreshold_lower = 0.18f;
        zone.lightVolumeSampleThreshold_margin = 0.05f;
        zone.statusType = CharacterAfflictions.STATUSTYPE.Injury;
        // Rain applies no status and no wind force; its effect on players comes only from
        // setSlippy.
        zone.statusApplicationPerSecond = 0f;
        zone.windForce = 0f;
        zone.setSlippy = true;
        zone.ragdolledWindForceMult = 0.5f;
        zone.windMovesItems = false;
        // An empty curve with no keys; useIntensityCurve is left untouched here, unlike the wind
        // builder.
        zone.windIntensityCurve = new AnimationCurve();
        zone.disableIfSettingDisabled = RunSettings.SETTINGTYPE.StormRain;

        GameObject sphere = NewChild(root, "WindSphere", "Rain");
        ParticleSystem particles = Particles(sphere, new Vector3(0f, -52f, 13.9f),
            new Quaternion(0.60876f, 0f, 0f, 0.79335f), 3f);

        // Particle module accessors return structs that write through to the system, so changes
        // made through the local copies take effect on the particles.
        var main = particles.main;
        main.simulationSpeed = 30f;
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.69811f, 0.69811f, 0.69811f, 1f));

        var emission = particles.emission;
        emission.rateOverTime = 100f;

        var renderer = particles.GetComponent<ParticleSystemRenderer>();
        renderer.renderMode = ParticleSystemRenderMode.Stretch;
        renderer.lengthScale = 25f;
        // sharedMaterial means every rain zone built in this session draws with the same cached
        // material instance.
        renderer.sharedMaterial = rainMaterial;

        Fog(sphere, zone, skyBrightness: 0.5f, textureInfluence: 0.2f,
            tint: new Color(0.46818f, 0.52225f, 0.59434f, 1f), sphereScale: 0.25f,
            speed: new Vector2(0f, 0.4f), density: 50f, textureDensity: 15f,
            mix: 0.8f, maxVal: 0.96f, straightDown: true, useIntensity: false);
        Visual(sphere, StormVisual.StormType.Rain, particles, photosensitive: false,
            useIntensity: false, forceField: null);
    }

    // The wind pushes its particles with a force field on the zone itself.
    private static void BuildWind(GameObject root, WindChillZone zone)
    {
        root.transform.position = new Vector3(-1.1f, 375.9f, 241.9f);

        CommonZone(zone);
        // Wind triples grab stamina use while blowing, where snow and rain keep a multiplier of 1.
        zone.grabStaminaMultiplierDuringWind = 3f;
        zone.windTimeRangeOn = new Vector2(7.5f, 15f);
        zone.windTimeRangeOff = new Vector2(60f, 120f);
        zone.lightVolumeSampleThreshold_lower = 0.01f;
        zone.lightVolumeSampleThreshold_margin = 0.05f;
        zone.statusType = CharacterAfflictions.STATUSTYPE.Cold;
        zone.statusApplicationPerSecond = 0f;
        zone.windForce = 20f;
        zone.ragdolledWindForceMult = 0.25f;
        zone.windMovesItems = true;
        zone.useIntensityCurve = true;
        // With useIntensityCurve set, this curve shapes intensity: it starts at 0 at time 0, stays
        // near 1 from about 0.4 to 0.9, and returns to 0 at time 1.
        zone.windIntensityCurve = new AnimationCurve(
            new Keyframe(0.0f, 0.0f, 3.84555f, 3.84555f),
            new Keyframe(0.03161f, 0.10223f, 0f, 0f),
            new Keyframe(0.39630f, 1.00180f, 6.38313f, 0f),
            new Keyframe(0.90000f, 1.0f, 0f, 0f),
            new Keyframe(1f, 0f, 0f, 0f));
        zone.useRaycast = true;
        zone.maxRaycastDistance = 5f;
        zone.minRaycastDistance = 4f;
        zone.disableIfSettingDisabled = RunSettings.SETTINGTYPE.StormWind;

        // The force field sits on the zone root rather than the sphere and is also passed to
        // StormVisual below, which receives it as particleForceField.
        ParticleSystemForceField pushField = root.AddComponent<ParticleSystemForceField>();
        pushField.shape = ParticleSystemForceFieldShape.Box;
        pushField.startRange = 0f;
        pushField.endRange = 170f;
        pushField.length = 1f;

        // A null tag skips tagging entirely, so no tag lookup can fail for the wind sphere.
        GameObject sphere = NewChild(root, "WindSphere-Forest", null);
        ParticleSystem particles = Particles(sphere, Vector3.zero, Quaternion.identity, 3f);
        particles.gameObject.name = "Broad Wind";

        var main = particles.main;
        main.simulationSpeed = 20f;
        main.maxParticles = 100;
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.69811f, 0.69811f, 0.69811f, 1f));
        main.startLifetime = 40f;
        main.startSize = new ParticleSystem.MinMaxCurve(3f, 10f);

        var emission = particles.emission;
        emission.rateOverTime = 2f;

        var shape = particles.shape;
        shape.radius = 25f;

        // Both modules are switched off, so the only motion comes from the velocity, noise and
        // force-field settings.
        var limits = particles.limitVelocityOverLifetime;
        limits.enabled = false;
        var forces = particles.forceOverLifetime;
        forces.enabled = false;

        var noise = particles.noise;
        noise.enabled = true;
        noise.frequency = 0.1f;
        noise.scrollSpeed = new ParticleSystem.MinMaxCurve(0.05f);
        noise.strength = new ParticleSystem.MinMaxCurve(0.2f);

        var trails = particles.trails;
        trails.enabled = true;
        trails.widthOverTrail = new ParticleSystem.MinMaxCurve(0.2f);

        var velocity = particles.velocityOverLifetime;
        velocity.enabled = true;
        velocity.x = new ParticleSystem.MinMaxCurve(0, 0);
        velocity.y = new ParticleSystem.MinMaxCurve(0, 0);
        // Built from two constants, so each particle's z velocity is picked between 2 and 4.
        velocity.z = new ParticleSystem.MinMaxCurve(4, 2);

        var renderer = particles.GetComponent<ParticleSystemRenderer>();
        renderer.renderMode = ParticleSystemRenderMode.Stretch;
        renderer.lengthScale = 25f;
        renderer.sharedMaterial = windMaterial;
        // The same material serves both particles and trails.
        renderer.trailMaterial = windMaterial;

        Fog(sphere, zone, skyBrightness: 0f, textureInfluence: 0.5f,
            tint: new Color(0.66981f, 0.47708f, 0.50473f, 1f), sphereScale: 0.5f,
            speed: new Vector2(0f, 1.5f), density: 37.79f, textureDensity: 151.4f,
            mix: 0.8f, maxVal: 0.96f, straightDown: false, useIntensity: true);
        Visual(sphere, StormVisual.StormType.Wind, particles, photosensitive: false,
            useIntensity: true, forceField: pushField);
    }

    private static GameObject NewChild(GameObject parent, string name, string tag)
    {
        // The false argument keeps the child's identity local transform, so the sphere sits
        // exactly at its parent's origin.
        GameObject child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        if (tag != null)
        {
            // Assigning an undefined tag throws UnityException; catching it here keeps the child
            // and lets the storm be built without the tag.
            try { child.tag = tag; }
            // The tag is scenery only; a bundle that disagrees about it still has a storm.
            catch (UnityException) { Plugin.Debug($"Storm tag {tag} is not defined in this build."); }
        }

        return child;
    }

    // One particle system from the bundle's prefab, shared by all three kinds.
    private static ParticleSystem Particles(GameObject sphere, Vector3 localPosition,
        Quaternion localRotation, float scale)
    {
        // The instance is parented with local values kept, so the position, rotation and scale set
        // next are relative to the sphere. EnsureLoaded has already checked that the prefab
        // carries a ParticleSystem, so GetComponent at the end finds one.
        GameObject instance = Object.Instantiate(particlesPrefab, sphere.transform, false);
        instance.name = "Particle System";
        instance.transform.localPosition = localPosition;
        instance.transform.localRotation = localRotation;
        instance.transform.localScale = Vector3.one * scale;
        return instance.GetComponent<ParticleSystem>();
    }

    private static void Fog(GameObject sphere, WindChillZone zone, float skyBrightness,
        float textureInfluence, Color tint, float sphereScale, Vector2 speed,
        float density, float textureDensity, float mix, float maxVal,
        bool straightDown, bool useIntensity)
    {
        // The fog keeps a reference to the zone and to the shared fog texture. With useIntensity
        // set, it follows the zone's intensity.
        FogConfig fog = sphere.AddComponent<FogConfig>();
        fog.windSkyBrightnessValue = skyBrightness;
        fog.windTextureInfluence = textureInfluence;
        fog.windTint = tint;
        fog.windTexture = fogTexture;
        fog.windSphereScale = sphereScale;
        fog.windSpeed = speed;
        fog.windFogDensity = density;
        fog.WindFogTextureDensity = textureDensity;
        fog.windMixInfluence = mix;
        fog.maxVal = maxVal;
        fog.straightDown = straightDown;
        fog.zone = zone;
        fog.useWindChillZoneIntensity = useIntensity;
    }

    private static void Visual(GameObject sphere, StormVisual.StormType type,
        ParticleSystem particles, bool photosensitive, bool useIntensity,
        ParticleSystemForceField forceField)
    {
        StormVisual visual = sphere.AddComponent<StormVisual>();
        // Each visual drives only the single particle system created for its sphere.
        visual.part = new[] { particles };
        visual.stormType = type;
        visual.usePhotosensitiveMode = photosensitive;
        visual.useWindChillZoneIntensity = useIntensity;
        visual.windchillZoneMult = 1f;
        visual.windParticleMult = 50f;
        visual.particleForceField = forceField;
    }

    private static bool EnsureLoaded()
    {
        // A later call after a success returns here without touching the resource again.
        if (bundle != null)
            return true;
        if (failed)
            return false;

        try
        {
            using (System.IO.Stream resource = typeof(StormFactory).Assembly.GetManifestResourceStream(ResourceName))
            {
                if (resource == null)
                    throw new System.InvalidOperationException("the storm resource is missing from the DLL");

                // Read may return fewer bytes than asked, so the loop keeps reading until the
                // buffer is full or the stream reports an end with 0.
                byte[] data = new byte[resource.Length];
                int read = 0;
                while (read < data.Length)
                {
                    int n = resource.Read(data, read, data.Length - read);
                    if (n <= 0) break;
                    read += n;
                }

                // LoadFromMemory is given the whole buffer; if the stream ended early, the tail
                // stays zeroed and the bundle is expected to fail to load, which the null check
                // below turns into an exception.
                bundle = AssetBundle.LoadFromMemory(data);
            }

            if (bundle == null)
                throw new System.InvalidOperationException("the storm bundle could not be loaded");

            // Asset paths inside the bundle; an asset missing from either path leaves its field
            // null and is caught by the completeness check.
            particlesPrefab = bundle.LoadAsset<GameObject>("assets/continued/native-alpine-snow.prefab");
            fogTexture = bundle.LoadAsset<Texture2D>("assets/continued/native-alpine-fog.texture");

            Material particleMaterial = particlesPrefab != null
                ? particlesPrefab.GetComponent<ParticleSystemRenderer>()?.sharedMaterial
                : null;
            // All four assets are checked together, so a partly usable bundle is treated the same
            // as a missing one.
            if (particlesPrefab == null || particlesPrefab.GetComponent<ParticleSystem>() == null
                || fogTexture == null || particleMaterial == null)
                throw new System.InvalidOperationException("the storm assets are incomplete");

            // Two materials built from the bundle's own particle material.
            rainMaterial = new Material(particleMaterial) { name = "UA_VFX_Rain" };
            // These property names belong to the bundle's own shader; setting a property the
            // shader lacks has no visible effect on the result.
            rainMaterial.SetTextureScale("_Texture", new Vector2(16f, 16f));
            rainMaterial.SetFloat("_Cuttof", 0.4f);
            rainMaterial.SetFloat("_MixToGray", 0f);
            rainMaterial.SetFloat("_SunPower", 8f);
            rainMaterial.SetFloat("_Value", 2f);

            windMaterial = new Material(particleMaterial) { name = "UA_VFX_Wind" };
            // The wind material swaps in the generated noise texture in place of the bundle's
            // texture.
            windMaterial.SetTexture("_Texture", CloudNoise());
            windMaterial.SetTextureScale("_Texture", Vector2.one);
            windMaterial.SetColor("_Tint", new Color(1f, 1f, 1f, 0.22745f));
            windMaterial.SetFloat("_Cuttof", 0.085f);
            windMaterial.SetFloat("_MixToGray", 0.144f);
            windMaterial.SetFloat("_SunPower", 8f);
            windMaterial.SetFloat("_Value", 5f);
            windMaterial.SetFloat("_UseCavityMap", 0.728f);

            return true;
        }
        catch (System.Exception e)
        {
            // Release runs after the flag is set, so assets loaded before the failure are freed
            // while later calls still stop at the failed check.
            failed = true;
            Plugin.Log.LogWarning($"Ascent 25: no storm visuals available ({e.Message}); missing storms will not be added.");
            Release();
            return false;
        }
    }

    // A soft grey cloud noise for the wind particles, synthesised in code from
    // one fixed seed so it is identical on every client (no asset to keep in sync).
    private static Texture2D CloudNoise()
    {
        // Each run regenerates the texture from the same seed, so the blob layout is the same
        // every time.
        var rng = new System.Random(1337);
        var field = new float[256 * 256];
        const int blobs = 140;
        for (int b = 0; b < blobs; b++)
        {
            float cx = (float)rng.NextDouble() * 256f;
            float cy = (float)rng.NextDouble() * 256f;
            // Radii fall between 6 and 40 pixels and strengths between 0.25 and 1.
            float radius = 6f + (float)rng.NextDouble() * 34f;
            float strength = 0.25f + (float)rng.NextDouble() * 0.75f;

            int reach = Mathf.CeilToInt(radius);
            for (int dy = -reach; dy <= reach; dy++)
            {
                for (int dx = -reach; dx <= reach; dx++)
                {
                    // d is the distance as a fraction of the radius; pixels at or beyond the
                    // radius are skipped, so each blob is a disc.
                    float d = Mathf.Sqrt(dx * dx + dy * dy) / radius;
                    if (d >= 1f)
                        continue;
                    // Wrap so the noise tiles as the particles drift across the texture.
                    int x = ((int)cx + dx + 256) % 256;
                    // Adding 256 before the modulo keeps indices non-negative: cx is below 256 and
                    // dx is at least -40, so the sum stays positive. For example, cx = 3 and dx =
                    // -10 gives (3 - 10 + 256) % 256 = 249.
                    int y = ((int)cy + dy + 256) % 256;
                    float a = Mathf.SmoothStep(1f, 0f, d);
                    int i = y * 256 + x;
                    // Overlapping blobs keep the higher value instead of adding up, so the field
                    // never goes above 1.
                    field[i] = Mathf.Max(field[i], strength * a);
                }
            }
        }

        var tex = new Texture2D(256, 256, TextureFormat.RGBA32, true) { name = "UA_CloudNoise", wrapMode = TextureWrapMode.Repeat };
        var pixels = new Color32[256 * 256];
        for (int i = 0; i < pixels.Length; i++)
        {
            // Maps the field onto a grey range from 16 to 247: an empty pixel gives 16 and a
            // full-strength blob centre gives 16 + 231 = 247.
            byte v = (byte)Mathf.Clamp(16f + field[i] * 231f, 0f, 255f);
            pixels[i] = new Color32(v, v, v, 255);
        }
        tex.SetPixels32(pixels);
        // The first true rebuilds the mipmaps from the pixels. The second makes the texture no
        // longer readable, so SetPixels32 cannot be used on it again.
        tex.Apply(true, true);
        return tex;
    }

    /// <summary>
    /// Clears the cached references before unloading, so EnsureLoaded would attempt a fresh load on
    /// its next call unless the failed flag is already set.
    /// </summary>
    internal static void Release()
    {
        particlesPrefab = null;
        fogTexture = null;
        rainMaterial = null;
        windMaterial = null;
        // Unload(true) also destroys objects loaded from the bundle, such as the prefab and fog
        // texture.
        if (bundle != null)
            bundle.Unload(true);
        bundle = null;
    }
}
