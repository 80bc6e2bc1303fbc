/*
 * Plays the visual feedback for one roll outcome at an item. Good tiers (2 and above) get a coin
 * burst and a tinted particle firework whose counts, speeds and extras rise with tier. Tiers below
 * 2 get a smoke puff, with tier 0 treated as severe. Effects come from the game's existing
 * prefabs, either by cloning the coin particle system or by building new ParticleSystem objects in
 * code. Each one emits a single burst and is scheduled for destruction. Runtime-built systems
 * share one particle material taken from those prefabs and cached, and tier 5 adds a delayed
 * second burst through a coroutine on the plugin instance.
 */
using System.Collections;
using UnityEngine;

namespace GambleCartPack
{
    internal static class GambleRollVfx
    {
        internal static void PlayOutcomeEffect(ValuableObject v, Vector3 itemPos, Vector3 cartPos, int tier)
        {
            // The whole body sits in one try block. An exception from any effect is logged as a
            // warning instead of reaching the caller, and the effects after the failing step are
            // skipped.
            try
            {
                Vector3 burstPos = itemPos + Vector3.up * 0.18f;
                PhysGrabObject pgo = v != null ? v.GetComponent<PhysGrabObject>() : null;
                if (ValuableDiscover.instance != null && pgo != null)
                {
                    // Also triggers the game's discover graphic on the item, using the Discover
                    // state for good tiers and the Bad state otherwise.
                    ValuableDiscover.instance.New(pgo, tier >= 2 ? ValuableDiscoverGraphic.State.Discover : ValuableDiscoverGraphic.State.Bad, null);
                }

                if (tier >= 2)
                {
                    // Tier 5 falls through every comparison to the last value in each chain, so it
                    // gets the largest burst. That is 130 coins, 240 firework particles and speed
                    // 6.4, against 10, 26 and 2.6 for tier 2.
                    int coinCount = tier == 4 ? 65 : (tier == 3 ? 28 : (tier == 2 ? 10 : 130));
                    int fireworkCount = tier == 4 ? 120 : (tier == 3 ? 60 : (tier == 2 ? 26 : 240));
                    float speed = tier == 4 ? 5.0f : (tier == 3 ? 3.8f : (tier == 2 ? 2.6f : 6.4f));

                    EmitVanillaCoins(burstPos, coinCount, speed);
                    EmitCelebrationFirework(burstPos, fireworkCount, speed, tier);

                    // Teleport effect instances are removed after 3 s.
                    if (tier >= 3 && AssetManager.instance != null && AssetManager.instance.prefabTeleportEffect != null)
                    {
                        UnityEngine.Object.Destroy(
                            UnityEngine.Object.Instantiate(AssetManager.instance.prefabTeleportEffect, burstPos, Quaternion.identity),
                            3f);
                    }

                    // Only tiers 4 and 5 shake the camera on a good roll, tier 5 with larger
                    // values; tiers 2 and 3 have no shake.
                    if (tier == 4 && GameDirector.instance != null && GameDirector.instance.CameraImpact != null)
                    {
                        GameDirector.instance.CameraImpact.ShakeDistance(2.5f, 2f, 12f, burstPos, 0.22f);
                    }
                    else if (tier == 5 && GameDirector.instance != null && GameDirector.instance.CameraImpact != null)
                    {
                        GameDirector.instance.CameraImpact.ShakeDistance(5.5f, 4f, 25f, burstPos, 0.35f);
                    }

                    if (tier == 5 && Plugin.Instance != null)
                    {
                        // The coroutine runs on the plugin's MonoBehaviour because this static
                        // class has none to host it.
                        Plugin.Instance.StartCoroutine(DelayedSecondJackpotBurst(burstPos));
                    }
                }
                else
                {
                    // Tier 0 gets 45 severe smoke particles plus the impact effect and a camera
                    // shake. Any other tier below 2 gets 18 mild particles only.
                    int smokeCount = tier == 0 ? 45 : 18;
                    EmitBadSmokeBurst(burstPos, smokeCount, tier == 0);

                    if (tier == 0 && AssetManager.instance != null)
                    {
                        if (AssetManager.instance.physImpactEffect != null)
                        {
                            UnityEngine.Object.Destroy(
                                UnityEngine.Object.Instantiate(AssetManager.instance.physImpactEffect, burstPos, Quaternion.identity),
                                3f);
                        }
                        if (GameDirector.instance != null && GameDirector.instance.CameraImpact != null)
                        {
                            GameDirector.instance.CameraImpact.ShakeDistance(3.2f, 2f, 12f, burstPos, 0.28f);
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("GambleRollVfx error: " + e.Message);
            }
        }

        private static IEnumerator DelayedSecondJackpotBurst(Vector3 pos)
        {
            // 0.45 s after the first jackpot burst, a second one fires slightly higher with 90
            // coins and 180 firework particles at tier 5 settings.
            yield return new WaitForSeconds(0.45f);
            EmitVanillaCoins(pos + Vector3.up * 0.2f, 90, 6f);
            EmitCelebrationFirework(pos + Vector3.up * 0.25f, 180, 6.2f, 5);
        }

        /// <summary>
        /// Clones the coin particle system from the small surplus valuable prefab and emits a
        /// single burst. It does nothing if that prefab or its particles are missing. The Destroy
        /// stop action and the 4 s timed Destroy both remove the clone, whichever comes first.
        /// </summary>
        private static void EmitVanillaCoins(Vector3 pos, int count, float speed)
        {
            if (AssetManager.instance == null || AssetManager.instance.surplusValuableSmall == null) return;
            SurplusValuable sv = AssetManager.instance.surplusValuableSmall.GetComponent<SurplusValuable>();
            if (sv == null || sv.coinParticles == null) return;
            ParticleSystem ps = UnityEngine.Object.Instantiate(sv.coinParticles, pos, Quaternion.identity);
            ps.gameObject.name = "GambleVFX_Coins";
            var main = ps.main;
            main.stopAction = ParticleSystemStopAction.Destroy;
            // Speed is scaled by 0.85 with a floor of 1.5: tier 2's 2.6 becomes 2.21, and tier 4's
            // 5.0 becomes 4.25.
            main.startSpeedMultiplier = Mathf.Max(1.5f, speed * 0.85f);
            ps.Emit(count);
            UnityEngine.Object.Destroy(ps.gameObject, 4f);
        }

        /// <summary>
        /// Set once a material is found, then reused by every runtime-built particle system. A
        /// failed lookup leaves it null, so later calls search again.
        /// </summary>
        private static Material _cachedParticleMat;

        private static Material GetParticleMaterial()
        {
            if (_cachedParticleMat != null) return _cachedParticleMat;
            if (AssetManager.instance != null && AssetManager.instance.surplusValuableSmall != null)
            {
                SurplusValuable sv = AssetManager.instance.surplusValuableSmall.GetComponent<SurplusValuable>();
                if (sv != null && sv.coinParticles != null)
                {
                    ParticleSystemRenderer psr = sv.coinParticles.GetComponent<ParticleSystemRenderer>();
                    if (psr != null && psr.sharedMaterial != null)
                    {
                        // The preferred source is a copy of the coin material with its main
                        // texture cleared, which leaves the prefab's own material unchanged.
                        _cachedParticleMat = new Material(psr.sharedMaterial);
                        _cachedParticleMat.mainTexture = null;
                        return _cachedParticleMat;
                    }
                }
            }
            if (AssetManager.instance != null && AssetManager.instance.physImpactEffect != null)
            {
                ParticleSystemRenderer psr = AssetManager.instance.physImpactEffect.GetComponentInChildren<ParticleSystemRenderer>();
                if (psr != null && psr.sharedMaterial != null)
                {
                    // The fallback uses the impact effect's shared material directly rather than a
                    // copy.
                    _cachedParticleMat = psr.sharedMaterial;
                    return _cachedParticleMat;
                }
            }
            return null;
        }

        private static void EmitCelebrationFirework(Vector3 pos, int count, float speed, int tier)
        {
            GameObject go = new GameObject("GambleVFX_Firework_" + tier);
            go.transform.position = pos;
            // Cone shapes emit along local +Z; rotating -90 degrees about X points that axis
            // straight up.
            go.transform.rotation = Quaternion.Euler(-90, 0, 0);
            
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // A ParticleSystem added this way starts playing, and Unity does not allow setting the
            // duration on a playing system. It is therefore stopped and cleared before main is
            // configured.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = false;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.duration = 2.0f;
            // The upper lifetime grows 0.25 s per tier above 2: 1.55 s at tier 2, 2.05 s at tier 4
            // and 2.30 s at tier 5. Size maxima grow the same way, from 0.11 to 0.185.
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.75f, 1.55f + (tier - 2) * 0.25f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.55f, speed * 1.25f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.11f + (tier - 2) * 0.025f);
            main.gravityModifier = 0.65f;
            // Capacity is the burst size plus a margin of 10, so the single burst fits entirely.
            main.maxParticles = count + 10;

            Gradient g = new Gradient();
            if (tier == 2)
            {
                g.SetKeys(new GradientColorKey[]{
                    new GradientColorKey(new Color(0.45f, 1f, 0.55f), 0f),
                    new GradientColorKey(new Color(1f, 0.9f, 0.35f), 0.5f),
                    new GradientColorKey(Color.white, 1f)
                }, new GradientAlphaKey[]{
                    new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f)
                });
            }
            else if (tier == 3)
            {
                g.SetKeys(new GradientColorKey[]{
                    new GradientColorKey(new Color(0.25f, 0.85f, 1f), 0f),
                    new GradientColorKey(new Color(0.75f, 0.45f, 1f), 0.5f),
                    new GradientColorKey(new Color(1f, 0.88f, 0.3f), 1f)
                }, new GradientAlphaKey[]{
                    new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f)
                });
            }
            else
            {
                // Tiers 4 and 5 share this four-colour gradient.
                g.SetKeys(new GradientColorKey[]{
                    new GradientColorKey(new Color(1f, 0.84f, 0.2f), 0f),
                    new GradientColorKey(new Color(1f, 0.35f, 0.85f), 0.33f),
                    new GradientColorKey(new Color(0.25f, 0.92f, 1f), 0.66f),
                    new GradientColorKey(new Color(0.55f, 1f, 0.5f), 1f)
                }, new GradientAlphaKey[]{
                    new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f)
                });
            }
            // RandomColor mode gives each particle one colour picked at random from the gradient,
            // rather than animating it through the gradient.
            main.startColor = new ParticleSystem.MinMaxGradient(g) { mode = ParticleSystemGradientMode.RandomColor };

