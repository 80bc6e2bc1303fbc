/*
 * Every frame, this reads a cart's item list by reflection and gives each eligible item a shrink
 * target based on its original mass, which PermanentShrinkTracker then eases toward. It has no
 * host check, so it runs on every client. Players, enemies and other carts are skipped, and
 * non-valuables are included only when ScaleNonValuables is on.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace GambleCartPack
{
    public class UniversalShrinkCartBehaviour : MonoBehaviour
    {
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

            List<PhysGrabObject> items = ItemsInCartField.GetValue(_cart) as List<PhysGrabObject>;
            if (items == null)
            {
                return;
            }

            for (int i = 0; i < items.Count; i++)
            {
                PhysGrabObject obj = items[i];
                if (obj == null)
                {
                    continue;
                }

                bool isPlayer = Plugin.PhysIsPlayerField != null && (bool)Plugin.PhysIsPlayerField.GetValue(obj);
                bool isEnemy = Plugin.PhysIsEnemyField != null && (bool)Plugin.PhysIsEnemyField.GetValue(obj);
                if (isPlayer || isEnemy || obj.GetComponent<PhysGrabCart>() != null)
                {
                    continue;
                }

                if (obj.GetComponent<ValuableObject>() != null || Plugin.ScaleNonValuables.Value)
                {
                    PermanentShrinkTracker tracker = obj.GetComponent<PermanentShrinkTracker>();
                    if (tracker == null)
                    {
                        tracker = obj.gameObject.AddComponent<PermanentShrinkTracker>();
                    }

                    float targetRatio = Plugin.GetMassScaleTarget(obj.massOriginal);
                    if (_cart.gameObject.name.IndexOf("Small", StringComparison.OrdinalIgnoreCase) >= 0
                        && _cart.gameObject.name.IndexOf("Multiplier", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // Carts named both "Small" and "Multiplier" shrink items further: a target
                        // of 0.8 becomes 0.52, while 0.2 becomes 0.13 and is raised to the 0.18
                        // floor.
                        targetRatio = Mathf.Clamp(targetRatio * 0.65f, 0.18f, 0.65f);
                    }
                    // Called every frame; the tracker ignores any ratio that is not below its
                    // current target.
                    tracker.ApplyTargetRatio(targetRatio);
                }
            }
        }
    }
}
