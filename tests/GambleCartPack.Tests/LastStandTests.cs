/*
 * Checks last stand. When every other listed player is dead, the local player gets movement, jump,
 * grab, throw and damage buffs, a "SOLO WIN" banner and capped regeneration. All of these are
 * undone when the run manager's GameDirectorStart runs. Nothing happens when the player is alone
 * in the list or the feature is disabled.
 */
using GambleCartPack;
using UnityEngine;
using Xunit;

namespace GambleCartPack.Tests
{
    public class LastStandTests
    {
        /// <summary>
        /// The director, run manager and players are created in the Start callback, and the locals
        /// it assigns carry them back out.
        /// </summary>
        private static (PlayerAvatar local, PlayerAvatar other, RunManager run) Scene()
        {
            RunManager run = null;
            PlayerAvatar local = null, other = null;
            TestHost.Start(() =>
            {
                new GameObject("Director").AddComponent<GameDirector>();
                run = new GameObject("Run").AddComponent<RunManager>();
                local = TestHost.Player("Local", true);
                other = TestHost.Player("Other", false);
            });
            return (local, other, run);
        }

        [Fact]
        public void LastPlayerAliveGetsBuffsUntilTheNextLevel()
        {
            var (local, other, run) = Scene();
            PlayerController controller = PlayerController.instance;
            // With both players alive, speed stays at 1.
            EngineLoop.Run(2);
            Assert.Equal(1f, controller.MoveSpeed);

            other.PlayerDeath();
            EngineLoop.Run(1);
            // One frame after the other player dies, the buffs apply: speed 1.45, jump force 17 ×
            // 1.35, one extra jump, grab strength 2, range 6 and throw 1.5.
            Assert.Equal(1.45f, controller.MoveSpeed, 3);
            Assert.Equal(17f * 1.35f, controller.JumpForce, 3);
            Assert.Equal(1, controller.JumpExtra);
            Assert.Equal(2f, local.physGrabber.grabStrength, 3);
            Assert.Equal(6f, local.physGrabber.grabRange, 3);
            Assert.Equal(1.5f, local.physGrabber.throwStrength, 3);
            local.playerHealth.Hurt(30, false);
            // 30 damage leaves 85 here, while after the reset 10 damage costs the full 10 (85 to
            // 75).
            Assert.Equal(85, local.playerHealth.health);
            Assert.Contains(Object.FindAll<TMPro.TextMeshProUGUI>(), t => t.text.Contains("SOLO WIN"));

            run.GameDirectorStart();
            Assert.Equal(1f, controller.MoveSpeed);
            Assert.Equal(17f, controller.JumpForce);
            Assert.Equal(0, controller.JumpExtra);
            Assert.Equal(1f, local.physGrabber.grabStrength);
            Assert.DoesNotContain(Object.FindAll<TMPro.TextMeshProUGUI>(), t => t.text.Contains("SOLO WIN"));
            local.playerHealth.Hurt(10, false);
            Assert.Equal(75, local.playerHealth.health);
        }

        [Fact]
        public void RegenStopsAfterRestoringMaxHealthInTotal()
        {
            var (local, other, _) = Scene();
            other.PlayerDeath();
            local.playerHealth.health = 10;
            EngineLoop.Run(1);
            // Ten one-second frames take health from 10 to 100, restoring 90.
            EngineLoop.Run(10, 1f);
            Assert.Equal(100, local.playerHealth.health);

            // From 20, only 10 more comes back before regen stops, because 90 + 10 reaches the 100
            // total.
            local.playerHealth.health = 20;
            EngineLoop.Run(3, 1f);
            Assert.Equal(30, local.playerHealth.health);
            EngineLoop.Run(5, 1f);
            Assert.Equal(30, local.playerHealth.health);
        }

        [Fact]
        public void NoLastStandAloneOrWhenDisabled()
        {
            var (local, other, _) = Scene();
            // With the other player out of the list, the local player is alone and gets no buffs.
            GameDirector.instance.PlayerList.Remove(other);
            EngineLoop.Run(1);
            Assert.Equal(1f, PlayerController.instance.MoveSpeed);

            GameDirector.instance.PlayerList.Add(other);
            other.PlayerDeath();
            // Disabling the feature after the death keeps speed at 1.
            Plugin.LastStandEnabled.Value = false;
            EngineLoop.Run(1);
            Assert.Equal(1f, PlayerController.instance.MoveSpeed);
        }
    }
}