            var em = ps.emission;
            // Continuous emission is off; the only particles come from the single Emit call below.
            em.enabled = false;
            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = tier >= 4 ? 46f : 32f;
            shape.radius = 0.08f;

            var col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient alphaGrad = new Gradient();
            // Alpha stays full for the first 60% of each particle's life, then fades to zero.
            alphaGrad.SetKeys(new GradientColorKey[]{ new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                              new GradientAlphaKey[]{ new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.6f), new GradientAlphaKey(0f, 1f) });
            col.color = alphaGrad;

            Material particleMat = GetParticleMaterial();
            ParticleSystemRenderer psr = ps.GetComponent<ParticleSystemRenderer>();
            // Without a found material, the renderer keeps its default.
            if (psr != null && particleMat != null)
            {
                psr.sharedMaterial = particleMat;
            }

            ps.Emit(count);
            // Destroyed at 3.5 s, after the longest possible particle lifetime of 2.30 s.
            UnityEngine.Object.Destroy(go, 3.5f);
        }

        private static void EmitBadSmokeBurst(Vector3 pos, int count, bool severe)
        {
            GameObject go = new GameObject("GambleVFX_Bad");
            go.transform.position = pos;
            go.transform.rotation = Quaternion.Euler(-90, 0, 0);
            
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = false;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.duration = 1.6f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, severe ? 1.4f : 1f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.8f, severe ? 3.2f : 1.8f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.08f, severe ? 0.22f : 0.14f);
            // Negative gravity makes the smoke drift upward as it fades.
            main.gravityModifier = -0.15f;
            main.maxParticles = count + 8;

