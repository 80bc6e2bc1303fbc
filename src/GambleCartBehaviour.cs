/*
 * Rolls random value multipliers on the host for valuables resting in a gamble cart. Each frame it
 * walks the cart's item list and keeps valuables that are set up, not yet rolled, not surplus, and
 * inside an inner zone of the basket. For each of these it adds to a dwell timer keyed by instance
 * ID. Once a timer reaches the configured seconds, RollMultiplier picks a band and the scaled
 * values go to Plugin.ApplyAndBroadcastGambleRoll. Timers for items not seen in the zone this
 * frame are dropped, so the dwell must be continuous.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace GambleCartPack
{
    public class GambleCartBehaviour : MonoBehaviour
    {
        private static readonly FieldInfo ItemsInCartField = AccessTools.Field(typeof(PhysGrabCart), "itemsInCart");
        private PhysGrabCart _cart;
        /// <summary>
        /// Seconds each valuable has spent in the inner zone without a break, keyed by
        /// ValuableObject instance ID.
        /// </summary>
        private readonly Dictionary<int, float> _insideDwellTimers = new Dictionary<int, float>();
        /// <summary>
        /// IDs found in the zone this frame; at the end of Update, any timer whose ID is not in
        /// this set is discarded.
        /// </summary>
        private readonly HashSet<int> _seenThisFrame = new HashSet<int>();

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

            // Only the host or singleplayer rolls, so clients never roll on their own.
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }

            List<PhysGrabObject> items = ItemsInCartField.GetValue(_cart) as List<PhysGrabObject>;
            if (items == null)
            {
                return;
            }

            Transform inCartTf = Plugin.CartInCartField != null
                ? Plugin.CartInCartField.GetValue(_cart) as Transform
                : null;

            float dwellRequired = Mathf.Max(0f, Plugin.GambleDwellSeconds.Value);
            float zoneScale = Mathf.Clamp(Plugin.GambleInnerZoneScale.Value, 0.35f, 1f);
            _seenThisFrame.Clear();

            for (int i = 0; i < items.Count; i++)
            {
                PhysGrabObject obj = items[i];
                if (obj == null)
                {
                    continue;
                }

                ValuableObject val = obj.GetComponent<ValuableObject>();
                if (val == null || IsMoneyBag(val))
                {
                    continue;
                }

                // Skips valuables whose value flag, read by reflection, is not yet set, and skips
                // every valuable when that field was not found.
                if (Plugin.ValuableSetField == null || !(bool)Plugin.ValuableSetField.GetValue(val))
                {
                    continue;
                }

                int eid = val.GetInstanceID();
                if (Plugin.RolledValuables.Contains(eid))
                {
                    continue;
                }

                // With RequireReleasedInCart on, a held item is not added to the seen set, so it
                // gains no dwell time and also loses its existing timer.
                if (Plugin.RequireReleasedInCart.Value && (obj.grabbed || (obj.playerGrabbing != null && obj.playerGrabbing.Count > 0)))
                {
                    continue;
                }

                if (!IsDeepInsideBasket(inCartTf, obj, zoneScale))
                {
                    continue;
                }

                _seenThisFrame.Add(eid);

                float dwell;
                _insideDwellTimers.TryGetValue(eid, out dwell);
                dwell += Time.deltaTime;
                _insideDwellTimers[eid] = dwell;
                if (dwell < dwellRequired)
                {
                    continue;
                }

                _insideDwellTimers.Remove(eid);

                // Both values fall back to 100 when their reflected fields are missing.
                float baseDollars = Plugin.ValuableCurrField != null ? (float)Plugin.ValuableCurrField.GetValue(val) : 100f;
                float originalDollars = Plugin.ValuableOrigField != null ? (float)Plugin.ValuableOrigField.GetValue(val) : 100f;

                int tier;
                int luckDelta;
                float multiplier = RollMultiplier(out tier, out luckDelta);

                // Results are rounded and floored at 1: 300 × 0.001 = 0.3 rounds to 0 and becomes
                // 1, while 200 × 0.35 gives 70.
                float targetDollars = Mathf.Max(1f, Mathf.Round(baseDollars * multiplier));
                float targetOriginal = Mathf.Max(1f, Mathf.Round(originalDollars * multiplier));

                Plugin.ApplyAndBroadcastGambleRoll(val, multiplier, baseDollars, targetOriginal, targetDollars, tier, luckDelta, transform.position);
            }

            // Stale keys are collected first, because removing from a dictionary while enumerating
            // it throws.
            if (_insideDwellTimers.Count > 0)
            {
                List<int> stale = null;
                foreach (int eid in _insideDwellTimers.Keys)
                {
                    if (!_seenThisFrame.Contains(eid))
                    {
                        if (stale == null)
                        {
                            stale = new List<int>();
                        }
                        stale.Add(eid);
                    }
                }
                if (stale != null)
                {
                    for (int s = 0; s < stale.Count; s++)
                    {
                        _insideDwellTimers.Remove(stale[s]);
                    }
                }
            }
        }

        /// <summary>
        /// True when the item's center, in the in-cart transform's local space, lies within a
        /// square of half-width 0.54 × zoneScale on x and z, and between -0.52 and 0.88 on y;
        /// zoneScale 0.7 gives a half-width of 0.378. Without an in-cart transform, the zone check
        /// always passes.
        /// </summary>
        private static bool IsDeepInsideBasket(Transform inCartTf, PhysGrabObject obj, float zoneScale)
        {
            if (inCartTf == null || obj == null)
            {
                return true;
            }
            Vector3 local = inCartTf.InverseTransformPoint(obj.centerPoint);
            float r = 0.54f * zoneScale;
            return Mathf.Abs(local.x) <= r
                && Mathf.Abs(local.z) <= r
                && local.y >= -0.52f
                && local.y <= 0.88f;
        }

        /// <summary>
        /// Surplus valuables, found by a SurplusValuable component in a parent or by "Surplus" in
        /// the name, are excluded; a null valuable also counts as excluded.
        /// </summary>
        private static bool IsMoneyBag(ValuableObject v)
        {
            if (v == null)
            {
                return true;
            }

            if (v.GetComponentInParent<SurplusValuable>() != null)
            {
                return true;
            }

            string n = v.name;
            if (n.IndexOf("Surplus", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// One uniform draw falls into eight bands: 2% gives 0.001x (tier 0); 18% gives 0.35x and
        /// 30% gives 0.7x (tier 1); 25% gives 1.2x and 19% gives 1.75x (tier 2); 5% gives 2.6x
        /// (tier 3); 0.9% gives 10x (tier 4); 0.1% gives 100x (tier 5). luckDelta rises with the
        /// band, from -100 to +150.
        /// </summary>
        private static float RollMultiplier(out int tier, out int luckDelta)
        {
            float r = Random.value;
            if (r < 0.02f)
            {
                tier = 0;
                luckDelta = -100;
                return 0.001f;
            }

            if (r < 0.20f)
            {
                tier = 1;
                luckDelta = -15;
                return 0.35f;
            }

            if (r < 0.50f)
            {
                tier = 1;
                luckDelta = -5;
                return 0.7f;
            }

            if (r < 0.75f)
            {
                tier = 2;
                luckDelta = 8;
                return 1.2f;
            }

            if (r < 0.94f)
            {
                tier = 2;
                luckDelta = 15;
                return 1.75f;
            }

            if (r < 0.99f)
            {
                tier = 3;
                luckDelta = 35;
                return 2.6f;
            }

            if (r < 0.999f)
            {
                tier = 4;
                luckDelta = 100;
                return 10f;
            }

            tier = 5;
            luckDelta = 150;
            return 100f;
        }
    }
}
