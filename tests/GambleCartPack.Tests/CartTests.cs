/*
 * Checks two cart effects on objects resting inside a cart. Valuables shrink by an amount tied to
 * their mass and never grow back after leaving, while gamble carts can also shrink other physics
 * objects when a config flag is set. Bump impacts of loose items inside a cart are not handled
 * unless the item is held, silencing is switched off, or the item is out of the cart.
 */
using GambleCartPack;
using UnityEngine;
using Xunit;

namespace GambleCartPack.Tests
{
    public class CartTests
    {
        /// <summary>
        /// Spawns the stock medium cart from its prefab.
        /// </summary>
        private static PhysGrabCart VanillaCart() =>
            Object.Instantiate(Resources.Load<GameObject>("Items/Item Cart Medium")).GetComponent<PhysGrabCart>();

        [Fact]
        public void CartsShrinkValuablesByMassAndNeverGrowThemBack()
        {
            TestHost.Start(() => TestHost.Level());
            VanillaCart();
            ValuableObject heavy = TestHost.Valuable(100f, new Vector3(0f, 0.5f, 0f));
            // With a mass of 3 the valuable settles at scale 0.55 after 6 s. The plain physics
            // object next to it stays at 1 while ScaleNonValuables is off.
            heavy.GetComponent<PhysGrabObject>().massOriginal = 3f;
            GameObject tool = new GameObject("Tool");
            tool.transform.position = new Vector3(0.2f, 0.5f, 0f);
            tool.AddComponent<PhysGrabObject>();

            EngineLoop.Run(60, 0.1f);
            Assert.Equal(0.55f, heavy.transform.localScale.x, 3);
            Assert.Equal(1f, tool.transform.localScale.x);

            // Once moved out of the cart, the valuable keeps 0.55 instead of growing back.
            heavy.transform.position = new Vector3(10f, 0f, 0f);
            EngineLoop.Run(10, 0.1f);
            Assert.Equal(0.55f, heavy.transform.localScale.x, 3);

            // A small gamble cart under the moved valuable applies a further 0.65 factor: 0.55 ×
            // 0.65 = 0.3575. With the flag now on, the tool shrinks to 0.75.
            TestHost.SpawnCart(GambleCartRegistry.SmallGambleCartName, new Vector3(10f, -0.5f, 0f));
            Plugin.ScaleNonValuables.Value = true;
            EngineLoop.Run(60, 0.1f);
            Assert.Equal(0.55f * 0.65f, heavy.transform.localScale.x, 3);
            Assert.Equal(0.75f, tool.transform.localScale.x, 3);
        }

        [Fact]
        public void BumpsOfLooseItemsInCartsAreSilenced()
        {
            TestHost.Start(() => TestHost.Level());
            VanillaCart();
            ValuableObject vase = TestHost.Valuable(100f, new Vector3(0f, 0.5f, 0f));
            PhysGrabObjectImpactDetector detector = vase.GetComponent<PhysGrabObjectImpactDetector>();
            // One frame lets the cart register the vase as inside it; only then are both impacts
            // dropped.
            EngineLoop.Run(1);
            detector.ImpactLight(1f, Vector3.zero);
            detector.ImpactMedium(1f, Vector3.zero);
            Assert.Equal(0, detector.impactsHandled);

            // A grabbing player makes the same light impact count.
            vase.GetComponent<PhysGrabObject>().playerGrabbing.Add(new GameObject("Grabber").AddComponent<PhysGrabber>());
            detector.ImpactLight(1f, Vector3.zero);
            Assert.Equal(1, detector.impactsHandled);

            vase.GetComponent<PhysGrabObject>().playerGrabbing.Clear();
            Plugin.SilenceInCartBumpImpacts.Value = false;
            detector.ImpactMedium(1f, Vector3.zero);
            Assert.Equal(2, detector.impactsHandled);

            Plugin.SilenceInCartBumpImpacts.Value = true;
            // Moved out of the cart, the vase counts impacts again even with silencing back on.
            vase.transform.position = new Vector3(10f, 0f, 0f);
            EngineLoop.Run(1);
            detector.ImpactLight(1f, Vector3.zero);
            Assert.Equal(3, detector.impactsHandled);
        }
    }
}