            Gradient g = new Gradient();
            // Severe smoke starts red and darkens to near black, while mild smoke goes from orange
            // to grey. Severe particles are also larger, faster and longer-lived.
            if (severe)
            {
                g.SetKeys(new GradientColorKey[]{new GradientColorKey(new Color(1f, 0.15f, 0.15f), 0f), new GradientColorKey(new Color(0.25f, 0.2f, 0.22f), 0.6f), new GradientColorKey(new Color(0.08f, 0.08f, 0.08f), 1f)},
                                  new GradientAlphaKey[]{new GradientAlphaKey(0.95f, 0f), new GradientAlphaKey(0.95f, 1f)});
            }
            else
            {
                g.SetKeys(new GradientColorKey[]{new GradientColorKey(new Color(0.95f, 0.45f, 0.2f), 0f), new GradientColorKey(new Color(0.32f, 0.3f, 0.3f), 1f)},
                                  new GradientAlphaKey[]{new GradientAlphaKey(0.85f, 0f), new GradientAlphaKey(0.85f, 1f)});
            }
            main.startColor = new ParticleSystem.MinMaxGradient(g) { mode = ParticleSystemGradientMode.RandomColor };

            var em = ps.emission;
            em.enabled = false;
            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.18f;

            var col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient alphaGrad = new Gradient();
            alphaGrad.SetKeys(new GradientColorKey[]{ new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                              new GradientAlphaKey[]{ new GradientAlphaKey(0.9f, 0f), new GradientAlphaKey(0f, 1f) });
            col.color = alphaGrad;

            Material particleMat = GetParticleMaterial();
            ParticleSystemRenderer psr = ps.GetComponent<ParticleSystemRenderer>();
            if (psr != null && particleMat != null)
            {
                psr.sharedMaterial = particleMat;
            }

            ps.Emit(count);
            // 2.5 s outlives the longest smoke lifetime of 1.4 s.
            UnityEngine.Object.Destroy(go, 2.5f);
        }
    }
}
