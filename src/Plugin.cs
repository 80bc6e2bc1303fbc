/*
 * Acts as the BepInEx entry point for the gamble-cart features. Awake binds every config entry,
 * registers the carts, applies the Harmony patch classes, adds the solo-win monitor, hooks Photon
 * events and loads six tier sounds from gzip-compressed embedded WAV resources. After a roll is
 * computed, the host calls ApplyAndBroadcastGambleRoll. In multiplayer that raises event 178 to
 * every client, the sender included, and each client runs OnPhotonEvent and then
 * ApplyRollResultLocal: the tier sound plays, and once a delay based on the clip length has
 * passed, the new dollar values are written by reflection and the HUD, popup and effects are
 * shown. Luck resets and extraction token results travel the same way on event 179. Update ticks
 * the luck HUD and settlement banner every frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using UnityEngine;
using Object = UnityEngine.Object;

namespace GambleCartPack
{
    /// <summary>
    /// The hard dependency means BepInEx refuses to load this plugin unless REPOLib is loaded, so
    /// the REPOLib.Modules calls below can assume it exists.
    /// </summary>
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// ModGuid is also used as the Harmony instance id in Awake, so every patch this plugin
        /// applies is grouped under this one owner id.
        /// </summary>
        public const string ModGuid = "com.codex.gamblecart";
        public const string ModName = "GambleCartPack";
        public const string ModVersion = "2.0.0";

        /// <summary>
        /// Custom Photon event codes. Both the raise calls and OnPhotonEvent compare against these
        /// constants, and they stay below 200, the range Photon leaves to applications. All players
        /// must run the same values or the events are ignored.
        /// </summary>
        public const byte GambleValueEventCode = 178;
        public const byte GambleLuckEventCode  = 179;

        /// <summary>
        /// Set in Awake. ApplyRollResultLocal uses it to start coroutines from static code, and
        /// while it is null the roll visuals are committed immediately instead of delayed.
        /// </summary>
        internal static Plugin Instance;
        internal static BepInEx.Logging.ManualLogSource Log;

        // --- StaminaRegen Configuration ---
        internal static ConfigEntry<bool> StaminaRegenEnabled;
        /// <summary>
        /// The ranges given with AcceptableValueRange in Awake are the allowed values for these
        /// entries. BepInEx clamps values read from the config file to those ranges.
        /// </summary>
        internal static ConfigEntry<float> StaminaRegenMultiplier;
        internal static ConfigEntry<float> StaminaRegenDelay;

        // --- LastStand & ScaleInCart Configuration ---
        internal static ConfigEntry<bool> LastStandEnabled;
        internal static ConfigEntry<bool> LastStandShowBanner;
        internal static ConfigEntry<float> LastStandSpeedMultiplier;
        internal static ConfigEntry<float> LastStandJumpMultiplier;
        internal static ConfigEntry<int> LastStandExtraJumps;
        internal static ConfigEntry<float> LastStandStrengthMultiplier;
        internal static ConfigEntry<float> LastStandRangeMultiplier;
        internal static ConfigEntry<float> LastStandThrowMultiplier;
        internal static ConfigEntry<float> LastStandHealthRegenPerSecond;
        internal static ConfigEntry<int> LastStandDamageReductionPercent;
        internal static ConfigEntry<bool> EnableCartShrinking;
        internal static ConfigEntry<float> ShrinkSpeed;
        internal static ConfigEntry<bool> ScaleNonValuables;
        internal static ConfigEntry<bool> SilenceInCartBumpImpacts;

        // --- GambleCart Configuration ---
        internal static ConfigEntry<float> GamblePriceMultiplier;
        internal static ConfigEntry<float> GambleTierSfxVolumeDb;
        internal static ConfigEntry<float> JackpotSfxVolumeDb;
        internal static ConfigEntry<bool> EnablePastelRimEffect;
        internal static ConfigEntry<bool> EnablePastelScreenEffect;
        internal static ConfigEntry<float> RimGlowIntensity;
        internal static ConfigEntry<float> ScreenGlowIntensity;
        internal static ConfigEntry<float> RimAnimationFps;
        internal static ConfigEntry<float> GambleInnerZoneScale;
        internal static ConfigEntry<float> GambleDwellSeconds;
        internal static ConfigEntry<bool> RequireReleasedInCart;
        internal static ConfigEntry<bool> EnableLuckTokenSystem;
        internal static ConfigEntry<bool> ShowLuckHud;
        internal static ConfigEntry<int> ItemsPerBonusTokenRoll;
        internal static ConfigEntry<float> LuckHudOffsetX;
        internal static ConfigEntry<float> LuckHudOffsetY;
        internal static ConfigEntry<bool> EnableRollPopupsAndVfx;
        internal static ConfigEntry<bool> ShowExtractionSettlementBanner;
        internal static ConfigEntry<float> SettlementDelaySeconds;

        // --- BetterHeals Configuration ---
        internal static ConfigEntry<bool> BhEnabled;
        internal static ConfigEntry<float> BhHealthPackMultiplier;
        internal static ConfigEntry<bool> BhFullHealthAtStart;
        internal static ConfigEntry<bool> BhEnableHealthRegen;
        internal static ConfigEntry<int> BhHealthRegenAmount;
        internal static ConfigEntry<int> BhRegenIntervalSeconds;
        internal static ConfigEntry<bool> BhEnableExtractionHeal;
        internal static ConfigEntry<bool> BhExtractionFullHeal;
        internal static ConfigEntry<int> BhExtractionHealAmount;
        internal static ConfigEntry<bool> BhEnableTeamHealthPack;
        internal static ConfigEntry<bool> BhEqualSplitTeamHealth;
        internal static ConfigEntry<bool> BhEnableCustomReviveHealth;
        internal static ConfigEntry<bool> BhFullReviveHealth;
        internal static ConfigEntry<int> BhCustomReviveHealthAmount;

        // --- Debug & Testing Configuration ---
        internal static ConfigEntry<bool> AutoGrantTestCartOnce;
        internal static ConfigEntry<bool> EnableTestSpawnHotkey;
        internal static ConfigEntry<int> TestSaveUpgradeLevel;

        // --- Runtime & Tracking state ---
        internal static readonly HashSet<int> RolledValuables = new HashSet<int>();
        /// <summary>
        /// RolledValuables holds Unity instance IDs of valuables that have already been rolled;
        /// being a set, re-adding the same ID changes nothing. TierClips is indexed by tier 0 to 5
        /// in the same order as the resource list in LoadAllEmbeddedAudioClips, and a slot stays
        /// null when its resource fails to load.
        /// </summary>
        internal static readonly AudioClip[] TierClips = new AudioClip[6];

        /// <summary>
        /// Private game fields reached by reflection. AccessTools.Field yields null when a field is
        /// not found, which is why CommitRollOutcomeVisuals checks each one before calling
        /// SetValue.
        /// </summary>
        internal static readonly FieldInfo ValuableOrigField = AccessTools.Field(typeof(ValuableObject), "dollarValueOriginal");
        internal static readonly FieldInfo ValuableCurrField = AccessTools.Field(typeof(ValuableObject), "dollarValueCurrent");
        internal static readonly FieldInfo ValuableSetField = AccessTools.Field(typeof(ValuableObject), "dollarValueSet");
        internal static readonly FieldInfo PhysIsPlayerField = AccessTools.Field(typeof(PhysGrabObject), "isPlayer");
        internal static readonly FieldInfo PhysIsEnemyField = AccessTools.Field(typeof(PhysGrabObject), "isEnemy");
        internal static readonly FieldInfo ImpactPhysObjField = AccessTools.Field(typeof(PhysGrabObjectImpactDetector), "physGrabObject");
        internal static readonly FieldInfo RoundCosmeticListField = AccessTools.Field(typeof(RoundDirector), "cosmeticWorldObjectsExtracted");
        internal static readonly FieldInfo RunCosmeticCooldownField = AccessTools.Field(typeof(RunManager), "cosmeticWorldObjectCooldown");
        internal static readonly FieldInfo RunRestartingField = AccessTools.Field(typeof(RunManager), "restarting");
        internal static readonly FieldInfo ResultStateTimerField = AccessTools.Field(typeof(ResultScreenUI), "stateTimer");
        internal static readonly FieldInfo CartInCartField = AccessTools.Field(typeof(PhysGrabCart), "inCart");

        // --- Runtime test spawn queue ---
        internal static bool PendingTestCartSpawn = false;
        internal static int PendingTestUpgradeLevel = 0;

        /// <summary>
        /// Kept as a field so all patch classes and the LateJoinPlusCallsUnlocker install share the
        /// same Harmony instance and owner id.
        /// </summary>
        private Harmony _harmony;

        /// <summary>
        /// Startup order matters: config entries are bound before anything reads their Value
        /// (Update reads EnableTestSpawnHotkey every frame, and the BetterHeals branch reads
        /// BhEnabled), and the clips are loaded at the end of Awake.
        /// </summary>
        private void Awake()
        {
            // Instance and Log are assigned first, because every later step, including the catch
            // blocks in the loaders, writes warnings through Log.
            Instance = this;
            Log = Logger;

            // --- Bind StaminaRegen Configurations ---
            StaminaRegenEnabled = Config.Bind("7_StaminaRegen", "Enabled", true,
                "Enable faster stamina regeneration.");

            // A default of 2.8 with a range of 1 to 10. At 1 there is no speed-up over the game's
            // own regeneration rate.
            StaminaRegenMultiplier = Config.Bind("7_StaminaRegen", "Regen Multiplier", 2.8f,
                new ConfigDescription("How much faster stamina regenerates compared to vanilla.", new AcceptableValueRange<float>(1f, 10f)));

            StaminaRegenDelay = Config.Bind("7_StaminaRegen", "Regen Delay Seconds", 0.35f,
                new ConfigDescription("Delay before stamina starts regenerating after sprinting.", new AcceptableValueRange<float>(0.05f, 5f)));

            // --- Bind Last Stand (Solo Win) Configurations ---
            LastStandEnabled = Config.Bind("8_LastStand_SoloWin", "Enabled", true,
                "Enable Solo Win / Last Stand buffs when you are the last living player.");

            LastStandShowBanner = Config.Bind("8_LastStand_SoloWin", "Show Solo Win Banner", true,
                "Show the Solo Win banner at the top of the screen.");

            LastStandSpeedMultiplier = Config.Bind("8_LastStand_SoloWin", "Speed Multiplier", 1.45f,
                new ConfigDescription("Movement speed multiplier during Solo Win.", new AcceptableValueRange<float>(1f, 4f)));

            LastStandJumpMultiplier = Config.Bind("8_LastStand_SoloWin", "Jump Multiplier", 1.35f,
                new ConfigDescription("Jump force multiplier during Solo Win.", new AcceptableValueRange<float>(1f, 4f)));

            // Integer range 0 to 5. At 0 the solo-win state grants no extra mid-air jumps.
            LastStandExtraJumps = Config.Bind("8_LastStand_SoloWin", "Extra Jumps", 1,
                new ConfigDescription("Extra mid-air jumps during Solo Win.", new AcceptableValueRange<int>(0, 5)));

            LastStandStrengthMultiplier = Config.Bind("8_LastStand_SoloWin", "Grab Strength Multiplier", 2.0f,
                new ConfigDescription("Grab strength multiplier during Solo Win.", new AcceptableValueRange<float>(1f, 10f)));

            LastStandRangeMultiplier = Config.Bind("8_LastStand_SoloWin", "Grab Range Multiplier", 1.5f,
                new ConfigDescription("Grab range multiplier during Solo Win.", new AcceptableValueRange<float>(1f, 4f)));

            LastStandThrowMultiplier = Config.Bind("8_LastStand_SoloWin", "Throw Strength Multiplier", 1.5f,
                new ConfigDescription("Throw strength multiplier during Solo Win.", new AcceptableValueRange<float>(1f, 5f)));

            LastStandHealthRegenPerSecond = Config.Bind("8_LastStand_SoloWin", "Health Regen Per Second", 10.0f,
                new ConfigDescription("Health restored per second during Solo Win (stops after healing 100% of max health).", new AcceptableValueRange<float>(0f, 50f)));

            // Integer percent from 0 to 90, so even at the maximum setting some damage still gets
            // through.
            LastStandDamageReductionPercent = Config.Bind("8_LastStand_SoloWin", "Damage Reduction Percent", 50,
                new ConfigDescription("Percent damage reduction during Solo Win.", new AcceptableValueRange<int>(0, 90)));

            // --- Bind ScaleInCart Configurations ---
            EnableCartShrinking = Config.Bind("2_ScaleInCart", "Enabled", true,
                "All carts shrink items placed inside them permanently using SampleModder-ScaleInCart mass ratios.");

            ShrinkSpeed = Config.Bind("2_ScaleInCart", "Shrink Speed", 0.45f,
                new ConfigDescription("Scale interpolation speed.", new AcceptableValueRange<float>(0.05f, 10f)));

            ScaleNonValuables = Config.Bind("2_ScaleInCart", "Scale Non-Valuable Items", false,
                "Also shrink loose non-valuable shop items placed in carts.");

            SilenceInCartBumpImpacts = Config.Bind("2_ScaleInCart", "Silence In-Cart Bump Sounds", true,
                "Suppresses light/medium impact triggers (like HuhCat/FUMO talking) caused by cart pushing bumps while items ride inside a cart.");

            // --- Bind GambleCart Configurations ---
            GamblePriceMultiplier = Config.Bind("3_GambleCart", "Shop Price Multiplier", 1.50f,
                new ConfigDescription("Price multiplier vs medium cart.", new AcceptableValueRange<float>(0.1f, 10f)));

            GambleTierSfxVolumeDb = Config.Bind("3_GambleCart", "Result SFX Trim (dB)", 0f,
                new ConfigDescription("Volume trim in dB for tiered gamble sound effects (already normalized to -25.5 dBFS).", new AcceptableValueRange<float>(-30f, 6f)));

            JackpotSfxVolumeDb = Config.Bind("3_GambleCart", "100x Jackpot SFX Trim (dB)", 0f,
                new ConfigDescription("Volume trim in dB for the global 0.1% 100x jackpot sound.", new AcceptableValueRange<float>(-30f, 6f)));

            EnablePastelRimEffect = Config.Bind("3_GambleCart", "Animated Pastel Infinity Rim", true,
                "Apply animated pastel cosmic effect to only the Gamble Cart upper rim.");

            EnablePastelScreenEffect = Config.Bind("3_GambleCart", "Animated Pastel Value Screen", true,
                "Apply animated pastel cosmic effect to the Gamble Cart blue value screen background.");

            RimGlowIntensity = Config.Bind("3_GambleCart", "Rim Glow Intensity", 0.62f,
                new ConfigDescription("HDR emission brightness for the pastel infinity rim.", new AcceptableValueRange<float>(0.1f, 6f)));

            ScreenGlowIntensity = Config.Bind("3_GambleCart", "Screen Glow Intensity", 0.35f,
                new ConfigDescription("HDR emission brightness for the pastel value screen.", new AcceptableValueRange<float>(0.05f, 4f)));

            RimAnimationFps = Config.Bind("3_GambleCart", "Rim Animation FPS", 12f,
                new ConfigDescription("Frame rate of the animated upper rim.", new AcceptableValueRange<float>(1f, 30f)));

            // Expressed as a fraction of the interior size. At 0.94 the item's centerPoint has to
            // lie within 94 percent of the interior for the gamble to trigger.
            GambleInnerZoneScale = Config.Bind("3_GambleCart", "Interior Center Zone Scale", 0.94f,
                new ConfigDescription("Requires the item centerPoint to be inside this fraction of the cart interior (prevents outer-wall brushing while catching tiny corner items).", new AcceptableValueRange<float>(0.35f, 1.0f)));

            // With 0 seconds a roll can trigger on the first check after the item enters; the
            // upper bound is 1.5 seconds.
            GambleDwellSeconds = Config.Bind("3_GambleCart", "Inside Dwell Time (Seconds)", 0.25f,
                new ConfigDescription("Minimum seconds an item must stay inside the cart before gambling triggers.", new AcceptableValueRange<float>(0f, 1.5f)));

            RequireReleasedInCart = Config.Bind("3_GambleCart", "Require Item Released", true,
                "Prevents triggering while you are still holding/waving an item near the cart; triggers once dropped inside.");

            EnableLuckTokenSystem = Config.Bind("3_LuckAndTokens", "Enabled", true,
                "Tracks per-level luck weight from Gamble Cart rolls and awards cosmetic tokens on truck extraction.");

            ShowLuckHud = Config.Bind("3_LuckAndTokens", "Show Luck HUD", true,
                "Displays rolled loot count and current luck weight at bottom-right in-game HUD during levels.");

            // N ranges from 5 to 50 items per guaranteed bonus roll. The curve between steps is
            // applied outside this class.
            ItemsPerBonusTokenRoll = Config.Bind("3_LuckAndTokens", "Items Per Bonus Roll", 15,
                new ConfigDescription("Every N gambled items guarantees +1 bonus token roll (with smooth curve up to 50% between steps).", new AcceptableValueRange<int>(5, 50)));

            LuckHudOffsetX = Config.Bind("3_LuckAndTokens", "Bottom-Right Margin X", -42f,
                new ConfigDescription("Horizontal margin from screen bottom-right (1920x1080 reference).", new AcceptableValueRange<float>(-600f, 600f)));

            LuckHudOffsetY = Config.Bind("3_LuckAndTokens", "Bottom-Right Margin Y", 34f,
                new ConfigDescription("Vertical margin from screen bottom-right (1920x1080 reference).", new AcceptableValueRange<float>(-600f, 600f)));

            EnableRollPopupsAndVfx = Config.Bind("3_LuckAndTokens", "Enable Value Popups & Fireworks", true,
                "Shows floating +/- value popups and celebratory fireworks / bad-outcome effects when items enter the Gamble Cart.");

            ShowExtractionSettlementBanner = Config.Bind("3_LuckAndTokens", "Show Extraction Settlement Banner", true,
                "Broadcasts Gamble C.A.R.T. extraction settlement details on the truck screen and delays the coin animation.");

            SettlementDelaySeconds = Config.Bind("3_LuckAndTokens", "Settlement Delay Seconds", 5.50f,
                new ConfigDescription("Seconds to wait after truck door closes before triggering native coin animation.", new AcceptableValueRange<float>(0f, 15f)));

            // --- Bind BetterHeals Configurations ---
            BhEnabled = Config.Bind("5_BetterHeals_General", "Enabled", true,
                "Enables integrated BetterHeals (team health packs, extraction heal, custom revive health, optional regen).");

            BhHealthPackMultiplier = Config.Bind("5_BetterHeals_General", "HealthPackAmountMultiplier", 1.0f,
                new ConfigDescription("Multiplier applied to health pack healing.", new AcceptableValueRange<float>(0.1f, 10f)));

            BhFullHealthAtStart = Config.Bind("5_BetterHeals_General", "EnableFullHealthAtStart", false,
                "If enabled, players start each match with full health.");

            BhEnableHealthRegen = Config.Bind("5_BetterHeals_General", "EnableHealthRegen", false,
                "If enabled, players slowly regenerate health over time inside levels.");

            BhHealthRegenAmount = Config.Bind("5_BetterHeals_General", "HealthRegenAmount", 10,
                new ConfigDescription("HP regenerated per interval when EnableHealthRegen is true.", new AcceptableValueRange<int>(1, 20)));

            BhRegenIntervalSeconds = Config.Bind("5_BetterHeals_General", "CustomRegenIntervalAmount", 60,
                new ConfigDescription("Seconds between health regeneration ticks.", new AcceptableValueRange<int>(1, 120)));

            BhEnableExtractionHeal = Config.Bind("5_BetterHeals_General", "EnableExtractionHeal", true,
                "Heals alive players after an extraction point is completed.");

            BhExtractionFullHeal = Config.Bind("5_BetterHeals_General", "ExtractionFullHeal", false,
                "If true, heals alive players to full health upon extraction.");

            BhExtractionHealAmount = Config.Bind("5_BetterHeals_General", "ExtractionHealAmount", 20,
                new ConfigDescription("HP restored to alive players after extraction.", new AcceptableValueRange<int>(0, 200)));

            BhEnableTeamHealthPack = Config.Bind("6_BetterHeals_Team", "EnableTeamHealthPack", true,
                "Allows health packs to heal all living teammates.");

            BhEqualSplitTeamHealth = Config.Bind("6_BetterHeals_Team", "EnableEqualSplitTeamHealth", false,
                "If true, health pack healing is split equally among all teammates.");

            BhEnableCustomReviveHealth = Config.Bind("6_BetterHeals_Team", "EnableCustomReviveHealth", true,
                "Applies custom revive HP when a player is revived.");

            BhFullReviveHealth = Config.Bind("6_BetterHeals_Team", "FullReviveHealth", false,
                "If true, revived players receive full max health.");

            BhCustomReviveHealthAmount = Config.Bind("6_BetterHeals_Team", "CustomReviveHealthAmount", 20,
                new ConfigDescription("HP set upon player revival.", new AcceptableValueRange<int>(1, 100)));

            // --- Debug configurations ---
            AutoGrantTestCartOnce = Config.Bind("4_Debug", "Auto Grant Test Cart Once", false,
                "If true, adds 1 Gamble Cart to the loaded save once and resets back to false.");

            // Read in Update every frame. The spawn itself is further limited to the host or
            // single player there.
            EnableTestSpawnHotkey = Config.Bind("4_Debug", "Enable F8 Test Spawn Hotkey", false,
                "If true (host/singleplayer), press F8 in-game to spawn 1 Gamble Cart in front of you.");

            TestSaveUpgradeLevel = Config.Bind("4_Debug", "Test Save Upgrade Level", 0,
                "If > 0, sets Stamina/Strength/Range/Speed upgrades to this level in the loaded save once and resets to 0.");

            // 1. Register custom items
            GambleCartRegistry.RegisterBothCarts();

            // 2. Start Harmony patching for all gameplay features
            _harmony = new Harmony(ModGuid);
            // Each CreateClassProcessor(...).Patch() applies the Harmony attributes declared in
            // one class. These four are always applied, while BetterHeals below depends on config
            // and on other loaded plugins.
            _harmony.CreateClassProcessor(typeof(Patches)).Patch();
            _harmony.CreateClassProcessor(typeof(ShopOnlyGambleCartsPatches)).Patch();
            _harmony.CreateClassProcessor(typeof(StaminaRegenPatch)).Patch();
            _harmony.CreateClassProcessor(typeof(SoloWinLastStandPatches)).Patch();
            // Receives the shared Harmony instance so its patches are owned by the same id as the
            // rest.
            LateJoinPlusCallsUnlocker.Install(_harmony);

            // 3. Initialize Solo Win monitor
            gameObject.AddComponent<SoloWinLastStandManager>();

            // 4. Patch BetterHeals if enabled and no standalone BetterHeals is loaded
            if (BhEnabled.Value)
            {
                // Looks the GUID up in the chainloader's table of loaded plugins. If a plugin with
                // that GUID is present, the integrated BetterHeals patches are skipped so the two
                // sets are not applied together.
                bool otherBetterHeals = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("SampleAuthor.REPO.BetterHeals");
                if (otherBetterHeals)
                {
                    Log.LogWarning("Standalone BetterHeals detected; skipping integrated BetterHeals patches to avoid conflicts.");
                }
                else
                {
                    _harmony.CreateClassProcessor(typeof(BetterHealsPatches)).Patch();
                    Log.LogInfo("Integrated BetterHeals module enabled (team packs, extraction heal, custom revive, ShopPopulateItemVolumes fix).");
                }
            }

            // This is the only place in this class that subscribes to Photon events. If
            // NetworkingClient is null at this moment, no handler is attached.
            RegisterNetworkEvents();
            // Clips must be loaded before any roll can call PlayTierSoundLocal, otherwise that
            // method returns 0 and the reveal happens without sound.
            LoadAllEmbeddedAudioClips();
            GambleRimAnimator.PreloadStripFromResources();

            Log.LogInfo($"{ModName} {ModVersion} initialized cleanly.");
        }

        /// <summary>
        /// Removes the same static handler that RegisterNetworkEvents added. Removing a handler
        /// that was never attached is a no-op under C# event rules.
        /// </summary>
        private void OnDestroy()
        {
            if (PhotonNetwork.NetworkingClient != null)
            {
                PhotonNetwork.NetworkingClient.EventReceived -= OnPhotonEvent;
            }
        }

        /// <summary>
        /// Set before the try block in OverrideLateJoinPlusGuard, so the method runs at most once
        /// per process and a failure is not retried.
        /// </summary>
        private static bool _lateJoinOverrideApplied;

        /// <summary>
        /// Scans the loaded plugins for the one matched by GUID or name. It turns off two Lobby
        /// Guard entries and turns on AllowCallRequests in that plugin's config, then saves the
        /// file only if something changed.
        /// </summary>
        internal static void OverrideLateJoinPlusGuard()
        {
            if (_lateJoinOverrideApplied) return;
            _lateJoinOverrideApplied = true;
            try
            {
                foreach (var kvp in BepInEx.Bootstrap.Chainloader.PluginInfos)
                {
                    var info = kvp.Value;
                    // The config is read through the plugin's live Instance, so entries without
                    // one are skipped.
                    if (info == null || info.Instance == null) continue;
                    // Missing metadata becomes empty strings, which match neither comparison
                    // below, so such plugins are passed over.
                    string guid = info.Metadata != null ? info.Metadata.GUID : "";
                    string name = info.Metadata != null ? info.Metadata.Name : "";
                    // Either a GUID match or a name match is enough, and both compare without
                    // regard to case.
                    bool isLateJoinPlus = guid.Equals("sampledev.repo.latejoinplus", StringComparison.OrdinalIgnoreCase)
                                       || name.Equals("LateJoinPlus", StringComparison.OrdinalIgnoreCase);
                    if (!isLateJoinPlus) continue;

                    BepInEx.Configuration.ConfigFile cfg = info.Instance.Config;
                    if (cfg == null) continue;

                    // Tracks whether any entry was flipped, so the config file is rewritten only
                    // when needed.
                    bool changed = false;

                    BepInEx.Configuration.ConfigEntry<bool> guardEnabled;
                    // TryGetEntry finds only entries the other plugin has already bound; absent
                    // entries are left alone. Each entry is written only when it currently holds
                    // the opposite value.
                    if (cfg.TryGetEntry(new BepInEx.Configuration.ConfigDefinition("Lobby Guard", "Enabled"), out guardEnabled)
                        && guardEnabled != null && guardEnabled.Value)
                    {
                        guardEnabled.Value = false;
                        changed = true;
                    }

                    BepInEx.Configuration.ConfigEntry<bool> holdBackModOnlyObjects;
                    if (cfg.TryGetEntry(new BepInEx.Configuration.ConfigDefinition("Lobby Guard", "HoldBackModOnlyObjects"), out holdBackModOnlyObjects)
                        && holdBackModOnlyObjects != null && holdBackModOnlyObjects.Value)
                    {
                        holdBackModOnlyObjects.Value = false;
                        changed = true;
                    }

                    // This entry is the reverse of the guard entries: it is switched on when it is
                    // found disabled.
                    BepInEx.Configuration.ConfigEntry<bool> allowCallRequests;
                    if (cfg.TryGetEntry(new BepInEx.Configuration.ConfigDefinition("Calls", "AllowCallRequests"), out allowCallRequests)
                        && allowCallRequests != null && !allowCallRequests.Value)
                    {
                        allowCallRequests.Value = true;
                        changed = true;
                    }

                    // Stops after the first matching plugin whether or not anything changed, so at
                    // most one plugin's config is edited.
                    if (!changed) break;
                    cfg.Save();
                    Log.LogInfo("Disabled LateJoinPlus [Lobby Guard] (Enabled=false, HoldBackModOnlyObjects=false) for faster level gen and mod prefab compatibility.");
                    break;
                }
            }
            catch (Exception ex)
            {
                // The null-conditional guards against a call before Awake has assigned Log.
                Log?.LogWarning("OverrideLateJoinPlusGuard failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs every frame. HUD and banner ticking come first, so they keep updating even when the
        /// hotkey branch does nothing.
        /// </summary>
        private void Update()
        {
            // Tick luck HUD
            GambleLuckHudUI.TickHud();
            GambleSettlementBannerUI.Tick();

            // Test item spawn hotkey (F8)
            if (EnableTestSpawnHotkey.Value && Input.GetKeyDown(KeyCode.F8))
            {
                // Clients pressing F8 get no effect. Only the host or a single-player session
                // spawns the cart.
                if (SemiFunc.IsMasterClientOrSingleplayer())
                {
                    TrySpawnGambleCartNearPlayer();
                }
            }
        }

        private void OnGUI()
        {
        }

        /// <summary>
        /// Looks items up in three places in order: the game's StatsManager dictionary by key,
        /// REPOLib's private pre-registration staging list, and REPOLib's registered list. The
        /// first non-null match wins, so it works both before and after the game has built its item
        /// dictionary.
        /// </summary>
        internal static Item FindRegisteredItem(string internalName)
        {
            // 1. Try vanilla game's stats dictionary
            if (StatsManager.instance != null && StatsManager.instance.itemDictionary != null)
            {
                // Skipped entirely while StatsManager or its dictionary does not exist yet. A key
                // whose stored value is null falls through to the REPOLib sources.
                if (StatsManager.instance.itemDictionary.TryGetValue(internalName, out Item item) && item != null)
                {
                    return item;
                }
            }

            // 2. Fallback: REPOLib pre-game staging list
            FieldInfo itemsField = AccessTools.Field(typeof(REPOLib.Modules.Items), "_itemsToRegister");
            // The staging list is private, so it is read by reflection. A missing field or a value
            // of another type becomes null through ?. and as, and the search moves on to the next
            // source.
            List<Item> stagingItems = itemsField?.GetValue(null) as List<Item>;
            if (stagingItems != null)
            {
                foreach (var item in stagingItems)
                {
                    // Matches on the Unity object name with case-sensitive string equality, unlike
                    // the dictionary lookup above, which matches on its key.
                    if (item != null && item.name == internalName)
                    {
                        return item;
                    }
                }
            }

            // 3. Final fallback: REPOLib post-game registry
            foreach (var item in REPOLib.Modules.Items.RegisteredItems)
            {
                if (item != null && item.name == internalName)
                {
                    return item;
                }
            }

            // Null means no source knew the name. TrySpawnGambleCartNearPlayer logs a warning and
            // aborts in that case.
            return null;
        }

        private void RegisterNetworkEvents()
        {
            if (PhotonNetwork.NetworkingClient != null)
            {
                PhotonNetwork.NetworkingClient.EventReceived += OnPhotonEvent;
            }
        }

        /// <summary>
        /// Loads the six tier sounds into TierClips. Each one is read, gunzipped and decoded
        /// independently, so one failure leaves only its own slot null and the log reports how many
        /// of the six loaded.
        /// </summary>
        private void LoadAllEmbeddedAudioClips()
        {
            // resourceNames and clipNames are parallel arrays. Position i is both the tier number
            // and the TierClips slot, so reordering either array changes which sound plays for
            // which tier.
            string[] resourceNames =
            {
                "sfx_tier0_adrenaline.wav.gz",
                "sfx_tier1_bust.wav.gz",
                "sfx_tier2_common.wav.gz",
                "sfx_tier3_rare.wav.gz",
                "sfx_tier4_ultrarare.wav.gz",
                "sfx_tier5_jackpot.wav.gz"
            };

            string[] clipNames =
            {
                "GambleCart_Tier0_Adrenaline",
                "GambleCart_Tier1_Bust",
                "GambleCart_Tier2_Common",
                "GambleCart_Tier3_Rare",
                "GambleCart_Tier4_UltraRare",
                "GambleCart_Tier5_Jackpot100x"
            };

            int loadCount = 0;
            for (int i = 0; i < resourceNames.Length; i++)
            {
                try
                {
                    // Resources are matched by name suffix, so the manifest prefix does not need
                    // to be known here.
                    byte[] gzipData = ReadEmbeddedResource(resourceNames[i]);
                    // A missing or empty resource is logged and its slot stays null, so that tier
                    // later plays silently with no reveal delay.
                    if (gzipData == null || gzipData.Length == 0)
                    {
                        Log.LogWarning($"Embedded audio missing: {resourceNames[i]}");
                        continue;
                    }
                    byte[] wav = DecompressGzip(gzipData);
                    // The decoder returns null for data it cannot parse. The slot then stays empty
                    // and loadCount is not increased.
                    AudioClip clip = DecodePcm16Wav(wav, clipNames[i]);
                    if (clip != null)
                    {
                        TierClips[i] = clip;
                        loadCount++;
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from reading, decompressing or decoding is caught per clip, so
                    // the loop continues with the next tier.
                    Log.LogWarning($"Failed loading audio {resourceNames[i]}: {ex.Message}");
                }
            }

            Log.LogInfo($"Loaded {loadCount}/6 embedded Gamble Cart SFX clips cleanly in memory.");
        }

        /// <summary>
        /// The decompressed size is not known in advance, so the stream is copied in 16 KB blocks
        /// until Read returns 0 and the collected bytes are returned.
        /// </summary>
        private static byte[] DecompressGzip(byte[] gzBytes)
        {
            using (MemoryStream ms = new MemoryStream(gzBytes))
            using (GZipStream gz = new GZipStream(ms, CompressionMode.Decompress))
            using (MemoryStream outMs = new MemoryStream())
            {
                byte[] buf = new byte[16384];
                int read;
                while ((read = gz.Read(buf, 0, buf.Length)) > 0)
                {
                    outMs.Write(buf, 0, read);
                }
                return outMs.ToArray();
            }
        }

        /// <summary>
        /// Reads channel count and sample rate from fixed header offsets 22 and 24, which assumes
        /// the standard layout with the fmt chunk first. It then walks the RIFF chunks to find the
        /// sample data and converts each 16-bit sample to a float.
        /// </summary>
        private static AudioClip DecodePcm16Wav(byte[] wav, string clipName)
        {
            // 44 bytes is the size of the minimal standard WAV header, so anything shorter cannot
            // hold the fields read below.
            if (wav == null || wav.Length < 44) return null;

            int channels = BitConverter.ToInt16(wav, 22);
            int sampleRate = BitConverter.ToInt32(wav, 24);
            if (channels <= 0 || sampleRate <= 0) return null;

            // Byte 12 is where the first chunk starts, after the 4-byte RIFF id, the 4-byte size
            // and the 4-byte form type.
            int chunkStart = 12;
            int dataOffset = -1;
            int dataLength = 0;
            while (chunkStart + 8 <= wav.Length)
            {
                int chunkId = BitConverter.ToInt32(wav, chunkStart);
                int chunkSize = BitConverter.ToInt32(wav, chunkStart + 4);
                if (chunkId == 0x61746164) // "data"
                {
                    dataOffset = chunkStart + 8;
                    // The length is clamped to the bytes actually present, so a truncated file
                    // still decodes what it has instead of reading past the end.
                    dataLength = Math.Min(chunkSize, wav.Length - dataOffset);
                    break;
                }
                // Each chunk is an 8-byte header plus its payload, and odd sizes carry one pad
                // byte. For example, a chunk of size 17 at offset 36 moves the cursor to 36 + 8 +
                // 17 + 1 = 62.
                chunkStart += 8 + chunkSize + (chunkSize & 1);
            }

            // When no data chunk is found, or it has no bytes, the method returns null and the
            // loader leaves the slot empty.
            if (dataOffset < 0 || dataLength <= 0) return null;

            // Example: stereo data of 4000 bytes gives 2000 samples and 1000 frames. An odd
            // trailing byte is dropped by the integer division.
            int sampleCount = dataLength / 2;
            int totalFrames = sampleCount / channels;
            float[] samples = new float[sampleCount];
            
            for (int i = 0; i < sampleCount; i++)
            {
                short val = BitConverter.ToInt16(wav, dataOffset + i * 2);
                // Dividing by 32768 maps the range -32768..32767 onto -1.0 up to just under 1.0.
                samples[i] = val / 32768f;
            }

            // AudioClip.Create takes the length in frames per channel, while SetData takes the
            // interleaved samples of all channels. The false argument keeps the clip fully in
            // memory instead of streaming it.
            AudioClip clip = AudioClip.Create(clipName, totalFrames, channels, sampleRate, false);
            clip.SetData(samples, 0);
            return clip;
        }

        /// <summary>
        /// Returns the bytes of the first manifest resource whose name ends with the suffix,
        /// compared without regard to case, or null if none matches.
        /// </summary>
        internal static byte[] ReadEmbeddedResource(string suffix)
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            string[] names = asm.GetManifestResourceNames();
            for (int i = 0; i < names.Length; i++)
            {
                if (names[i].EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                {
                    using (Stream s = asm.GetManifestResourceStream(names[i]))
                    {
                        if (s == null) return null;
                        // The buffer is sized from the stream length and filled in a loop, because
                        // Read may return fewer bytes than asked. If Read returns 0 early, the
                        // partly filled buffer is returned as it is.
                        byte[] data = new byte[s.Length];
                        int read = 0;
                        while (read < data.Length)
                        {
                            int n = s.Read(data, read, data.Length - read);
                            if (n <= 0) break;
                            read += n;
                        }
                        return data;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Called on the host once a roll's numbers are computed. It marks the valuable and updates
        /// the host's luck counters through HostRecordRoll, whose totals travel in the payload so
        /// every client shows the host's counts. It then broadcasts the result, or applies it
        /// directly when not networked.
        /// </summary>
        internal static void ApplyAndBroadcastGambleRoll(ValuableObject valuable, float mult, float oldCurrent, float newOrig, float newCurrent, int tier, int luckDelta, Vector3 cartPos)
        {
            if (valuable == null) return;

            // Recorded here before the broadcast so the host treats the item as rolled right away;
            // ApplyRollResultLocal adds it again harmlessly.
            RolledValuables.Add(valuable.GetInstanceID());

            GambleLuckManager.HostRecordRoll(tier, luckDelta, out int newLuck, out int newRolled, out int newJackpots);

            PhotonView pv = valuable.GetComponent<PhotonView>();
            // Receivers resolve the item through PhotonView.Find, so a positive ViewID is
            // required. In multiplayer without a usable view, the roll is applied only on this
            // machine.
            if (SemiFunc.IsMultiplayer() && pv != null && pv.ViewID > 0)
            {
                // Index layout read by OnPhotonEvent: 0 ViewID, 1 new original value, 2 new
                // current value, 3 multiplier, 4 tier, 5 to 7 cart position, 8 to 10 luck, rolled
                // count and jackpots, 11 the value before the roll.
                object[] data =
                {
                    pv.ViewID,
                    newOrig,
                    newCurrent,
                    mult,
                    tier,
                    cartPos.x,
                    cartPos.y,
                    cartPos.z,
                    newLuck,
                    newRolled,
                    newJackpots,
                    oldCurrent
                };
                // ReceiverGroup.All includes the sender, so the host applies the roll through its
                // own event handler, which is why there is no local call in this branch.
                RaiseEventOptions opts = new RaiseEventOptions { Receivers = ReceiverGroup.All };
                // Sent reliably so every client receives each value change exactly as it was
                // rolled.
                PhotonNetwork.RaiseEvent(GambleValueEventCode, data, opts, SendOptions.SendReliable);
            }
            else
            {
                ApplyRollResultLocal(valuable, oldCurrent, newOrig, newCurrent, mult, tier, cartPos, newLuck, newRolled, newJackpots);
            }
        }

        /// <summary>
        /// Uses opType 0 on event 179. Every client, the host included, clears its luck state
        /// through ResetLocal, and single player does the same directly.
        /// </summary>
        internal static void BroadcastLevelReset()
        {
            if (SemiFunc.IsMultiplayer())
            {
                object[] data = { (byte)0 };
                RaiseEventOptions opts = new RaiseEventOptions { Receivers = ReceiverGroup.All };
                PhotonNetwork.RaiseEvent(GambleLuckEventCode, data, opts, SendOptions.SendReliable);
            }
            else
            {
                GambleLuckManager.ResetLocal();
            }
        }

        /// <summary>
        /// Uses opType 1 on event 179 with eight elements: rarities, final luck, rolled count, full
        /// chunks, curve chance, curve hit and fixed gold count, in the order OnPhotonEvent reads
        /// them.
        /// </summary>
        internal static void BroadcastExtractedTokens(byte[] rarities, int finalLuck, int rolledCount, int fullChunks, int curveChancePct, int curveHit, int fixedGoldCount)
        {
            // A null array becomes an empty one, so both the payload and the local path always
            // carry an array.
            byte[] safeRarities = rarities ?? new byte[0];
            if (SemiFunc.IsMultiplayer())
            {
                object[] data = { (byte)1, safeRarities, finalLuck, rolledCount, fullChunks, curveChancePct, curveHit, fixedGoldCount };
                RaiseEventOptions opts = new RaiseEventOptions { Receivers = ReceiverGroup.All };
                PhotonNetwork.RaiseEvent(GambleLuckEventCode, data, opts, SendOptions.SendReliable);
            }
            else
            {
                GambleLuckManager.ApplyExtractedTokensLocal(safeRarities, finalLuck, rolledCount, fullChunks, curveChancePct, curveHit, fixedGoldCount);
            }
        }

        /// <summary>
        /// Handles both custom codes on every client and ignores all other event codes. Each branch
        /// catches and logs its own errors, so a bad payload never escapes into Photon's dispatch.
        /// </summary>
        private static void OnPhotonEvent(EventData evt)
        {
            if (evt == null) return;

            if (evt.Code == GambleValueEventCode)
            {
                try
                {
                    object[] data = evt.CustomData as object[];
                    // Payloads with fewer than 11 elements are dropped. A wrong element type makes
                    // the casts below throw, which the catch logs.
                    if (data == null || data.Length < 11) return;

                    int viewID = (int)data[0];
                    float newOrig = (float)data[1];
                    float newCurrent = (float)data[2];
                    float mult = (float)data[3];
                    int tier = (int)data[4];
                    Vector3 cartPos = new Vector3((float)data[5], (float)data[6], (float)data[7]);
                    int newLuck = (int)data[8];
                    int newRolled = (int)data[9];
                    int newJackpots = (int)data[10];
                    // When index 11 is absent, the old value is rebuilt as newCurrent divided by
                    // mult, rounded and at least 1, with mult floored at 0.001 to avoid dividing
                    // by zero. Example: 500 at 2.5x gives 200.
                    float oldCurrent = data.Length >= 12 ? (float)data[11] : Mathf.Max(1f, Mathf.Round(newCurrent / Mathf.Max(0.001f, mult)));

                    // If the view no longer exists, valuable is null. The sound, HUD and popup
                    // still run, using the cart position.
                    PhotonView pv = PhotonView.Find(viewID);
                    ValuableObject valuable = pv != null ? pv.GetComponent<ValuableObject>() : null;

                    ApplyRollResultLocal(valuable, oldCurrent, newOrig, newCurrent, mult, tier, cartPos, newLuck, newRolled, newJackpots);
                }
                catch (Exception ex)
                {
                    Log.LogWarning("OnPhotonEvent (178) error: " + ex.Message);
                }
            }
            else if (evt.Code == GambleLuckEventCode)
            {
                try
                {
                    object[] data = evt.CustomData as object[];
                    if (data == null || data.Length < 1) return;
                    // The first element selects the operation: 0 resets luck and 1 applies
                    // extraction tokens. Other values are ignored.
                    byte opType = (byte)data[0];
                    if (opType == 0)
                    {
                        GambleLuckManager.ResetLocal();
                    }
                    else if (opType == 1 && data.Length >= 4)
                    {
                        // A value that is not a byte array becomes an empty array instead of
                        // failing.
                        byte[] rarities = data[1] as byte[];
                        if (rarities == null) rarities = new byte[0];
                        int finalLuck = (int)data[2];
                        int rolledCount = (int)data[3];
                        // Payloads with fewer than 8 elements leave the four extra settlement
                        // fields at 0.
                        int fullChunks = data.Length >= 8 ? (int)data[4] : 0;
                        int curveChance = data.Length >= 8 ? (int)data[5] : 0;
                        int curveHit = data.Length >= 8 ? (int)data[6] : 0;
                        int fixedGold = data.Length >= 8 ? (int)data[7] : 0;
                        GambleLuckManager.ApplyExtractedTokensLocal(rarities, finalLuck, rolledCount, fullChunks, curveChance, curveHit, fixedGold);
                    }
                }
                catch (Exception ex)
                {
                    Log.LogWarning("OnPhotonEvent (179) error: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Runs on every client for each roll. The tier sound starts first, then the values and
        /// visuals are committed either after a delay or immediately.
        /// </summary>
        private static void ApplyRollResultLocal(ValuableObject v, float oldCurrent, float newOrig, float newCurrent, float mult, int tier, Vector3 cartPos, int newLuck, int newRolled, int newJackpots)
        {
            if (v != null)
            {
                RolledValuables.Add(v.GetInstanceID());
            }

            // The duration is 0 when the tier is out of range or its clip failed to load.
            float soundDuration = PlayTierSoundLocal(tier, cartPos);

            // Value text updates right as suspense builds (during sound), 
            // then the big item VFX / popup pause & linger so the text continues before disappearing.
            float delay = soundDuration > 0.5f ? Mathf.Max(0.15f, soundDuration - 0.35f) : 0f;
            // The delay is the clip length minus 0.35 s, at least 0.15 s, and only when the clip
            // is longer than 0.5 s. Example: 2.0 s gives 1.65 s, 0.6 s gives 0.25 s, and 0.4 s
            // gives 0, so the commit happens at once.
            if (Instance != null && delay > 0.05f)
            {
                // The coroutine runs on the plugin's MonoBehaviour, so it stops if that component
                // is destroyed before the delay ends.
                Instance.StartCoroutine(RevealRollAfterSound(v, oldCurrent, newOrig, newCurrent, mult, tier, cartPos, newLuck, newRolled, newJackpots, delay));
            }
            else
            {
                CommitRollOutcomeVisuals(v, oldCurrent, newOrig, newCurrent, mult, tier, cartPos, newLuck, newRolled, newJackpots);
            }
        }

        /// <summary>
        /// Waits for the computed delay and then commits. By then the valuable may have been
        /// destroyed, and Unity's overloaded null check in CommitRollOutcomeVisuals treats it as
        /// null.
        /// </summary>
        private static System.Collections.IEnumerator RevealRollAfterSound(ValuableObject v, float oldCurrent, float newOrig, float newCurrent, float mult, int tier, Vector3 cartPos, int newLuck, int newRolled, int newJackpots, float delay)
        {
            yield return new WaitForSeconds(delay);
            CommitRollOutcomeVisuals(v, oldCurrent, newOrig, newCurrent, mult, tier, cartPos, newLuck, newRolled, newJackpots);
        }

        private static void CommitRollOutcomeVisuals(ValuableObject v, float oldCurrent, float newOrig, float newCurrent, float mult, int tier, Vector3 cartPos, int newLuck, int newRolled, int newJackpots)
        {
            // With no valuable, the value writes are skipped but the HUD, popup, effects and log
            // still run.
            if (v != null)
            {
                RolledValuables.Add(v.GetInstanceID());

                // The original and current values and the set flag are written together, so the
                // item reports the rolled value as already assigned.
                if (ValuableOrigField != null) ValuableOrigField.SetValue(v, newOrig);
                if (ValuableCurrField != null) ValuableCurrField.SetValue(v, newCurrent);
                if (ValuableSetField != null) ValuableSetField.SetValue(v, true);
            }

            // The HUD receives the host's totals from the payload instead of counting locally, so
            // every client shows the same numbers.
            GambleLuckManager.SyncHudDisplay(newLuck, newRolled, newJackpots);

            if (EnableRollPopupsAndVfx.Value)
            {
                // The popup appears at the item if it still exists, otherwise at the cart, and is
                // raised 0.25 units.
                Vector3 popupPos = v != null ? v.transform.position : cartPos;
                GambleFloatingValuePopup.Spawn(popupPos + Vector3.up * 0.25f, oldCurrent, newCurrent, mult, tier);
                GambleRollVfx.PlayOutcomeEffect(v, popupPos, cartPos, tier);
            }

            // Tier 5 is the jackpot, which matches the last TierClips slot and the 2D playback in
            // PlayTierSoundLocal.
            if (tier == 5)
            {
                Log.LogInfo($"[GambleCart] JACKPOT 100x! ${oldCurrent:0} -> ${newCurrent:0} | Luck={newLuck}");
            }
            else
            {
                Log.LogInfo($"[GambleCart] Rolled {mult:0.###}x: ${oldCurrent:0} -> ${newCurrent:0} (Tier {tier}) | Luck={newLuck}");
            }
        }

        /// <summary>
        /// Plays the tier clip on a temporary GameObject at the given position and returns the clip
        /// length, which ApplyRollResultLocal uses to time the reveal. It returns 0 and plays
        /// nothing if the tier is out of range or its clip is missing.
        /// </summary>
        internal static float PlayTierSoundLocal(int tier, Vector3 worldPos)
        {
            if (tier < 0 || tier >= TierClips.Length) return 0f;
            AudioClip clip = TierClips[tier];
            if (clip == null) return 0f;

            GameObject soundObj = new GameObject("GambleCart_Tier" + tier + "_SFX");
            soundObj.transform.position = worldPos;
            AudioSource src = soundObj.AddComponent<AudioSource>();
            src.clip = clip;
            src.loop = false;

            // The jackpot is fully 2D (spatialBlend 0), so every listener hears it at the same
            // level wherever they are.
            if (tier == 5)
            {
                src.spatialBlend = 0f;
                float dbj = Mathf.Clamp(JackpotSfxVolumeDb.Value, -30f, 6f);
                // Converts decibels to a linear gain as 10^(dB/20). For example, 0 dB gives 1.0
                // and -6 dB gives about 0.5.
                src.volume = Mathf.Pow(10f, dbj / 20f);
            }
            else
            {
                // The other tiers are mostly 3D. Linear rolloff keeps full volume up to 4 units
                // and fades to silence at 30.
                src.spatialBlend = 0.85f;
                src.minDistance = 4f;
                src.maxDistance = 30f;
                src.rolloffMode = AudioRolloffMode.Linear;
                float db = Mathf.Clamp(GambleTierSfxVolumeDb.Value, -30f, 6f);
                src.volume = Mathf.Pow(10f, db / 20f);
            }

            // Routes the sound through the game's sound master mixer group when one exists;
            // otherwise it uses the default output.
            if (AudioManager.instance != null && AudioManager.instance.SoundMasterGroup != null)
            {
                src.outputAudioMixerGroup = AudioManager.instance.SoundMasterGroup;
            }

            src.Play();
            // The temporary object is destroyed half a second after the clip ends, so nothing
            // accumulates across rolls.
            Destroy(soundObj, clip.length + 0.5f);

            return clip.length;
        }

        /// <summary>
        /// Spawns the big gamble cart for testing. It is called from the F8 hotkey only on the host
        /// or in single player.
        /// </summary>
        internal static void TrySpawnGambleCartNearPlayer()
        {
            Item cartItem = FindRegisteredItem(GambleCartRegistry.BigGambleCartName);
            if (cartItem == null)
            {
                Log.LogWarning("Cannot spawn Gamble Cart: Item Cart Multiplier not found.");
                return;
            }

            Vector3 spawnPos = Vector3.zero;
            Quaternion spawnRot = Quaternion.identity;

            if (PlayerAvatar.instance != null)
            {
                Transform playerTf = PlayerAvatar.instance.transform;
                // Places the cart 2 units ahead of the player and 0.6 up, turned to face back
                // toward the player.
                spawnPos = playerTf.position + (playerTf.forward * 2.0f) + (Vector3.up * 0.6f);
                spawnRot = Quaternion.LookRotation(-playerTf.forward, Vector3.up);
            }
            else if (TruckScreenText.instance != null)
            {
                // Without a player avatar, the cart goes 1 unit below the truck screen. If neither
                // exists, it spawns at the world origin.
                spawnPos = TruckScreenText.instance.transform.position + (Vector3.down * 1.0f);
            }

            GameObject spawned = Items.SpawnItem(cartItem, spawnPos, spawnRot);
            Log.LogInfo($"Spawned test Gamble Cart at {spawnPos} -> {(spawned != null ? spawned.name : "null")}");
        }

        /// <summary>
        /// Maps an item's original mass to a scale target in 0.5 steps: each step from 1 to 5
        /// lowers the target by 0.05. Examples: 5 or more gives 0.35, 3.2 gives 0.55, and anything
        /// below 1, including zero or negative mass, gives 0.80.
        /// </summary>
        internal static float GetMassScaleTarget(float massOriginal)
        {
            if (massOriginal >= 5f) return 0.35f;
            if (massOriginal >= 4.5f) return 0.40f;
            if (massOriginal >= 4f) return 0.45f;
            if (massOriginal >= 3.5f) return 0.50f;
            if (massOriginal >= 3f) return 0.55f;
            if (massOriginal >= 2.5f) return 0.60f;
            if (massOriginal >= 2f) return 0.65f;
            if (massOriginal >= 1.5f) return 0.70f;
            if (massOriginal >= 1f) return 0.75f;
            return 0.80f;
        }
    }
}
