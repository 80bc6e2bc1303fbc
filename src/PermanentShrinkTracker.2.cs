/*
 * Components that shrink items sitting in carts and run the gamble roll on multiplier carts.
 * UniversalShrinkCartBehaviour, added to every cart, reads the cart's private item list each frame
 * and gives each eligible item a PermanentShrinkTracker with a target ratio derived from its
 * original mass; the tracker only ever lowers that target and eases the item's scale toward it.
 * GambleCartBehaviour, added to multiplier carts, acts on the host only: an appraised, unrolled
 * valuable that is released and stays deep inside the basket for the configured dwell time gets a
 * random multiplier from RollMultiplier. The new values, tier and luck change are then passed to
 * Plugin.ApplyAndBroadcastGambleRoll. Both cart components read reflection fields that may be
 * null, in which case they skip work or fall back to defaults.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace GambleCartPack
{
    /// <summary>Persistent per-item shrink state.</summary>
    public class PermanentShrinkTracker : MonoBehaviour
    {
        /// <summary>
        /// Captured on the first ApplyTargetRatio call; every later scale is this value times the
        /// current ratio.
        /// </summary>
        private Vector3 _baseScale;
        private bool _initialized = false;

        /// <summary>
        /// Targets only decrease: 0.8 followed by 0.9 leaves 0.8, while a later 0.6 lowers it.
        /// </summary>
        internal void ApplyTargetRatio(float ratio)
        {
            if (!_initialized)
            {
                _baseScale = transform.localScale;
                _currentRatio = 1f;
                _targetRatio = 1f;
                _initialized = true;
            }

            // Only shrink permanently, never grow
            if (ratio < _targetRatio)
            {
                _targetRatio = ratio;
            }
        }

        /// <summary>
        /// The current ratio is eased toward the target ratio each frame.
        /// </summary>
        private float _currentRatio = 1f;
        private float _targetRatio = 1f;

        private void Update()
        {
            if (!_initialized)
            {
                return;
            }

            // The 0.001 tolerance stops scale writes once the target is reached.
            if (Mathf.Abs(_currentRatio - _targetRatio) > 0.001f)
            {
                // The speed is in ratio units per second with a floor of 0.05; at 0.5, going from
                // 1.0 to 0.6 takes 0.8 s.
                float speed = Mathf.Max(0.05f, Plugin.ShrinkSpeed.Value);
                _currentRatio = Mathf.MoveTowards(_currentRatio, _targetRatio, speed * Time.deltaTime);
                // While easing, the scale is rewritten every frame from the captured base,
                // overriding any other change to localScale.
                transform.localScale = _baseScale * _currentRatio;
            }
        }
    }

    /// <summary>Universal shrink implementation that works for ALL carts without requiring the Patpack mod.</summary>
    public class UniversalShrinkCartBehaviour : MonoBehaviour
    {
        /// <summary>
        /// The private itemsInCart field is read by reflection; if it is missing, Update does
        /// nothing.
        /// </summary>
        private static readonly FieldInfo ItemsInCartField = AccessTools.Field(typeof(PhysGrabCart), "itemsInCart");

        private PhysGrabCart _cart;

        private void Awake()
        {
            _cart = GetComponent<PhysGrabCart>();
        }

        private void Update()
        {
            if (!Plugin.EnableCartShrinking.Value || _cart == null || ItemsInCartField == null)
            {
                return;
            }

            List<PhysGrabObject> list = ItemsInCartField.GetValue(_cart) as List<PhysGrabObject>;
            if (list == null)
            {
                return;
            }

            for (int i = 0; i < list.Count; i++)
            {
                PhysGrabObject item = list[i];
                if (item == null)
                {
                    continue;
                }

                // Players, enemies and carts riding in the cart are never shrunk.
                bool isPlayer = Plugin.PhysIsPlayerField != null && (bool)Plugin.PhysIsPlayerField.GetValue(item);
                bool isEnemy = Plugin.PhysIsEnemyField != null && (bool)Plugin.PhysIsEnemyField.GetValue(item);
                bool isCart = item.GetComponent<PhysGrabCart>() != null;
                if (isPlayer || isEnemy || isCart)
                {
                    continue;
                }

                bool isValuable = item.GetComponent<ValuableObject>() != null;
                // Non-valuables are scaled only when ScaleNonValuables is on.
                if (!isValuable && !Plugin.ScaleNonValuables.Value)
                {
                    continue;
                }

                PermanentShrinkTracker tracker = item.GetComponent<PermanentShrinkTracker>();
                if (tracker == null)
                {
                    tracker = item.gameObject.AddComponent<PermanentShrinkTracker>();
                }

                // Calculate permanent shrink target immediately based on weight
                float target = Plugin.GetMassScaleTarget(item.massOriginal);
                // This runs every frame, but repeating the same target changes nothing, since
                // ApplyTargetRatio only lowers it.
                tracker.ApplyTargetRatio(target);
            }
        }
    }

    public class GambleCartBehaviour : MonoBehaviour
    {
        private static readonly FieldInfo ItemsInCartField = AccessTools.Field(typeof(PhysGrabCart), "itemsInCart");
        /// <summary>
        /// Dwell time per ValuableObject instance ID; _seenThisFrame holds the IDs counted in the
        /// deep zone during the current frame.
        /// </summary>
        private readonly Dictionary<int, float> _insideDwellTimers = new Dictionary<int, float>();
        private readonly HashSet<int> _seenThisFrame = new HashSet<int>();

        private PhysGrabCart _cart;

        private void Awake()
        {
            _cart = GetComponent<PhysGrabCart>();
        }

        private void Update()
        {
            if (_cart == null || ItemsInCartField == null)
            {
                return;
            }

            // Host-authoritative rolling only; networked valueOriginal sync clears local dirty
            // state, so non-host clients would re-roll every second without this gate.
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }

            List<PhysGrabObject> list = ItemsInCartField.GetValue(_cart) as List<PhysGrabObject>;
            if (list == null)
            {
                return;
            }

            // If the InCart transform is unavailable, IsDeepInsideBasket accepts every item.
            Transform inCartTf = Plugin.CartInCartField != null
                ? Plugin.CartInCartField.GetValue(_cart) as Transform
                : null;
            // A negative dwell becomes 0, so an item rolls on its first frame in the zone; the
            // zone scale is held to 0.35..1.
            float dwell = Mathf.Max(0f, Plugin.GambleDwellSeconds.Value);
            float zoneScale = Mathf.Clamp(Plugin.GambleInnerZoneScale.Value, 0.35f, 1f);

            // IDs not re-added during this frame have their timers dropped after the loop.
            _seenThisFrame.Clear();

            for (int i = 0; i < list.Count; i++)
            {
                PhysGrabObject obj = list[i];
                if (obj == null)
                {
                    continue;
                }

                ValuableObject val = obj.GetComponent<ValuableObject>();
                if (val == null || IsMoneyBag(val))
                {
                    continue;
                }

                // Items whose value has not been set are skipped until it has been.
                bool valueSet = Plugin.ValuableSetField != null && (bool)Plugin.ValuableSetField.GetValue(val);
                if (!valueSet)
                {
                    continue; // not "appraised" — wait until value exists
                }

                int id = val.GetInstanceID();
                if (Plugin.RolledValuables.Contains(id))
                {
                    continue;
                }

                // Held items skip before being marked as seen, so grabbing an item also clears its
                // timer at the end of the frame.
                if (Plugin.RequireReleasedInCart.Value
                    && (obj.grabbed || (obj.playerGrabbing != null && obj.playerGrabbing.Count > 0)))
                {
                    continue; // must let go before it counts in the slot
                }

                if (!IsDeepInsideBasket(inCartTf, obj, zoneScale))
                {
                    // Dwell resets whenever the item leaves the deep zone.
                    continue;
                }

                _seenThisFrame.Add(id);
                float elapsed = 0f;
                _insideDwellTimers.TryGetValue(id, out elapsed);
                // Time accumulates per frame; a 1.5 s dwell at 60 fps takes about 90 frames.
                elapsed += Time.deltaTime;
                _insideDwellTimers[id] = elapsed;

                if (elapsed < dwell)
                {
                    continue;
                }

                // The timer is removed once the item rolls, so it does not carry over.
                _insideDwellTimers.Remove(id);

                // Both values fall back to 100 when the reflection fields are missing.
                float currentValue = Plugin.ValuableCurrField != null
                    ? (float)Plugin.ValuableCurrField.GetValue(val)
                    : 100f;
                float originalValue = Plugin.ValuableOrigField != null
                    ? (float)Plugin.ValuableOrigField.GetValue(val)
                    : 100f;

                int tier;
                int luckDelta;
                float mult = RollMultiplier(out tier, out luckDelta);

                // Example: a value of 250 with the 0.001 bust gives 0.25, which rounds to 0 and is
                // floored to 1; the x100 jackpot gives 25000.
                float newCurrent = Mathf.Max(1f, Mathf.Round(currentValue * mult));
                float newOriginal = Mathf.Max(1f, Mathf.Round(originalValue * mult));

                // Host rolls, then broadcasts to everyone (including host) once.
                Plugin.ApplyAndBroadcastGambleRoll(val, mult, currentValue, newOriginal, newCurrent, tier, luckDelta, transform.position);
            }

            // Drop dwell timers for items that left the cart since last frame.
            if (_insideDwellTimers.Count > 0)
            {
                // Stale keys are collected first because removing from the dictionary while
                // enumerating its Keys throws.
                List<int> stale = null;
                foreach (int key in _insideDwellTimers.Keys)
                {
                    if (!_seenThisFrame.Contains(key))
                    {
                        if (stale == null)
                        {
                            stale = new List<int>();
                        }
                        stale.Add(key);
                    }
                }
                if (stale != null)
                {
                    for (int i = 0; i < stale.Count; i++)
                    {
                        _insideDwellTimers.Remove(stale[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Tests the item's center in the local space of the in-cart sensor transform.
        /// </summary>
        private static bool IsDeepInsideBasket(Transform inCartTf, PhysGrabObject obj, float zoneScale)
        {
            if (inCartTf == null || obj == null)
            {
                return true; // fall back to classic behavior if the trigger is missing
            }

            // Must be within the sensor's vertical band AND inside the inner XZ zone.
            Vector3 local = inCartTf.InverseTransformPoint(obj.centerPoint);
            // The clamped zone scale gives a half-width of 0.175 to 0.5; at a scale of 0.6 the
            // center must lie within ±0.3 in local x and z.
            float halfXz = 0.5f * zoneScale;
            return Mathf.Abs(local.x) <= halfXz
                && Mathf.Abs(local.z) <= halfXz
                && local.y >= -0.52f
                && local.y <= 0.55f;
        }

        private static bool IsMoneyBag(ValuableObject v)
        {
            if (v == null)
            {
                // Null is treated as a money bag so the caller skips it.
                return true;
            }

            if (v.GetComponentInParent<SurplusValuable>() != null)
            {
                return true;
            }

            // Objects named with "Surplus" are also excluded, even without a SurplusValuable
            // component.
            if (v.gameObject.name.IndexOf("Surplus", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>Skewed casino distribution:
        /// - Bust x0.001:  2%    | luck -100
        /// - Cursed x0.35: 18%   | luck -15
        /// - Risky x0.7:   30%   | luck -5
        /// - Paying x1.2:  25%   | luck +8
        /// - Good x1.75:   19%   | luck +15
        /// - Epic x2.6:    5%    | luck +35
        /// - Very rare x10: 0.9% | luck +100
        /// - JACKPOT x100: 0.1%  | luck +150</summary>
        private static float RollMultiplier(out int tier, out int luckDelta)
        {
            // Cumulative thresholds: a roll of 0.60 falls in the 0.50–0.75 band, giving x1.2, tier
            // 2 and +8. Tiers 1 and 2 each cover two bands, and a value of exactly 1 lands in the
            // jackpot branch.
            float roll = UnityEngine.Random.value;

            if (roll < 0.02f)
            {
                tier = 0; luckDelta = -100; return 0.001f;
            }
            if (roll < 0.20f)
            {
                tier = 1; luckDelta = -15; return 0.35f;
            }
            if (roll < 0.50f)
            {
                tier = 1; luckDelta = -5; return 0.7f;
            }
            if (roll < 0.75f)
            {
                tier = 2; luckDelta = 8; return 1.2f;
            }
            if (roll < 0.94f)
            {
                tier = 2; luckDelta = 15; return 1.75f;
            }
            if (roll < 0.99f)
            {
                tier = 3; luckDelta = 35; return 2.6f;
            }
            if (roll < 0.999f)
            {
                tier = 4; luckDelta = 100; return 10f;
            }
            tier = 5; luckDelta = 150; return 100f;
        }
    }
}
