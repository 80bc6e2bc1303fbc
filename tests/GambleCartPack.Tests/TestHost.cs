// Test helper: resets the engine, hosts and the mod's per-run state, then starts the plug-in the
// way the chainloader does (a GameObject with GambleCartPack.Plugin added).
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using GambleCartPack;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace GambleCartPack.Tests
{
    /// <summary>
    /// Shared setup for all tests. Because it resets static state that every test touches, parallel
    /// test runs are turned off for the assembly.
    /// </summary>
    internal static class TestHost
    {
        /// <summary>
        /// Temporary root for config and saves, renewed on each Reset with a fresh GUID so that
        /// files never carry over between tests.
        /// </summary>
        internal static string Folder;

        internal static void Reset()
        {
            EngineLoop.Reset();
            // Removes only patches owned by the mod's GUID, so the next Start can apply them again
            // without doubling them.
            new Harmony(Plugin.ModGuid).UnpatchAll(Plugin.ModGuid);
            Chainloader.PluginInfos.Clear();
            BepInEx.Logging.ManualLogSource.Lines.Clear();
            Items.Clear();
            PhotonNetwork.InRoom = false;
            PhotonNetwork.IsMasterClient = true;
            PhotonNetwork.SentToOthers.Clear();
            Folder = Path.Combine(Path.GetTempPath(), "gcp-tests-" + Guid.NewGuid().ToString("N"));
            Paths.ConfigPath = Path.Combine(Folder, "config");
            StatsManager.saveFolder = Path.Combine(Folder, "saves");
            // Private statics are cleared by reflection through SetStatic. If a field is renamed,
            // AccessTools.Field returns null and the SetValue call throws.
            SetStatic(typeof(GambleCartRegistry), "_registered", false);
            SetStatic(typeof(Plugin), "_lateJoinOverrideApplied", false);
            SetStatic(typeof(StaminaRegenPatch), "_seenController", null);
            Plugin.RolledValuables.Clear();
            Plugin.PendingTestCartSpawn = false;
            Plugin.PendingTestUpgradeLevel = 0;
            GambleLuckManager.ResetLocal();
            SoloWinLastStandManager.ResetForNewLevel();
        }

        /// <summary>
        /// Resets, runs <paramref name="before"/> (other plug-ins the chainloader loaded first),
        /// starts the plug-in, then lets the caller set up the scene.
        /// </summary>
        internal static Plugin Start(Action setup = null, Action before = null)
        {
            // Order matters: Reset first, then earlier plug-ins, then the Plugin component, and
            // only then the scene from setup, so setup code runs after the plug-in is added.
            Reset();
            before?.Invoke();
            Plugin plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            setup?.Invoke();
            return plugin;
        }

        /// <summary>A running level: run, round and game directors, and the game's items loaded.</summary>
        internal static RunManager Level()
        {
            RunManager run = new GameObject("Run").AddComponent<RunManager>();
            // The single level is also made the current one, and the shop level is a separate
            // instance.
            run.levels.Add(new Level());
            run.levelShop = new Level();
            run.levelCurrent = run.levels[0];
            new GameObject("Round").AddComponent<RoundDirector>();
            new GameObject("Director").AddComponent<GameDirector>();
            new GameObject("Stats").AddComponent<StatsManager>().LoadItemsFromFolder();
            GameObject hud = new GameObject("HUD Canvas");
            // The HUD hides its own object, and Haul is parented under it with a text component
            // before HaulUI is added.
            hud.AddComponent<HUD>().hideParent = hud;
            GameObject haul = new GameObject("Haul");
            haul.transform.SetParent(hud.transform, false);
            haul.AddComponent<TMPro.TextMeshProUGUI>();
            haul.AddComponent<HaulUI>();
            new GameObject("World Space UI").AddComponent<WorldSpaceUIParent>();
            return run;
        }

        /// <summary>
        /// Looks the item up among the plug-in's registered items by name, spawns it and returns
        /// its cart component.
        /// </summary>
        internal static PhysGrabCart SpawnCart(string itemName, Vector3 at) =>
            Items.SpawnItem(Plugin.FindRegisteredItem(itemName), at, Quaternion.identity).GetComponent<PhysGrabCart>();

        /// <summary>A set-up valuable worth the given dollars, with its own network view.</summary>
        internal static ValuableObject Valuable(float dollars, Vector3 at)
        {
            GameObject go = new GameObject("Valuable Vase");
            go.transform.position = at;
            go.AddComponent<PhotonView>();
            go.AddComponent<PhysGrabObject>();
            go.AddComponent<PhysGrabObjectImpactDetector>();
            ValuableObject v = go.AddComponent<ValuableObject>();
            // The original and current values start equal and are marked as set.
            v.dollarValueOriginal = v.dollarValueCurrent = dollars;
            v.dollarValueSet = true;
            return v;
        }

        /// <summary>A player avatar with health, grabber and view; the local one is PlayerAvatar.instance.</summary>
        internal static PlayerAvatar Player(string name, bool local)
        {
            GameObject go = new GameObject(name);
            // IsMine marks the local avatar, and only that avatar gets a PlayerController; the
            // name also serves as the Steam ID.
            go.AddComponent<PhotonView>().IsMine = local;
            go.AddComponent<PlayerHealth>();
            go.AddComponent<PhysGrabber>();
            if (local) go.AddComponent<PlayerController>();
            PlayerAvatar avatar = go.AddComponent<PlayerAvatar>();
            avatar.playerName = name;
            avatar.steamID = name;
            return avatar;
        }

        internal static void SetStatic(Type type, string name, object value) =>
            AccessTools.Field(type, name).SetValue(null, value);
    }
}
