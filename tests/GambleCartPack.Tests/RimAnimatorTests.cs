/*
 * Spawns a big gamble cart in a test level and checks that its body and value-screen background
 * show generated textures that are swapped out over later frames. After one frame the body is a
 * 512×512 texture whose interior stays plain grey while the bottom rows carry a tinted rim, and
 * after six more frames both materials point at different texture objects.
 */
using GambleCartPack;
using UnityEngine;
using Xunit;

namespace GambleCartPack.Tests
{
    public class RimAnimatorTests
    {
        [Fact]
        public void GambleCartRimAndScreenCycleBakedPastelFrames()
        {
            TestHost.Start(() => TestHost.Level());
            PhysGrabCart cart = TestHost.SpawnCart(GambleCartRegistry.BigGambleCartName, Vector3.zero);
            EngineLoop.Run(1);
            Material body = cart.cartMesh.material;
            Texture2D frame = (Texture2D)body.mainTexture;
            Assert.Equal((512, 512), (frame.width, frame.height));
            Color32[] px = frame.pixels;
            // Pixels are row-major, so 500 * 512 + 10 is row 500, column 10, near the edge, while
            // row 100 lies in the plain interior.
            Color32 rim = px[500 * 512 + 10], plain = px[100 * 512 + 10];
            Assert.Equal(new Color32(120, 120, 120, 255), plain);
            Assert.NotEqual(new Color32(220, 70, 30, 255), rim);
            Assert.True(rim.b > 30 && rim.r > rim.g, rim.ToString());
            Assert.Equal(new Color(0.62f, 0.62f, 0.62f, 1f), body.GetColor("_EmissionColor"));

            Material screen = cart.valueScreen.transform.Find("Screen Background").GetComponent<MeshRenderer>().material;
            Texture screenFrame = screen.mainTexture;
            Assert.Equal((256, 128), (screenFrame.width, screenFrame.height));

            EngineLoop.Run(6);
            Assert.NotSame(frame, body.mainTexture);
            Assert.NotSame(screenFrame, screen.mainTexture);
        }
    }
}
