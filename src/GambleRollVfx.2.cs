/*
 * Plays the visual and camera feedback for one gamble result, scaled by an integer tier where 2
 * and above counts as good and below 2 as bad. PlayOutcomeEffect shows the discovery graphic on
 * the item. For good tiers it emits a cloned coin burst plus a built firework burst; for bad tiers
 * it emits a smoke burst. Higher tiers add teleport sparkles, impact effects and camera shakes,
 * and tier 5 adds a second wave 0.45 seconds later. The firework and smoke bursts each build a
 * fresh particle system and share one cached material from GetParticleMaterial; spawned objects
 * are destroyed on timers, and exceptions are logged rather than thrown.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace GambleCartPack;

internal static class GambleRollVfx
{
    /// <summary>
    /// Resolved once and reused by later bursts; while no source material exists it stays null and
    /// is looked up again on each call.
    /// </summary>
    private static Material _cachedParticleMat;

    internal static void PlayOutcomeEffect(ValuableObject v, Vector3 itemPos, Vector3 cartPos, int tier)
    {
        try
        {
            Vector3 popPos = itemPos + Vector3.up * 0.18f;

            // Discovery sparkle
            PhysGrabObject pgo = v != null ? v.GetComponent<PhysGrabObject>() : null;
            // The discovery graphic needs the item's PhysGrabObject, so it is skipped when the
            // item or that component is missing.
            if (ValuableDiscover.instance != null && pgo != null)
            {
                ValuableDiscover.instance.New(pgo, tier >= 2 ? ValuableDiscoverGraphic.State.Discover : ValuableDiscoverGraphic.State.Bad, null);
            }

            if (tier >= 2)
            {
                // Good/Excellent/God Effect: vanilla coin drops + firework sparkles!
                int coinCount = tier == 4 ? 65 : (tier == 3 ? 28 : (tier == 2 ? 10 : 130));
                int fireworkCount = tier == 4 ? 120 : (tier == 3 ? 60 : (tier == 2 ? 26 : 240));
                float speedMult = tier == 4 ? 5f : (tier == 3 ? 3.8f : (tier == 2 ? 2.6f : 6.4f));

                EmitVanillaCoins(popPos, coinCount, speedMult);
                EmitCelebrationFirework(popPos, fireworkCount, speedMult, tier);

                // Teleport magic Spark burst for Excellent & God
                if (tier >= 3 && AssetManager.instance != null && AssetManager.instance.prefabTeleportEffect != null)
                {
                    GameObject sparkle = UnityEngine.Object.Instantiate(AssetManager.instance.prefabTeleportEffect, popPos, Quaternion.identity);
                    UnityEngine.Object.Destroy(sparkle, 3f);
                }

                if (tier == 4) // Excellent large camera follow shake
                {
                    if (GameDirector.instance != null && GameDirector.instance.CameraImpact != null)
                        GameDirector.instance.CameraImpact.ShakeDistance(2.5f, 2f, 12f, popPos, 0.22f);
                }
                else if (tier == 5) // God huge jackpot shake & secondary particle burst!
                {
                    if (GameDirector.instance != null && GameDirector.instance.CameraImpact != null)
                        GameDirector.instance.CameraImpact.ShakeDistance(5.5f, 4f, 25f, popPos, 0.35f);

                    // Dual-wave massive burst
                    if (Plugin.Instance != null)
                        Plugin.Instance.StartCoroutine(DelayedSecondJackpotBurst(popPos));
                }
            }
            else
            {
                // Bad rolls emit smoke; the worst tier adds a heavy ground impact and shake
                int smokeCount = tier == 0 ? 45 : 18;
                // Tier 0 gets the severe smoke with 45 particles; tier 1 and any other tier below
                // 2 get 18 mild ones.
                EmitBadSmokeBurst(popPos, smokeCount, tier == 0);

                if (tier == 0 && AssetManager.instance != null)
                {
                    if (AssetManager.instance.physImpactEffect != null)
                    {
                        GameObject impact = UnityEngine.Object.Instantiate(AssetManager.instance.physImpactEffect, popPos, Quaternion.identity);
                        UnityEngine.Object.Destroy(impact, 3f);
                    }
                    if (GameDirector.instance != null && GameDirector.instance.CameraImpact != null)
                        GameDirector.instance.CameraImpact.ShakeDistance(3.2f, 2f, 12f, popPos, 0.28f);
                }
            }
        }
        catch (System.Exception ex)
        {
            // Catching here keeps a failure in any effect from propagating to the caller; only the
            // message is logged.
            Plugin.Log.LogWarning("GambleRollVfx error: " + ex.Message);
        }
    }

    /// <summary>
    /// After 0.45 seconds, emits 90 coins and 180 firework particles slightly above the first wave.
    /// </summary>
    private static IEnumerator DelayedSecondJackpotBurst(Vector3 pos)
    {
        yield return new WaitForSeconds(0.45f);
        EmitVanillaCoins(pos + Vector3.up * 0.2f, 90, 6f);
        EmitCelebrationFirework(pos + Vector3.up * 0.25f, 180, 6.2f, 5);
    }

    /// <summary>
    /// Clones the coin particle system from the small surplus valuable prefab and emits one burst;
    /// it does nothing if that prefab, its component or its particles are absent.
    /// </summary>
    private static void EmitVanillaCoins(Vector3 pos, int count, float speed)
    {
        if (AssetManager.instance == null || AssetManager.instance.surplusValuableSmall == null) return;
        var small = AssetManager.instance.surplusValuableSmall.GetComponent<SurplusValuable>();
        if (small == null || small.coinParticles == null) return;

        var ps = UnityEngine.Object.Instantiate(small.coinParticles, pos, Quaternion.identity);
        ps.gameObject.name = "GambleVFX_Coins";
        var main = ps.main;
        // The clone destroys itself when it stops, and the timed Destroy removes it after 4
        // seconds even if it has not stopped by then.
        main.stopAction = ParticleSystemStopAction.Destroy;
        // Start speed is scaled by 85% of the requested speed with a floor of 1.5; speed 2.6 gives
        // 2.21 and speed 6.4 gives 5.44.
        main.startSpeedMultiplier = Mathf.Max(1.5f, speed * 0.85f);
        ps.Emit(count);
        UnityEngine.Object.Destroy(ps.gameObject, 4f);
    }

    /// <summary>
    /// Prefers a copy of the coin particle material with its texture cleared, so particles draw
    /// untextured; otherwise it caches the impact effect's shared material itself, not a copy, and
    /// returns null when neither exists.
    /// </summary>
    private static Material GetParticleMaterial()
    {
        if (_cachedParticleMat != null) return _cachedParticleMat;

        if (AssetManager.instance != null && AssetManager.instance.surplusValuableSmall != null)
        {
            var small = AssetManager.instance.surplusValuableSmall.GetComponent<SurplusValuable>();
            if (small != null && small.coinParticles != null)
            {
                var renderer = small.coinParticles.GetComponent<ParticleSystemRenderer>();
                if (renderer != null && renderer.sharedMaterial != null)
                {
                    _cachedParticleMat = new Material(renderer.sharedMaterial);
                    _cachedParticleMat.mainTexture = null;
                    return _cachedParticleMat;
                }
            }
        }

        if (AssetManager.instance != null && AssetManager.instance.physImpactEffect != null)
        {
            var renderer = AssetManager.instance.physImpactEffect.GetComponentInChildren<ParticleSystemRenderer>();
            if (renderer != null && renderer.sharedMaterial != null)
            {
                _cachedParticleMat = renderer.sharedMaterial;
                return _cachedParticleMat;
            }
        }

        return null;
    }

    /// <summary>
    /// Builds a one-shot cone burst: it sets lifetime, speed, size and colors from the tier, emits
    /// count particles at once, and destroys the object after 3.5 seconds, past the longest
    /// lifetime of 2.3 seconds at tier 5.
    /// </summary>
    private static void EmitCelebrationFirework(Vector3 pos, int count, float speed, int tier)
    {
        GameObject go = new GameObject("GambleVFX_Firework_" + tier);
        go.transform.position = pos;
        // A cone emits along the system's local Z axis, so rotating -90 degrees on X aims the
        // burst upward.
        go.transform.rotation = Quaternion.Euler(-90f, 0f, 0f);
        ParticleSystem ps = go.AddComponent<ParticleSystem>();
        // A newly added system may already be playing, and Unity rejects changes such as duration
        // while it plays, so it is stopped and cleared before configuring.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        var main = ps.main;
        main.loop = false;
        main.playOnAwake = false;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.duration = 2f;
        // Upper bounds grow with the tier: lifetime tops out at 1.55 for tier 2 and 2.3 for tier
        // 5, size at 0.11 and 0.185.
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.75f, 1.55f + (tier - 2) * 0.25f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.55f, speed * 1.25f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.11f + (tier - 2) * 0.025f);
        main.gravityModifier = 0.65f;
        // Ten slots above the burst size keep every emitted particle within the cap.
        main.maxParticles = count + 10;

        Gradient grad = new Gradient();
        // Tiers 2 and 3 get their own palettes; every other tier, including 4 and 5, uses the
        // four-color palette.
        if (tier == 2)
        {
            grad.SetKeys(
                new[] { new GradientColorKey(new Color(0.45f, 1.0f, 0.55f), 0f), new GradientColorKey(new Color(1.0f, 0.9f, 0.35f), 0.5f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) }
            );
        }
        else if (tier == 3)
        {
            grad.SetKeys(
                new[] { new GradientColorKey(new Color(0.25f, 0.85f, 1.0f), 0f), new GradientColorKey(new Color(0.75f, 0.45f, 1.0f), 0.5f), new GradientColorKey(new Color(1.0f, 0.88f, 0.3f), 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) }
            );
        }
        else
        {
            grad.SetKeys(
                new[] { new GradientColorKey(new Color(1f, 0.84f, 0.2f), 0f), new GradientColorKey(new Color(1f, 0.35f, 0.85f), 0.33f), new GradientColorKey(new Color(0.25f, 0.92f, 1f), 0.66f), new GradientColorKey(new Color(0.55f, 1f, 0.5f), 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) }
            );
        }
        // RandomColor mode gives each particle one color sampled at random from the gradient
        // instead of animating through it.
        main.startColor = new ParticleSystem.MinMaxGradient(grad) { mode = ParticleSystemGradientMode.RandomColor };

        var emission = ps.emission;
        // Emission is off, so the only particles are those from the explicit Emit call.
        emission.enabled = false;

        var shape = ps.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.angle = tier >= 4 ? 46f : 32f;
        shape.radius = 0.08f;

        var col = ps.colorOverLifetime;
        col.enabled = true;
        Gradient alphaGrad = new Gradient();
        // Alpha over lifetime stays full for the first 60% of each particle's life, then fades to
        // zero, multiplying the start color.
        alphaGrad.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) }, new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.6f), new GradientAlphaKey(0f, 1f) });
        col.color = alphaGrad;

        var matRef = GetParticleMaterial();
        var renderer = go.GetComponent<ParticleSystemRenderer>();
        if (renderer != null && matRef != null)
        {
            renderer.sharedMaterial = matRef;
        }

        ps.Emit(count);
        UnityEngine.Object.Destroy(go, 3.5f);
    }

    /// <summary>
    /// Built the same way as the firework, but with a sphere shape and smoke settings; severe
    /// widens the lifetime, speed and size ranges, and the object is destroyed after 2.5 seconds,
    /// past the longest lifetime of 1.4.
    /// </summary>
    private static void EmitBadSmokeBurst(Vector3 pos, int count, bool severe)
    {
        GameObject go = new GameObject("GambleVFX_Bad");
        go.transform.position = pos;
        go.transform.rotation = Quaternion.Euler(-90f, 0f, 0f);
        ParticleSystem ps = go.AddComponent<ParticleSystem>();
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        var main = ps.main;
        main.loop = false;
        main.playOnAwake = false;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.duration = 1.6f;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, severe ? 1.4f : 1.0f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.8f, severe ? 3.2f : 1.8f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.08f, severe ? 0.22f : 0.14f);
        // A negative gravity modifier makes the smoke drift upward as it fades.
        main.gravityModifier = -0.15f;
        main.maxParticles = count + 8;

        // Dark ominous colors (蒸汽黑浓烟)
        Gradient grad = new Gradient();
        if (severe)
        {
            grad.SetKeys(
                new[] { new GradientColorKey(new Color(1f, 0.15f, 0.15f), 0f), new GradientColorKey(new Color(0.25f, 0.20f, 0.22f), 0.6f), new GradientColorKey(new Color(0.08f, 0.08f, 0.08f), 1f) },
                new[] { new GradientAlphaKey(0.95f, 0f), new GradientAlphaKey(0.95f, 1f) }
            );
        }
        else
        {
            grad.SetKeys(
                new[] { new GradientColorKey(new Color(0.95f, 0.45f, 0.20f), 0f), new GradientColorKey(new Color(0.32f, 0.30f, 0.30f), 1f) },
                new[] { new GradientAlphaKey(0.85f, 0f), new GradientAlphaKey(0.85f, 1f) }
            );
        }
        main.startColor = new ParticleSystem.MinMaxGradient(grad) { mode = ParticleSystemGradientMode.RandomColor };

        var emission = ps.emission;
        emission.enabled = false;

        var shape = ps.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = 0.18f;

        var col = ps.colorOverLifetime;
        col.enabled = true;
        Gradient alphaGrad = new Gradient();
        // Alpha fades linearly from 0.9 to zero across each particle's life.
        alphaGrad.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) }, new[] { new GradientAlphaKey(0.9f, 0f), new GradientAlphaKey(0f, 1f) });
        col.color = alphaGrad;

        var matRef = GetParticleMaterial();
        var renderer = go.GetComponent<ParticleSystemRenderer>();
        if (renderer != null && matRef != null)
        {
            renderer.sharedMaterial = matRef;
        }

        ps.Emit(count);
        UnityEngine.Object.Destroy(go, 2.5f);
    }
}
