/*
 * Turns a Patpack multiplier cart into a gamble cart and carries each roll's result to every
 * player. Awake binds config, rewrites Patpack's modules and item list, applies Harmony patches,
 * subscribes to Photon events and loads the tier sounds into TierClips. On the host,
 * ApplyAndBroadcastGambleRoll records luck through GambleLuckManager and then raises event 178 or
 * applies the roll directly. Each receiver goes through ApplyRollResultLocal, which plays the tier
 * sound and then writes the new dollar values and shows effects. Level resets and extraction
 * tokens travel over event 179 with a leading sub-code byte.
 */
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace GambleCartPack
{
    /// <summary>
    /// The hard dependencies make BepInEx load REPOLib and Patpack first, and refuse to load this
    /// plugin without them; the class reads Patpack types directly and by reflection during Awake.
    /// </summary>
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("Patpack", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id in Awake.
        /// </summary>
        public const string ModGuid = "com.codex.gamblecart";
        public const string ModName = "GambleCartPack";
        public const string ModVersion = "1.1.1";

        /// <summary>
        /// Assigned in Awake. ApplyRollResultLocal needs it to start the delayed-reveal coroutine;
        /// while it is null, rolls are committed at once with no delay.
        /// </summary>
        internal static Plugin Instance;
        internal static BepInEx.Logging.ManualLogSource Log;

        /// <summary>
        /// Instance ids of valuables that have already been rolled. ApplyAndBroadcastGambleRoll,
        /// ApplyRollResultLocal and CommitRollOutcomeVisuals all add to it, so the same id may be
        /// added several times; being a HashSet, repeats leave one entry.
        /// </summary>
        internal static readonly HashSet<int> RolledValuables = new HashSet<int>();
        /// <summary>
        /// Six slots indexed by tier 0 to 5, filled by LoadAllEmbeddedAudioClips in the order of
        /// its suffix array. A slot stays null if its resource is missing or fails to decode, and
        /// PlayTierSoundLocal then plays nothing.
        /// </summary>
        internal static readonly AudioClip[] TierClips = new AudioClip[6];

        /// <summary>
        /// Reflection handles to non-public game fields, resolved once when the class is
        /// initialised. AccessTools.Field yields null for a field it cannot find, which is why
        /// CommitRollOutcomeVisuals checks each handle before SetValue.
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
        /// <summary>
        /// Patpack's static Instance and Modules fields, read with a null target. TakeOverPatpack
        /// stops early if Modules cannot be read.
        /// </summary>
        internal static readonly FieldInfo PatpackInstanceField = AccessTools.Field(typeof(Patpack.PatpackPlugin), "Instance");
        internal static readonly FieldInfo PatpackModulesField = AccessTools.Field(typeof(Patpack.PatpackPlugin), "Modules");

        // --- CONFIGURATION ---
        internal static ConfigEntry<bool> PatpackPresetApplied;
        /// <summary>
        /// Read together with PatpackPresetApplied in TakeOverPatpack, which sets it back to false
        /// after reapplying so the reapply happens only once per request.
        /// </summary>
        internal static ConfigEntry<bool> ForceReapplyPreset;
        internal static ConfigEntry<bool> SacrificeDefaultOffApplied;
        internal static ConfigEntry<bool> EnableCartShrinking;
        internal static ConfigEntry<float> ShrinkSpeed;
        internal static ConfigEntry<bool> ScaleNonValuables;
        internal static ConfigEntry<bool> SilenceInCartBumpImpacts;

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

        // --- BetterHeals Integration Config ---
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

        internal static ConfigEntry<bool> AutoGrantTestCartOnce;
        internal static ConfigEntry<bool> EnableTestSpawnHotkey;
        internal static ConfigEntry<int> TestSaveUpgradeLevel;
        internal static bool PendingTestCartSpawn = false;
        internal static int PendingTestUpgradeLevel = 0;

        private Harmony _harmony;

        /// <summary>
        /// Both event codes are custom Photon event bytes and must match on every client, since
        /// OnPhotonEvent dispatches on these same constants. Photon keeps codes from 200 upward for
        /// itself, so custom codes stay below that.
        /// </summary>
        public const byte GambleValueEventCode = 178;
        public const byte GambleLuckEventCode = 179;

        /// <summary>
        /// The order of steps matters. Config must be bound before TakeOverPatpack and
        /// ApplyGambleItemSettings, which read PatpackPresetApplied and GamblePriceMultiplier.
        /// _harmony must exist before InstallPatpackMenuPatch uses it.
        /// </summary>
        void Awake()
        {
            Instance = this;
            Log = Logger;

            PatpackPresetApplied = Config.Bind("1_PatpackTakeover", "Preset Applied Once", false, "Internal flag: set to true after Patpack defaults were taken over on first install.");
            ForceReapplyPreset = Config.Bind("1_PatpackTakeover", "Force Reapply Preset", false, "Set true and restart/reload to reapply the curated Patpack preset defaults.");
            SacrificeDefaultOffApplied = Config.Bind("1_PatpackTakeover", "Sacrifice Bomb Default Off Applied", false, "Internal migration flag: set to true after Sacrifice Bomb was turned off by default.");

            EnableCartShrinking = Config.Bind("2_ScaleInCart", "Enabled", true, "All carts shrink items placed inside them permanently using SampleModder-ScaleInCart mass ratios.");
            ShrinkSpeed = Config.Bind("2_ScaleInCart", "Shrink Speed", 0.45f, new ConfigDescription("Scale interpolation speed.", new AcceptableValueRange<float>(0.05f, 10f)));
            ScaleNonValuables = Config.Bind("2_ScaleInCart", "Scale Non-Valuable Items", false, "Also shrink loose non-valuable shop items placed in carts.");
            SilenceInCartBumpImpacts = Config.Bind("2_ScaleInCart", "Silence In-Cart Bump Sounds", true, "Suppresses light/medium impact triggers (like HuhCat/FUMO talking) caused by cart pushing bumps while items ride inside a cart.");

            // This one value is used in two places: TakeOverPatpack writes it into Patpack's
            // MultiplierCart price entry when the preset is applied, and ApplyGambleItemSettings
            // scales the medium cart's price range by it.
            GamblePriceMultiplier = Config.Bind("3_GambleCart", "Shop Price Multiplier", 1.5f, new ConfigDescription("Price multiplier vs medium cart.", new AcceptableValueRange<float>(0.1f, 10f)));
            // PlayTierSoundLocal turns a trim into linear volume as 10^(dB/20). For example 0 dB
            // gives 1.0, -6 dB gives about 0.5 and -30 dB gives about 0.032.
            GambleTierSfxVolumeDb = Config.Bind("3_GambleCart", "Result SFX Trim (dB)", 0f, new ConfigDescription("Volume trim in dB for tiered gamble sound effects (already normalized to -25.5 dBFS).", new AcceptableValueRange<float>(-30f, 6f)));
            JackpotSfxVolumeDb = Config.Bind("3_GambleCart", "100x Jackpot SFX Trim (dB)", 0f, new ConfigDescription("Volume trim in dB for the global 0.1% 100x jackpot sound.", new AcceptableValueRange<float>(-30f, 6f)));
            EnablePastelRimEffect = Config.Bind("3_GambleCart", "Animated Pastel Infinity Rim", true, "Apply animated pastel cosmic effect to only the Gamble Cart upper rim.");
            EnablePastelScreenEffect = Config.Bind("3_GambleCart", "Animated Pastel Value Screen", true, "Apply animated pastel cosmic effect to the Gamble Cart blue value screen background.");
            RimGlowIntensity = Config.Bind("3_GambleCart", "Rim Glow Intensity", 0.62f, new ConfigDescription("HDR emission brightness for the pastel infinity rim.", new AcceptableValueRange<float>(0.1f, 6f)));
            ScreenGlowIntensity = Config.Bind("3_GambleCart", "Screen Glow Intensity", 0.35f, new ConfigDescription("HDR emission brightness for the pastel value screen.", new AcceptableValueRange<float>(0.05f, 4f)));
            RimAnimationFps = Config.Bind("3_GambleCart", "Rim Animation FPS", 12f, new ConfigDescription("Frame rate of the animated upper rim.", new AcceptableValueRange<float>(1f, 30f)));
            GambleInnerZoneScale = Config.Bind("3_GambleCart", "Interior Center Zone Scale", 0.94f, new ConfigDescription("Requires the item centerPoint to be inside this fraction of the cart interior (prevents outer-wall brushing while catching tiny corner items).", new AcceptableValueRange<float>(0.35f, 1f)));
            GambleDwellSeconds = Config.Bind("3_GambleCart", "Inside Dwell Time (Seconds)", 0.25f, new ConfigDescription("Minimum seconds an item must stay inside the cart before gambling triggers.", new AcceptableValueRange<float>(0f, 1.5f)));
            RequireReleasedInCart = Config.Bind("3_GambleCart", "Require Item Released", true, "Prevents triggering while you are still holding/waving an item near the cart; triggers once dropped inside.");

            EnableLuckTokenSystem = Config.Bind("3_LuckAndTokens", "Enabled", true, "Tracks per-level luck weight from Gamble Cart rolls and awards cosmetic tokens on truck extraction.");
            ShowLuckHud = Config.Bind("3_LuckAndTokens", "Show Luck HUD", true, "Displays rolled loot count and current luck weight at bottom-right in-game HUD during levels.");
            ItemsPerBonusTokenRoll = Config.Bind("3_LuckAndTokens", "Items Per Bonus Roll", 15, new ConfigDescription("Every N gambled items guarantees +1 bonus token roll (with smooth curve up to 50% between steps).", new AcceptableValueRange<int>(5, 50)));
            LuckHudOffsetX = Config.Bind("3_LuckAndTokens", "Bottom-Right Margin X", -42f, new ConfigDescription("Horizontal margin from screen bottom-right (1920x1080 reference).", new AcceptableValueRange<float>(-600f, 600f)));
            LuckHudOffsetY = Config.Bind("3_LuckAndTokens", "Bottom-Right Margin Y", 34f, new ConfigDescription("Vertical margin from screen bottom-right (1920x1080 reference).", new AcceptableValueRange<float>(-600f, 600f)));
            EnableRollPopupsAndVfx = Config.Bind("3_LuckAndTokens", "Enable Value Popups & Fireworks", true, "Shows floating +/- value popups and celebratory fireworks / bad-outcome effects when items enter the Gamble Cart.");
            ShowExtractionSettlementBanner = Config.Bind("3_LuckAndTokens", "Show Extraction Settlement Banner", true, "Displays an animated luck & coin breakdown banner when extracting via the truck.");

            // --- BetterHeals Config Initialization ---
            BhEnabled = Config.Bind("5_BetterHeals_General", "Enabled", true, "Enables integrated BetterHeals (team health packs, extraction heal, custom revive health, optional regen).");
            BhHealthPackMultiplier = Config.Bind("5_BetterHeals_General", "HealthPackAmountMultiplier", 1.0f, new ConfigDescription("Multiplier applied to health pack healing.", new AcceptableValueRange<float>(0.1f, 10f)));
            BhFullHealthAtStart = Config.Bind("5_BetterHeals_General", "EnableFullHealthAtStart", false, "If enabled, players start each match with full health.");
            BhEnableHealthRegen = Config.Bind("5_BetterHeals_General", "EnableHealthRegen", false, "If enabled, players slowly regenerate health over time inside levels.");
            BhHealthRegenAmount = Config.Bind("5_BetterHeals_General", "HealthRegenAmount", 10, new ConfigDescription("HP regenerated per interval when EnableHealthRegen is true.", new AcceptableValueRange<int>(1, 20)));
            BhRegenIntervalSeconds = Config.Bind("5_BetterHeals_General", "CustomRegenIntervalAmount", 60, new ConfigDescription("Seconds between health regeneration ticks.", new AcceptableValueRange<int>(1, 120)));
            BhEnableExtractionHeal = Config.Bind("5_BetterHeals_General", "EnableExtractionHeal", true, "Heals alive players after an extraction point is completed.");
            BhExtractionFullHeal = Config.Bind("5_BetterHeals_General", "ExtractionFullHeal", false, "If true, heals alive players to full health upon extraction.");
            BhExtractionHealAmount = Config.Bind("5_BetterHeals_General", "ExtractionHealAmount", 20, new ConfigDescription("HP restored to alive players after extraction.", new AcceptableValueRange<int>(0, 200)));

            BhEnableTeamHealthPack = Config.Bind("6_BetterHeals_Team", "EnableTeamHealthPack", true, "Allows health packs to heal all living teammates.");
            BhEqualSplitTeamHealth = Config.Bind("6_BetterHeals_Team", "EnableEqualSplitTeamHealth", false, "If true, health pack healing is split equally among all teammates.");
            BhEnableCustomReviveHealth = Config.Bind("6_BetterHeals_Team", "EnableCustomReviveHealth", true, "Applies custom revive HP when a player is revived.");
            BhFullReviveHealth = Config.Bind("6_BetterHeals_Team", "FullReviveHealth", false, "If true, revived players receive full max health.");
            BhCustomReviveHealthAmount = Config.Bind("6_BetterHeals_Team", "CustomReviveHealthAmount", 20, new ConfigDescription("HP set upon player revival.", new AcceptableValueRange<int>(1, 100)));

            AutoGrantTestCartOnce = Config.Bind("4_Debug", "Auto Grant Test Cart Once", false, "If true, adds 1 Gamble Cart to the loaded save once and resets back to false.");
            EnableTestSpawnHotkey = Config.Bind("4_Debug", "Enable F8 Test Spawn Hotkey", false, "If true (host/singleplayer), press F8 in-game to spawn 1 Gamble Cart in front of you.");
            TestSaveUpgradeLevel = Config.Bind("4_Debug", "Test Save Upgrade Level", 0, "If > 0, sets Stamina/Strength/Range/Speed upgrades to this level in the loaded save once and resets to 0.");

            // Both run inside their own try/catch, so a change inside Patpack or REPOLib produces
            // a warning in the log and Awake carries on.
            TakeOverPatpack();
            ApplyGambleItemSettings();

            _harmony = new Harmony(ModGuid);
            // PatchAll with a type applies only the Harmony-annotated patches declared in Patches.
            // Patpack's menu method is patched separately and by hand, because its type is found
            // by name at runtime.
            _harmony.PatchAll(typeof(Patches));
            InstallPatpackMenuPatch();

            if (BhEnabled.Value)
            {
                // If a plugin with that GUID is already loaded, the integrated BetterHealsPatches
                // are left out entirely and only a warning is logged.
                if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("OtherModder.REPO.BetterHeals"))
                {
                    Log.LogWarning("Standalone BetterHeals detected; skipping integrated BetterHeals patches to avoid conflicts.");
                }
                else
                {
                    _harmony.PatchAll(typeof(BetterHealsPatches));
                    Log.LogInfo("Integrated BetterHeals module enabled (team packs, extraction heal, custom revive, ShopPopulateItemVolumes fix).");
                }
            }

            // The subscription only happens if Photon's NetworkingClient already exists at Awake;
            // otherwise no events 178 or 179 reach this plugin.
            RegisterNetworkEvents();
            LoadAllEmbeddedAudioClips();
            // The rim strip is loaded up front so the cart's rim animation has it ready when a
            // cart appears.
            GambleRimAnimator.PreloadStripFromResources();

            Log.LogInfo($"{ModName} 1.1.1 initialized cleanly.");
        }

        /// <summary>
        /// Undoes the subscription made in RegisterNetworkEvents. OnPhotonEvent is a static method,
        /// so the -= removes the same delegate that was added.
        /// </summary>
        void OnDestroy()
        {
            if (PhotonNetwork.NetworkingClient != null)
            {
                PhotonNetwork.NetworkingClient.EventReceived -= OnPhotonEvent;
            }
        }

        /// <summary>
        /// The HUD and settlement banner are ticked every frame from here. The F8 spawn is limited
        /// to the master client or singleplayer because it creates a networked item through
        /// Items.SpawnItem.
        /// </summary>
        void Update()
        {
            GambleLuckHudUI.TickHud();
            GambleSettlementBannerUI.Tick();

            if (EnableTestSpawnHotkey.Value && Input.GetKeyDown(KeyCode.F8))
            {
                if (SemiFunc.IsMasterClientOrSingleplayer())
                {
                    TrySpawnGambleCartNearPlayer();
                }
            }
        }

        /// <summary>
        /// Writes chosen default values into Patpack's live config entries, then hides parts of
        /// Patpack this plugin replaces. The preset is written on first install or when forced.
        /// Otherwise a one-time migration turns Sacrifice Bomb off. Pruning ShrinkCart and two
        /// MultiplierCart entries runs on every startup because it only changes in-memory lists.
        /// </summary>
        private void TakeOverPatpack()
        {
            try
            {
                var modulesList = PatpackModulesField != null ? PatpackModulesField.GetValue(null) as System.Collections.IList : null;
                if (modulesList == null) return;

                // PatModule and its Id, Entries and SectionOf fields are looked up by name. If any
                // of them is null, SetPatpackEntry returns without changing anything.
                var patModuleType = typeof(Patpack.PatpackPlugin).Assembly.GetType("Patpack.PatModule");
                var idField = patModuleType != null ? patModuleType.GetField("Id", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance) : null;
                var entriesField = patModuleType != null ? patModuleType.GetField("Entries", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance) : null;
                var sectionOfField = patModuleType != null ? patModuleType.GetField("SectionOf", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance) : null;

                // For example: a fresh install with both flags false applies the preset. Later
                // starts skip it unless Force Reapply Preset has been set to true.
                bool shouldApplyPreset = !PatpackPresetApplied.Value || ForceReapplyPreset.Value;
                bool changed = false;

                if (shouldApplyPreset)
                {
                    SetPatpackEntry(modulesList, idField, entriesField, sectionOfField, "LastStand", "General", "Enabled", true);
                    SetPatpackEntry(modulesList, idField, entriesField, sectionOfField, "CartsCrushEnemies", "General", "Enabled", false);
                    SetPatpackEntry(modulesList, idField, entriesField, sectionOfField, "SacrificeBomb", "General", "Enabled", false);
                    SetPatpackEntry(modulesList, idField, entriesField, sectionOfField, "SacrificeBomb", "Explosion", "Hurt Teammates", false);
                    SetPatpackEntry(modulesList, idField, entriesField, sectionOfField, "FasterStaminaRegen", "General", "Enabled", true);
                    SetPatpackEntry(modulesList, idField, entriesField, sectionOfField, "ValuablesInEveryRoom", "General", "Enabled", false);
                    SetPatpackEntry(modulesList, idField, entriesField, sectionOfField, "ExtractionNoHeightLimit", "General", "Enabled", false);

                    // GamblePriceMultiplier.Value is a float, so SetPatpackEntry is called with T
                    // = float and will only update an entry that is a ConfigEntry<float>.
                    SetPatpackEntry(modulesList, idField, entriesField, sectionOfField, "MultiplierCart", "Shop", "Price Multiplier", GamblePriceMultiplier.Value);

                    PatpackPresetApplied.Value = true;
                    ForceReapplyPreset.Value = false;
                    // The preset already turns Sacrifice Bomb off, so this flag is also set here;
                    // that keeps the migration branch below from running again.
                    SacrificeDefaultOffApplied.Value = true;
                    changed = true;
                    Log.LogInfo("Applied curated Patpack defaults (LastStand/Stamina ON, SacrificeBomb/CartCrush/Valuables/NoHeight OFF, Multiplier Price 1.5x).");
                }
                else if (!SacrificeDefaultOffApplied.Value)
                {
                    SetPatpackEntry(modulesList, idField, entriesField, sectionOfField, "SacrificeBomb", "General", "Enabled", false);
                    SacrificeDefaultOffApplied.Value = true;
                    changed = true;
                    Log.LogInfo("Migrated Patpack SacrificeBomb default -> OFF.");
                }

                var patInst = PatpackInstanceField != null ? PatpackInstanceField.GetValue(null) as Patpack.PatpackPlugin : null;

                // Both config files are saved only when something was written, so a normal startup
                // does not rewrite them.
                if (changed)
                {
                    if (patInst != null && patInst.Config != null)
                    {
                        patInst.Config.Save();
                    }
                    Config.Save();
                }

                // The loop runs backwards because RemoveAt shifts every later element down by one;
                // a forward loop would skip the module that follows a removed one.
                for (int i = modulesList.Count - 1; i >= 0; i--)
                {
                    var mod = modulesList[i];
                    var id = idField != null ? idField.GetValue(mod) as string : null;
                    if (id == "ShrinkCart")
                    {
                        modulesList.RemoveAt(i);
                    }
                    else if (id == "MultiplierCart" && entriesField != null)
                    {
                        var entries = entriesField.GetValue(mod) as List<ConfigEntryBase>;
                        if (entries != null)
                        {
                            // Removes the two MultiplierCart value settings from the module's
                            // entry list. ExposePatpackInRepoConfig leaves out the same two keys
                            // when it unhides entries.
                            entries.RemoveAll(e => e.Definition.Key == "Value Multiplier" || e.Definition.Key == "Keep Bonus After Removal");
                        }
                    }
                }
                ExposePatpackInRepoConfig(patInst);
            }
            catch (Exception ex)
            {
                Log.LogWarning("TakeOverPatpack warning: " + ex);
            }
        }

        /// <summary>
        /// Goes through every entry in Patpack's ConfigFile and replaces each hide-marker tag with
        /// an empty string, in the Tags array it reads, so the REPOConfig menu no longer skips
        /// those entries. Shrink Cart sections and the two removed Multiplier Cart keys are left
        /// untouched so they stay hidden. patched counts replaced tags, not entries.
        /// </summary>
        private static void ExposePatpackInRepoConfig(Patpack.PatpackPlugin patInst)
        {
            if (patInst == null || patInst.Config == null)
            {
                return;
            }

            int patched = 0;
            foreach (var kvp in patInst.Config)
            {
                var def = kvp.Key;
                var entry = kvp.Value;
                if (def == null || entry == null) continue;

                string section = def.Section ?? string.Empty;
                string key = def.Key ?? string.Empty;

                // Section prefixes are compared ignoring case, but the key names must match
                // exactly.
                bool isShrinkCart = section.StartsWith("Shrink Cart", StringComparison.OrdinalIgnoreCase);
                bool isMultiplierOther = section.StartsWith("Multiplier Cart", StringComparison.OrdinalIgnoreCase) &&
                    (key == "Value Multiplier" || key == "Keep Bonus After Removal");
                if (isShrinkCart || isMultiplierOther)
                {
                    continue;
                }

                // An entry with no description or no tags has nothing to unhide.
                if (entry.Description == null || entry.Description.Tags == null)
                {
                    continue;
                }

                var tags = entry.Description.Tags;
                for (int i = 0; i < tags.Length; i++)
                {
                    var tag = tags[i] as string;
                    if (tag == "HideREPOConfig" || tag == "HideFromREPOConfig")
                    {
                        tags[i] = string.Empty;
                        patched++;
                    }
                }
            }

            if (patched > 0)
            {
                Log.LogInfo("Exposed " + patched + " Patpack config entries inside REPOConfig (Mods menu).");
            }
        }

        /// <summary>
        /// Finds a module whose Id equals moduleId, then finds the entry whose section in that
        /// module's SectionOf map equals section and whose key equals key. The value is set only if
        /// the entry is exactly a ConfigEntry&lt;T&gt;, so passing an int for a float entry changes
        /// nothing. It returns after the first set, or as soon as a matching module lacks its
        /// lists.
        /// </summary>
        private static void SetPatpackEntry<T>(System.Collections.IList modules, FieldInfo idField, FieldInfo entriesField, FieldInfo sectionOfField, string moduleId, string section, string key, T val)
        {
            if (idField == null || entriesField == null || sectionOfField == null) return;
            for (int i = 0; i < modules.Count; i++)
            {
                var mod = modules[i];
                var id = idField.GetValue(mod) as string;
                if (id != moduleId) continue;
                var entries = entriesField.GetValue(mod) as List<ConfigEntryBase>;
                var sectionOf = sectionOfField.GetValue(mod) as Dictionary<ConfigEntryBase, string>;
                if (entries == null || sectionOf == null) return;

                foreach (var entry in entries)
                {
                    // The section is taken from the module's own SectionOf map, not from
                    // entry.Definition.Section, so the names given must match the module's section
                    // labels.
                    if (sectionOf.TryGetValue(entry, out string sec) && sec == section && entry.Definition.Key == key)
                    {
                        var typed = entry as ConfigEntry<T>;
                        if (typed != null)
                        {
                            typed.Value = val;
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Works directly on REPOLib's private pending and registered item lists. It drops the
        /// shrink cart item, then renames the multiplier cart and sets its shop price range to the
        /// medium cart's range times the configured multiplier.
        /// </summary>
        private void ApplyGambleItemSettings()
        {
            try
            {
                var itemsToRegisterField = AccessTools.Field(typeof(Items), "_itemsToRegister");
                var itemsRegisteredField = AccessTools.Field(typeof(Items), "_itemsRegistered");
                var itemsToRegister = itemsToRegisterField != null ? itemsToRegisterField.GetValue(null) as List<Item> : null;
                var itemsRegistered = itemsRegisteredField != null ? itemsRegisteredField.GetValue(null) as List<Item> : null;

                if (itemsToRegister != null)
                {
                    itemsToRegister.RemoveAll(it => it != null && it.name == "Item Cart Shrink");
                }
                if (itemsRegistered != null)
                {
                    foreach (var it in itemsRegistered)
                    {
                        if (it != null && it.name == "Item Cart Shrink")
                        {
                            // The shrink cart Item object is disabled and its shop quota set to
                            // zero before it is removed from the list, so any other holder of the
                            // same Item sees it as out of the shop.
                            it.disabled = true;
                            it.maxAmountInShop = 0;
                        }
                    }
                    itemsRegistered.RemoveAll(it => it != null && it.name == "Item Cart Shrink");
                }

                var multiItem = FindRegisteredItem("Item Cart Multiplier");
                var mediumPrefab = Resources.Load<GameObject>("Items/Item Cart Medium");
                if (multiItem != null)
                {
                    multiItem.itemName = "Gamble C.A.R.T.";
                    multiItem.description = "50/50 gamble cart! First entry rolls 0.001x to 100x value permanently (0.1% 100x jackpot). Items shrink permanently.";
                    if (mediumPrefab != null)
                    {
                        var mediumAttrs = mediumPrefab.GetComponent<ItemAttributes>();
                        if (mediumAttrs != null && mediumAttrs.item != null && mediumAttrs.item.value != null && multiItem.value != null)
                        {
                            // The multiplier is kept at 0.1 or above. For example, with a medium
                            // cart range of 100–200 and a multiplier of 1.5, valueMin becomes 150
                            // and valueMax becomes 300.
                            float mult = Mathf.Max(0.1f, GamblePriceMultiplier.Value);
                            multiItem.value.valueMin = Mathf.Round(mediumAttrs.item.value.valueMin * mult);
                            multiItem.value.valueMax = Mathf.Round(mediumAttrs.item.value.valueMax * mult);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning("ApplyGambleItemSettings warning: " + ex);
            }
        }

        /// <summary>
        /// Looks an item up by its internal name in three places, in order. First the game's
        /// StatsManager itemDictionary, which exists only once StatsManager is alive. Then
        /// REPOLib's pending list and then Items.RegisteredItems, both matched by object name.
        /// Returns null if none of them has the item.
        /// </summary>
        internal static Item FindRegisteredItem(string internalName)
        {
            if (StatsManager.instance != null && StatsManager.instance.itemDictionary != null &&
                StatsManager.instance.itemDictionary.TryGetValue(internalName, out var it0) && it0 != null)
            {
                return it0;
            }

            var itemsToRegisterField = AccessTools.Field(typeof(Items), "_itemsToRegister");
            var itemsToReg = itemsToRegisterField != null ? itemsToRegisterField.GetValue(null) as List<Item> : null;
            if (itemsToReg != null)
            {
                foreach (var it in itemsToReg)
                {
                    if (it != null && it.name == internalName) return it;
                }
            }

            foreach (var it in Items.RegisteredItems)
            {
                if (it != null && it.name == internalName) return it;
            }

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
        /// Patches Patpack's AddOpenButton with the Prefix_SkipPatpackOpenButton method from
        /// Patches. If either method cannot be found, nothing is patched and nothing is logged.
        /// </summary>
        private void InstallPatpackMenuPatch()
        {
            try
            {
                var menuType = typeof(Patpack.PatpackPlugin).Assembly.GetType("Patpack.PatpackMenu");
                var addButtonMethod = menuType != null ? AccessTools.Method(menuType, "AddOpenButton") : null;
                var prefix = AccessTools.Method(typeof(Patches), "Prefix_SkipPatpackOpenButton");

                if (addButtonMethod != null && prefix != null)
                {
                    _harmony.Patch(addButtonMethod, prefix: new HarmonyMethod(prefix));
                    Log.LogInfo("Hid standalone Patpack menu button (Patpack configs now live in REPOConfig Mods menu).");
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning("InstallPatpackMenuPatch warning: " + ex);
            }
        }

        /// <summary>
        /// suffixes and names are parallel arrays, and index i is tier i, so their order must
        /// follow the tier numbers used by PlayTierSoundLocal and TierClips. Each clip is loaded
        /// inside its own try, so one bad resource does not stop the others from loading.
        /// </summary>
        private void LoadAllEmbeddedAudioClips()
        {
            string[] suffixes = new string[]
            {
                "sfx_tier0_adrenaline.wav.gz",
                "sfx_tier1_bust.wav.gz",
                "sfx_tier2_common.wav.gz",
                "sfx_tier3_rare.wav.gz",
                "sfx_tier4_ultrarare.wav.gz",
                "sfx_tier5_jackpot.wav.gz"
            };
            string[] names = new string[]
            {
                "GambleCart_Tier0_Adrenaline",
                "GambleCart_Tier1_Bust",
                "GambleCart_Tier2_Common",
                "GambleCart_Tier3_Rare",
                "GambleCart_Tier4_UltraRare",
                "GambleCart_Tier5_Jackpot100x"
            };

            int loadedCount = 0;
            for (int i = 0; i < suffixes.Length; i++)
            {
                try
                {
                    byte[] gzBytes = ReadEmbeddedResource(suffixes[i]);
                    if (gzBytes == null || gzBytes.Length == 0)
                    {
                        Log.LogWarning("Embedded audio missing: " + suffixes[i]);
                        continue;
                    }

                    byte[] wav = DecompressGzip(gzBytes);
                    var clip = DecodePcm16Wav(wav, names[i]);
                    if (clip != null)
                    {
                        TierClips[i] = clip;
                        loadedCount++;
                    }
                }
                catch (Exception ex)
                {
                    Log.LogWarning("Failed loading audio " + suffixes[i] + ": " + ex.Message);
                }
            }
            Log.LogInfo("Loaded " + loadedCount + "/6 embedded Gamble Cart SFX clips cleanly in memory.");
        }

        /// <summary>
        /// Decompresses in 16 KB blocks until GZipStream.Read returns 0, then returns the collected
        /// bytes.
        /// </summary>
        private static byte[] DecompressGzip(byte[] gzBytes)
        {
            using (var ms = new MemoryStream(gzBytes))
            using (var gzip = new GZipStream(ms, CompressionMode.Decompress))
            using (var outMs = new MemoryStream())
            {
                byte[] buffer = new byte[16384];
                int n;
                while ((n = gzip.Read(buffer, 0, buffer.Length)) > 0)
                {
                    outMs.Write(buffer, 0, n);
                }
                return outMs.ToArray();
            }
        }

        /// <summary>
        /// Builds an AudioClip from 16-bit PCM WAV bytes. Channels and sample rate are read at
        /// fixed header offsets 22 and 24. Chunks are then walked from offset 12 until the
        /// sample-data chunk is found. Returns null for input shorter than 44 bytes, a non-positive
        /// channel count or sample rate, or no usable data chunk.
        /// </summary>
        private static AudioClip DecodePcm16Wav(byte[] wav, string clipName)
        {
            if (wav == null || wav.Length < 44) return null;
            int channels = BitConverter.ToInt16(wav, 22);
            int sampleRate = BitConverter.ToInt32(wav, 24);
            if (channels <= 0 || sampleRate <= 0) return null;

            int pos = 12;
            int dataStart = -1;
            int dataLen = 0;
            while (pos + 8 <= wav.Length)
            {
                int chunkId = BitConverter.ToInt32(wav, pos);
                int chunkSize = BitConverter.ToInt32(wav, pos + 4);
                // The chunk whose id equals this constant is treated as the sample data, and its
                // payload starts right after the 8-byte chunk header.
                if (chunkId == 0x61746164)
                {
                    dataStart = pos + 8;
                    // The length is cut to the bytes actually present, so a header claiming more
                    // data than the file holds cannot read past the end of the array.
                    dataLen = Math.Min(chunkSize, wav.Length - dataStart);
                    break;
                }
                // Chunk bodies are padded to an even length. For example, a 17-byte chunk advances
                // the position by 8 + 17 + 1 = 26.
                pos += 8 + chunkSize + (chunkSize & 1);
            }
            if (dataStart < 0 || dataLen <= 0) return null;

            // Two bytes make one sample, and an odd trailing byte is dropped. For example, 88200
            // data bytes in stereo give 44100 samples, which is 22050 frames.
            int sampleCount = dataLen / 2;
            int frames = sampleCount / channels;
            float[] floats = new float[sampleCount];

            for (int i = 0; i < sampleCount; i++)
            {
                short s = BitConverter.ToInt16(wav, dataStart + i * 2);
                // Dividing by 32768 maps -32768 to -1.0 and 32767 to just under 1.0, the range
                // AudioClip.SetData expects.
                floats[i] = s / 32768f;
            }

            AudioClip clip = AudioClip.Create(clipName, frames, channels, sampleRate, false);
            clip.SetData(floats, 0);
            return clip;
        }

        /// <summary>
        /// Returns the bytes of the first manifest resource whose name ends with the suffix,
        /// ignoring case, or null if none matches. The read loop repeats because Stream.Read may
        /// return fewer bytes than requested.
        /// </summary>
        internal static byte[] ReadEmbeddedResource(string suffix)
        {
            var asm = Assembly.GetExecutingAssembly();
            var names = asm.GetManifestResourceNames();
            for (int i = 0; i < names.Length; i++)
            {
                if (names[i].EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                {
                    using (var stream = asm.GetManifestResourceStream(names[i]))
                    {
                        if (stream == null) return null;
                        byte[] data = new byte[stream.Length];
                        int total = 0;
                        while (total < data.Length)
                        {
                            int n = stream.Read(data, total, data.Length - total);
                            if (n <= 0) break;
                            total += n;
                        }
                        return data;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Entry point for a roll. GambleLuckManager.HostRecordRoll runs first so the event can
        /// carry the updated luck, rolled and jackpot totals. In multiplayer, with a valid ViewID,
        /// event 178 goes to ReceiverGroup.All, which includes the sender, so the host also applies
        /// the roll through OnPhotonEvent. Otherwise the roll is applied directly; this covers
        /// singleplayer and valuables with no view.
        /// </summary>
        internal static void ApplyAndBroadcastGambleRoll(ValuableObject valuable, float mult, float oldCurrent, float newOrig, float newCurrent, int tier, int luckDelta, Vector3 cartPos)
        {
            if (valuable == null) return;
            RolledValuables.Add(valuable.GetInstanceID());

            GambleLuckManager.HostRecordRoll(tier, luckDelta, out int newLuck, out int newRolled, out int newJackpots);

            var pv = valuable.GetComponent<PhotonView>();
            if (SemiFunc.IsMultiplayer() && pv != null && pv.ViewID > 0)
            {
                // The 12 values are in a fixed order that OnPhotonEvent reads back by index. Any
                // change here must be made there as well.
                object[] content = new object[]
                {
                    pv.ViewID, newOrig, newCurrent, mult, tier,
                    cartPos.x, cartPos.y, cartPos.z,
                    newLuck, newRolled, newJackpots, oldCurrent
                };
                RaiseEventOptions options = new RaiseEventOptions { Receivers = ReceiverGroup.All };
                PhotonNetwork.RaiseEvent(GambleValueEventCode, content, options, SendOptions.SendReliable);
            }
            else
            {
                ApplyRollResultLocal(valuable, oldCurrent, newOrig, newCurrent, mult, tier, cartPos, newLuck, newRolled, newJackpots);
            }
        }

        /// <summary>
        /// Sub-code 0 of event 179 tells every client to run GambleLuckManager.ResetLocal; in
        /// singleplayer it is called directly.
        /// </summary>
        internal static void BroadcastLevelReset()
        {
            if (SemiFunc.IsMultiplayer())
            {
                object[] content = new object[] { (byte)0 };
                RaiseEventOptions options = new RaiseEventOptions { Receivers = ReceiverGroup.All };
                PhotonNetwork.RaiseEvent(GambleLuckEventCode, content, options, SendOptions.SendReliable);
            }
            else
            {
                GambleLuckManager.ResetLocal();
            }
        }

        /// <summary>
        /// Sub-code 1 of event 179 carries the extraction token results. A null rarities array is
        /// replaced with an empty one so the payload and the local call always get an array.
        /// </summary>
        internal static void BroadcastExtractedTokens(byte[] rarities, int finalLuck, int rolledCount, int fullChunks, int curveChancePct, int curveHit, int fixedGoldCount)
        {
            byte[] safeRarities = rarities ?? new byte[0];
            if (SemiFunc.IsMultiplayer())
            {
                object[] content = new object[] { (byte)1, safeRarities, finalLuck, rolledCount, fullChunks, curveChancePct, curveHit, fixedGoldCount };
                RaiseEventOptions options = new RaiseEventOptions { Receivers = ReceiverGroup.All };
                PhotonNetwork.RaiseEvent(GambleLuckEventCode, content, options, SendOptions.SendReliable);
            }
            else
            {
                GambleLuckManager.ApplyExtractedTokensLocal(safeRarities, finalLuck, rolledCount, fullChunks, curveChancePct, curveHit, fixedGoldCount);
            }
        }

        /// <summary>
        /// Handles events 178 and 179 and ignores all other codes. Payload values are unboxed with
        /// direct casts, so a wrong type throws; the try blocks log that as a warning instead of
        /// letting it escape the Photon callback.
        /// </summary>
        private static void OnPhotonEvent(EventData evt)
        {
            if (evt == null) return;

            if (evt.Code == GambleValueEventCode)
            {
                try
                {
                    object[] data = evt.CustomData as object[];
                    // At least 11 values are needed. The 12th value, the old price, is optional.
                    if (data == null || data.Length < 11) return;

                    int viewId = (int)data[0];
                    float newOrig = (float)data[1];
                    float newCurrent = (float)data[2];
                    float mult = (float)data[3];
                    int tier = (int)data[4];
                    Vector3 cartPos = new Vector3((float)data[5], (float)data[6], (float)data[7]);
                    int newLuck = (int)data[8];
                    int newRolled = (int)data[9];
                    int newJackpots = (int)data[10];
                    // When the old price is missing it is rebuilt from the new price and the
                    // multiplier, with the multiplier floored at 0.001 and the result at 1. For
                    // example, newCurrent 500 with mult 2 gives 250.
                    float oldCurrent = data.Length >= 12 ? (float)data[11] : Mathf.Max(1f, Mathf.Round(newCurrent / Mathf.Max(0.001f, mult)));

                    // If this client has no view with that id, v stays null; the sound, HUD and
                    // popup still play, placed at the cart position.
                    var pv = PhotonView.Find(viewId);
                    var v = pv != null ? pv.GetComponent<ValuableObject>() : null;
                    ApplyRollResultLocal(v, oldCurrent, newOrig, newCurrent, mult, tier, cartPos, newLuck, newRolled, newJackpots);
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

                    byte subCode = (byte)data[0];
                    if (subCode == 0)
                    {
                        GambleLuckManager.ResetLocal();
                    }
                    else if (subCode == 1 && data.Length >= 4)
                    {
                        byte[] rarities = data[1] as byte[] ?? new byte[0];
                        int finalLuck = (int)data[2];
                        int rolled = (int)data[3];
                        // Payloads with 4 to 7 values are accepted, and the curve and gold details
                        // then default to zero.
                        int chunks = data.Length >= 8 ? (int)data[4] : 0;
                        int curvePct = data.Length >= 8 ? (int)data[5] : 0;
                        int curveHit = data.Length >= 8 ? (int)data[6] : 0;
                        int curveGold = data.Length >= 8 ? (int)data[7] : 0;
                        GambleLuckManager.ApplyExtractedTokensLocal(rarities, finalLuck, rolled, chunks, curvePct, curveHit, curveGold);
                    }
                }
                catch (Exception ex)
                {
                    Log.LogWarning("OnPhotonEvent (179) error: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Marks the valuable as rolled at once, starts the tier sound, and holds back the value
        /// change and effects until the sound is nearly over. For clips longer than 0.5 s the delay
        /// is the length minus 0.35 s, never below 0.15 s: a 2.0 s clip waits 1.65 s and a 0.6 s
        /// clip waits 0.25 s. Shorter clips, missing clips and a null Instance commit at once.
        /// </summary>
        private static void ApplyRollResultLocal(ValuableObject v, float oldCurrent, float newOrig, float newCurrent, float mult, int tier, Vector3 cartPos, int newLuck, int newRolled, int newJackpots)
        {
            if (v != null)
            {
                RolledValuables.Add(v.GetInstanceID());
            }

            float soundDuration = PlayTierSoundLocal(tier, cartPos);
            float delay = soundDuration > 0.5f ? Mathf.Max(0.15f, soundDuration - 0.35f) : 0f;

            if (Instance != null && delay > 0.05f)
            {
                Instance.StartCoroutine(RevealRollAfterSound(v, oldCurrent, newOrig, newCurrent, mult, tier, cartPos, newLuck, newRolled, newJackpots, delay));
            }
            else
            {
                CommitRollOutcomeVisuals(v, oldCurrent, newOrig, newCurrent, mult, tier, cartPos, newLuck, newRolled, newJackpots);
            }
        }

        /// <summary>
        /// Runs as a coroutine on the plugin instance, so it stops if that component is destroyed
        /// before the wait ends.
        /// </summary>
        private static System.Collections.IEnumerator RevealRollAfterSound(ValuableObject v, float oldCurrent, float newOrig, float newCurrent, float mult, int tier, Vector3 cartPos, int newLuck, int newRolled, int newJackpots, float delay)
        {
            yield return new WaitForSeconds(delay);
            CommitRollOutcomeVisuals(v, oldCurrent, newOrig, newCurrent, mult, tier, cartPos, newLuck, newRolled, newJackpots);
        }

        /// <summary>
        /// Writes the rolled prices into the valuable's private fields and sets dollarValueSet so
        /// the values count as assigned. It then updates the HUD totals, shows the popup and
        /// effects, and logs the outcome. A valuable destroyed during the delay compares equal to
        /// null under Unity's == operator, so the effects fall back to the cart position.
        /// </summary>
        private static void CommitRollOutcomeVisuals(ValuableObject v, float oldCurrent, float newOrig, float newCurrent, float mult, int tier, Vector3 cartPos, int newLuck, int newRolled, int newJackpots)
        {
            if (v != null)
            {
                RolledValuables.Add(v.GetInstanceID());
                if (ValuableOrigField != null)
                {
                    ValuableOrigField.SetValue(v, newOrig);
                }
                if (ValuableCurrField != null)
                {
                    ValuableCurrField.SetValue(v, newCurrent);
                }
                if (ValuableSetField != null)
                {
                    ValuableSetField.SetValue(v, true);
                }
            }

            GambleLuckManager.SyncHudDisplay(newLuck, newRolled, newJackpots);

            if (EnableRollPopupsAndVfx.Value)
            {
                Vector3 displayPos = (v != null) ? v.transform.position : cartPos;
                // The popup is lifted 0.25 units so it appears above the item rather than inside
                // it.
                GambleFloatingValuePopup.Spawn(displayPos + Vector3.up * 0.25f, oldCurrent, newCurrent, mult, tier);
                GambleRollVfx.PlayOutcomeEffect(v, displayPos, cartPos, tier);
            }

            // Tier 5 is the 100x jackpot and gets its own log line.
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
        /// Plays a tier clip from a temporary GameObject at worldPos, which is destroyed 0.5 s
        /// after the clip ends. Returns the clip length so ApplyRollResultLocal can time the
        /// reveal. Returns 0 when the tier is outside 0–5 or its clip is missing.
        /// </summary>
        internal static float PlayTierSoundLocal(int tier, Vector3 worldPos)
        {
            if (tier < 0 || tier >= TierClips.Length) return 0f;
            var clip = TierClips[tier];
            if (clip == null) return 0f;

            var go = new GameObject($"GambleCart_Tier{tier}_SFX");
            go.transform.position = worldPos;
            var source = go.AddComponent<AudioSource>();
            source.clip = clip;
            source.loop = false;

            // The jackpot is fully 2D (spatialBlend 0), so every listener hears it at the same
            // level. The other tiers are 85% 3D, with linear falloff between 4 and 30 metres.
            if (tier == 5)
            {
                source.spatialBlend = 0f;
                float db = Mathf.Clamp(JackpotSfxVolumeDb.Value, -30f, 6f);
                source.volume = Mathf.Pow(10f, db / 20f);
            }
            else
            {
                source.spatialBlend = 0.85f;
                source.minDistance = 4f;
                source.maxDistance = 30f;
                source.rolloffMode = AudioRolloffMode.Linear;
                float db = Mathf.Clamp(GambleTierSfxVolumeDb.Value, -30f, 6f);
                source.volume = Mathf.Pow(10f, db / 20f);
            }

            // Routes the source through the game's sound master mixer group when it exists, so the
            // game's own sound settings apply to it.
            if (AudioManager.instance != null && AudioManager.instance.SoundMasterGroup != null)
            {
                source.outputAudioMixerGroup = AudioManager.instance.SoundMasterGroup;
            }

            source.Play();
            UnityEngine.Object.Destroy(go, clip.length + 0.5f);
            return clip.length;
        }

        /// <summary>
        /// Spawns the multiplier cart item for testing. It goes 2 m in front of the local player
        /// and 0.6 m up, turned to face the player. Without a player it goes 1 m below the truck
        /// screen text, and without either at the world origin.
        /// </summary>
        internal static void TrySpawnGambleCartNearPlayer()
        {
            var item = FindRegisteredItem("Item Cart Multiplier");
            if (item == null)
            {
                Log.LogWarning("Cannot spawn Gamble Cart: Item Cart Multiplier not found.");
                return;
            }

            Vector3 spawnPos = Vector3.zero;
            Quaternion spawnRot = Quaternion.identity;

            if (PlayerAvatar.instance != null)
            {
                var player = PlayerAvatar.instance.transform;
                spawnPos = player.position + player.forward * 2.0f + Vector3.up * 0.6f;
                spawnRot = Quaternion.LookRotation(-player.forward, Vector3.up);
            }
            else if (TruckScreenText.instance != null)
            {
                var truck = TruckScreenText.instance.transform;
                spawnPos = truck.position + Vector3.down * 1.0f;
            }

            var spawned = Items.SpawnItem(item, spawnPos, spawnRot);
            Log.LogInfo("Spawned test Gamble Cart at " + spawnPos + " -> " + (spawned != null ? spawned.name : "null"));
        }

        /// <summary>
        /// Maps an item's original mass to a target scale factor, heavier items shrinking more.
        /// Thresholds are checked from the top, and the first one met wins; each 0.5 step down in
        /// mass adds 0.05. For example, mass 3.2 gives 0.55, mass 5.0 or more gives 0.35, and
        /// anything below 1.0, including NaN, gives 0.80.
        /// </summary>
        internal static float GetMassScaleTarget(float massOriginal)
        {
            if (massOriginal >= 5.0f) { return 0.35f; }
            if (massOriginal >= 4.5f) { return 0.40f; }
            if (massOriginal >= 4.0f) { return 0.45f; }
            if (massOriginal >= 3.5f) { return 0.50f; }
            if (massOriginal >= 3.0f) { return 0.55f; }
            if (massOriginal >= 2.5f) { return 0.60f; }
            if (massOriginal >= 2.0f) { return 0.65f; }
            if (massOriginal >= 1.5f) { return 0.70f; }
            if (massOriginal >= 1.0f) { return 0.75f; }
            return 0.80f;
        }
    }
}
