/*
 * Watches each frame whether the local player is the last one alive among several players. When
 * that first happens in a level and 8_LastStand_SoloWin is enabled, solo win starts: movement
 * speed, jump force, extra jumps, grab strength, grab range and throw strength are raised by their
 * multipliers, health regenerates until 100% of max health has been restored in total, damage
 * taken is cut (SoloWinLastStandPatches) and a banner shows at the top of the screen. The game
 * values are written back when it ends, when the local player dies or ResetForNewLevel runs.
 */
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GambleCartPack
{
    public class SoloWinLastStandManager : MonoBehaviour
    {
        private static readonly AccessTools.FieldRef<PlayerController, float> MoveSpeedRef = AccessTools.FieldRefAccess<PlayerController, float>("MoveSpeed");
        private static readonly AccessTools.FieldRef<PlayerController, float> JumpForceRef = AccessTools.FieldRefAccess<PlayerController, float>("JumpForce");
        private static readonly AccessTools.FieldRef<PlayerController, int> JumpExtraRef = AccessTools.FieldRefAccess<PlayerController, int>("JumpExtra");
        private static readonly AccessTools.FieldRef<PhysGrabber, float> GrabStrengthRef = AccessTools.FieldRefAccess<PhysGrabber, float>("grabStrength");
        private static readonly AccessTools.FieldRef<PhysGrabber, float> GrabRangeRef = AccessTools.FieldRefAccess<PhysGrabber, float>("grabRange");
        private static readonly AccessTools.FieldRef<PhysGrabber, float> ThrowStrengthRef = AccessTools.FieldRefAccess<PhysGrabber, float>("throwStrength");
        private static readonly FieldInfo AvatarDisabledField = AccessTools.Field(typeof(PlayerAvatar), "isDisabled");
        private static readonly FieldInfo HealthField = AccessTools.Field(typeof(PlayerHealth), "health");
        private static readonly FieldInfo MaxHealthField = AccessTools.Field(typeof(PlayerHealth), "maxHealth");

        /// <summary>True while solo win is on; the damage patch reads it.</summary>
        internal static bool Active { get; private set; }
        /// <summary>Solo win starts at most once per level; ResetForNewLevel clears this.</summary>
        private static bool _startedThisLevel;

        private static PlayerAvatar _player;
        private static PlayerController _controller;
        private static PhysGrabber _grabber;
        private static float _baseMoveSpeed, _baseJumpForce, _baseGrabStrength, _baseGrabRange, _baseThrowStrength;
        private static int _baseJumpExtra;

        /// <summary>Whole health points restored so far, and the fraction not yet given.</summary>
        private static int _healedTotal;
        private static float _healCarry;

        private static GameObject _bannerObj;

        private void Update()
        {
            if (!Active)
            {
                if (!_startedThisLevel && Plugin.LastStandEnabled.Value && IsLocalPlayerLastAlive())
                {
                    Begin();
                }
                return;
            }

            if (_player == null || IsDisabled(_player))
            {
                End();
                return;
            }

            RegenTick();
        }

        internal static void ResetForNewLevel()
        {
            End();
            _startedThisLevel = false;
            _healedTotal = 0;
            _healCarry = 0f;
        }

        /// <summary>
        /// True when there are at least two players, the local one is alive and every other one
        /// is disabled.
        /// </summary>
        private static bool IsLocalPlayerLastAlive()
        {
            PlayerAvatar local = PlayerAvatar.instance;
            var players = SemiFunc.PlayerGetAll();
            if (local == null || IsDisabled(local) || players == null || players.Count < 2) return false;
            for (int i = 0; i < players.Count; i++)
            {
                if (players[i] != null && players[i] != local && !IsDisabled(players[i])) return false;
            }
            return true;
        }

        private static bool IsDisabled(PlayerAvatar pa)
        {
            return AvatarDisabledField != null && (bool)AvatarDisabledField.GetValue(pa);
        }

        private static void Begin()
        {
            Active = true;
            _startedThisLevel = true;
            _player = PlayerAvatar.instance;
            _controller = PlayerController.instance;
            _grabber = _player.physGrabber;
            _healedTotal = 0;
            _healCarry = 0f;

            if (_controller != null)
            {
                _baseMoveSpeed = MoveSpeedRef(_controller);
                _baseJumpForce = JumpForceRef(_controller);
                _baseJumpExtra = JumpExtraRef(_controller);
                MoveSpeedRef(_controller) = _baseMoveSpeed * Plugin.LastStandSpeedMultiplier.Value;
                JumpForceRef(_controller) = _baseJumpForce * Plugin.LastStandJumpMultiplier.Value;
                JumpExtraRef(_controller) = _baseJumpExtra + Plugin.LastStandExtraJumps.Value;
            }

            if (_grabber != null)
            {
                _baseGrabStrength = GrabStrengthRef(_grabber);
                _baseGrabRange = GrabRangeRef(_grabber);
                _baseThrowStrength = ThrowStrengthRef(_grabber);
                GrabStrengthRef(_grabber) = _baseGrabStrength * Plugin.LastStandStrengthMultiplier.Value;
                GrabRangeRef(_grabber) = _baseGrabRange * Plugin.LastStandRangeMultiplier.Value;
                ThrowStrengthRef(_grabber) = _baseThrowStrength * Plugin.LastStandThrowMultiplier.Value;
            }

            if (Plugin.LastStandShowBanner.Value)
            {
                ShowBanner();
            }

            Plugin.Log.LogInfo("[SoloWin] Last player standing: solo win buffs on.");
        }

        /// <summary>
        /// Writes the captured game values back and hides the banner; does nothing when solo win
        /// is not on.
        /// </summary>
        private static void End()
        {
            if (!Active) return;
            Active = false;

            if (_controller != null)
            {
                MoveSpeedRef(_controller) = _baseMoveSpeed;
                JumpForceRef(_controller) = _baseJumpForce;
                JumpExtraRef(_controller) = _baseJumpExtra;
            }

            if (_grabber != null)
            {
                GrabStrengthRef(_grabber) = _baseGrabStrength;
                GrabRangeRef(_grabber) = _baseGrabRange;
                ThrowStrengthRef(_grabber) = _baseThrowStrength;
            }

            if (_bannerObj != null) _bannerObj.SetActive(false);
            _player = null;
            _controller = null;
            _grabber = null;
        }

        /// <summary>
        /// Heals whole points at the configured rate while the player is hurt, stopping once the
        /// points restored since solo win began reach the player's max health.
        /// </summary>
        private static void RegenTick()
        {
            PlayerHealth ph = _player.playerHealth;
            if (ph == null || HealthField == null || MaxHealthField == null) return;
            int hp = (int)HealthField.GetValue(ph);
            int maxHp = (int)MaxHealthField.GetValue(ph);
            if (hp <= 0 || hp >= maxHp || _healedTotal >= maxHp) return;

            _healCarry += Mathf.Max(0f, Plugin.LastStandHealthRegenPerSecond.Value) * Time.deltaTime;
            int amount = Mathf.Min(Mathf.FloorToInt(_healCarry), Mathf.Min(maxHp - _healedTotal, maxHp - hp));
            if (amount <= 0) return;
            _healCarry -= amount;
            _healedTotal += amount;
            ph.HealOther(amount, effect: false);
        }

        private static void ShowBanner()
        {
            if (_bannerObj == null)
            {
                _bannerObj = new GameObject("SoloWinBannerCanvas");
                DontDestroyOnLoad(_bannerObj);
                Canvas canvas = _bannerObj.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                canvas.sortingOrder = 70;
                CanvasScaler scaler = _bannerObj.AddComponent<CanvasScaler>();
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                scaler.referenceResolution = new Vector2(1920f, 1080f);

                GameObject textObj = new GameObject("SoloWinBanner");
                textObj.transform.SetParent(_bannerObj.transform, false);
                RectTransform rect = textObj.AddComponent<RectTransform>();
                rect.anchorMin = new Vector2(0.5f, 1f);
                rect.anchorMax = new Vector2(0.5f, 1f);
                rect.pivot = new Vector2(0.5f, 1f);
                rect.anchoredPosition = new Vector2(0f, -40f);
                rect.sizeDelta = new Vector2(900f, 70f);

                TextMeshProUGUI tmp = textObj.AddComponent<TextMeshProUGUI>();
                TextMeshProUGUI source = HaulUI.instance != null ? HaulUI.instance.GetComponent<TextMeshProUGUI>() : null;
                if (source != null)
                {
                    tmp.font = source.font;
                    tmp.fontSharedMaterial = source.fontSharedMaterial;
                }
                tmp.alignment = TextAlignmentOptions.Center;
                tmp.fontSize = 40f;
                tmp.raycastTarget = false;
                tmp.text = "<color=#FFD54F><b>SOLO WIN</b></color>  <size=26><color=#B0BEC5>LAST STAND</color></size>";
            }
            _bannerObj.SetActive(true);
        }
    }
}
