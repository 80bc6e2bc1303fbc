/*
 * Shows a timed settlement banner for gamble results by holding back the result screen's door
 * close. PreparePreArmSequence must be called first to store the won coin rarities and roll
 * figures and arm the hold. InterceptCloseDoor is then polled with the result screen: it starts
 * the sequence once the screen's state timer has run out and advances it on each later call until
 * it ends or the player presses Interact. RenderFrame works out everything shown from elapsed
 * seconds: a pop-in, a counting phase up to 1.05s, a chance phase up to 2.25s, then the verdict,
 * fading out over the last 0.3s of 3.6s. All state is static, so one banner runs at a time, and
 * its overlay canvas is built once and kept across scene loads.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GambleCartPack
{
    /// <summary>
    /// Settlement sequence shown over the result screen: rolling stats -> animated
    /// luck/probability -> coin verdict.
    /// </summary>
    internal static class GambleSettlementBannerUI
    {
        /// <summary>
        /// Seconds from BeginSequence until the sequence ends by itself; RenderFrame also times its
        /// fade-out from this, starting 0.3s before it.
        /// </summary>
        private const float TotalSequenceDuration = 3.6f;

        /// <summary>
        /// Built once by EnsureCreated and shown only while a sequence runs; the panel, group and
        /// text fields below are its children and stay null until then, which RenderFrame checks
        /// through the text fields.
        /// </summary>
        private static GameObject _canvasObj;
        private static RectTransform _panelRect;
        private static CanvasGroup _cg;
        private static TextMeshProUGUI _titleTmp;
        private static TextMeshProUGUI _bodyTmp;

        /// <summary>Rarities of the won coins (length == count actually won).</summary>
        private static byte[] _rarities;
        /// <summary>
        /// Roll figures stored by PreparePreArmSequence and only read for display; the luck counter
        /// eases from 100 to _finalLuck, and _fixedGoldCount is shown only when above zero.
        /// </summary>
        private static int _finalLuck;
        private static int _rolledCount;
        private static int _fullChunks;
        private static int _curveChancePct;
        private static int _curveHit;
        private static int _fixedGoldCount;

        /// <summary>
        /// Arms the banner for the next door close. It stores the figures and turns a null rarity
        /// array into an empty one, so RenderFrame can count it and report no coins. It also resets
        /// the timing state so a fresh sequence starts on the next InterceptCloseDoor call.
        /// </summary>
        internal static void PreparePreArmSequence(byte[] rarities, int finalLuck, int rolledCount, int fullChunks, int curveChancePct, int curveHit, int fixedGoldCount)
        {
            _rarities = rarities ?? new byte[0];
            _finalLuck = finalLuck;
            _rolledCount = rolledCount;
            _fullChunks = fullChunks;
            _curveChancePct = curveChancePct;
            _curveHit = curveHit;
            _fixedGoldCount = fixedGoldCount;

            _hasPending = true;
            _sequenceActive = false;
            _sequenceDone = false;
            _elapsed = 0f;
            _phase = -1;
            _lastTickSoundTime = -1f;
        }

        // ---------------- Pre-arm controlled sequence ----------------
        private static bool _hasPending;
        /// <summary>
        /// _sequenceActive is true between BeginSequence and FinishSequence, while _hasPending
        /// alone decides whether a running sequence still holds the door.
        /// </summary>
        private static bool _sequenceActive;
        private static bool _sequenceDone;
        /// <summary>
        /// Sequence clock in seconds, advanced by Time.deltaTime in UpdateSequence.
        /// </summary>
        private static float _elapsed;
        /// <summary>
        /// Sequence time at which the last counting tick sound played.
        /// </summary>
        private static float _lastTickSoundTime;
        /// <summary>
        /// -1 after arming, 0 once begun, 1 after the chance-phase shake and 2 after the verdict
        /// burst; the one-shot effects check it so each fires once.
        /// </summary>
        private static int _phase;
        /// <summary>
        /// Kept from BeginSequence so RenderFrame and TriggerVerdictBurst can play sounds and
        /// shakes on the result screen.
        /// </summary>
        private static ResultScreenUI _resultUi;

        /// <summary>
        /// Returns true when the door close may go ahead, and false while the banner holds it. Once
        /// the sequence finishes, _hasPending is cleared, so the finishing call and every later
        /// one pass.
        /// </summary>
        internal static bool InterceptCloseDoor(ResultScreenUI ui)
        {
            if (!_hasPending || _sequenceDone || ui == null)
            {
                return true;
            }

            // The result screen's own state timer is read through reflection; when no field was
            // found it counts as 0, so the banner starts straight away.
            float stateTimer = Plugin.ResultStateTimerField != null ? (float)Plugin.ResultStateTimerField.GetValue(ui) : 0f;
            // Until the screen's timer has run down, the close passes unchanged and the banner
            // waits for a later call.
            if (!_sequenceActive && stateTimer > 0f)
            {
                return true;
            }

            if (!_sequenceActive)
            {
                // First held call: the banner appears and the close is blocked.
                BeginSequence(ui);
                return false;
            }

            UpdateSequence(ui);
            // FinishSequence clears _hasPending, so the call that ends the sequence returns true
            // and the close proceeds in that same call.
            return !_hasPending;
        }

        /// <summary>
        /// Shows the banner at alpha 0 with the clock reset, then plays an opening shake, arm sound
        /// and token trail on the result screen.
        /// </summary>
        private static void BeginSequence(ResultScreenUI ui)
        {
            EnsureCreated();
            _resultUi = ui;
            _sequenceActive = true;
            _sequenceDone = false;
            _elapsed = 0f;
            _phase = 0;
            // Set 0.2s before zero so the gap at t = 0 is 0.2, above the 0.14s tick spacing, and
            // the first counting tick sounds on the opening frame.
            _lastTickSoundTime = -0.2f;

            if (_canvasObj != null)
            {
                _canvasObj.SetActive(true);
                _cg.alpha = 0f;
                _panelRect.localScale = new Vector3(0.7f, 0.7f, 1f);
            }

            if (ui != null)
            {
                ui.shakeX.Set(2.5f, 0.4f);
                ui.shakeY.Set(2.5f, 0.4f);
                if (ui.soundArmMoveShort != null)
                {
                    ui.soundArmMoveShort.Play(ui.transform.position, 1f, 1f, 1f, 1f);
                }
                if (ui.tokenTrailParticle != null)
                {
                    ui.tokenTrailParticle.Play();
                }
            }

            // Draws t = 0 now, so the first shown frame already has its text and pop-in scale
            // without waiting for the next call.
            RenderFrame(0f);
        }

        private static void UpdateSequence(ResultScreenUI ui)
        {
            _elapsed += Time.deltaTime;

            // Interact skips to the end only after 0.35s of sequence time; a skip bypasses any
            // phase not yet reached, including the verdict burst.
            if (_elapsed > 0.35f && SemiFunc.InputDown(InputKey.Interact))
            {
                FinishSequence(ui);
                return;
            }

            // On timeout the finishing frame is not rendered; Hide turns the canvas off instead.
            if (_elapsed >= TotalSequenceDuration)
            {
                FinishSequence(ui);
                return;
            }

            RenderFrame(_elapsed);
        }

        private static void RenderFrame(float t)
        {
            if (_titleTmp == null || _bodyTmp == null)
            {
                return;
            }

            float alpha = 1f;
            float scale = 1f;
            // Pop-in: over the first 0.22s alpha rises from 0 to 1 and scale from 0.72 to 1.05,
            // then scale settles to 1 by 0.36s. For example, t = 0.11 gives alpha 0.5 and scale
            // 0.885.
            if (t < 0.22f)
            {
                float f = t / 0.22f;
                alpha = f;
                scale = Mathf.Lerp(0.72f, 1.05f, f);
            }
            else if (t < 0.36f)
            {
                scale = Mathf.Lerp(1.05f, 1f, (t - 0.22f) / 0.14f);
            }
            else if (t > TotalSequenceDuration - 0.3f)
            {
                // Fade-out over the last 0.3s: at t = 3.45, alpha is (3.6 − 3.45) / 0.3 = 0.5.
                alpha = Mathf.Clamp01((TotalSequenceDuration - t) / 0.3f);
            }

            _cg.alpha = alpha;
            _panelRect.localScale = new Vector3(scale, scale, 1f);

            int greens = 0;
            int blues = 0;
            int purples = 0;
            int golds = 0;
            // Rarities are recounted every frame. A byte matching none of the four rarities adds
            // to no colour count, yet still counts in _rarities.Length, which the verdict title
            // and the any-coin check use.
            for (int i = 0; i < _rarities.Length; i++)
            {
                SemiFunc.Rarity rarity = (SemiFunc.Rarity)_rarities[i];
                if (rarity == SemiFunc.Rarity.Common) greens++;
                else if (rarity == SemiFunc.Rarity.Uncommon) blues++;
                else if (rarity == SemiFunc.Rarity.Rare) purples++;
                else if (rarity == SemiFunc.Rarity.UltraRare) golds++;
            }

            if (t < 1.05f)
            {
                // Counting phase: both counters reach their final values at 0.9s and hold until
                // 1.05s. For example, with _rolledCount 20 and _finalLuck 140, t = 0.45 gives
                // progress 0.5, 10 items and luck 120.
                float progress = Mathf.Clamp01(t / 0.9f);
                int displayed = Mathf.RoundToInt(_rolledCount * progress);
                int luck = Mathf.RoundToInt(Mathf.Lerp(100f, _finalLuck, progress));

                // A tick sound plays at most every 0.14s while counting, stopping once progress
                // reaches 0.99, about t = 0.89.
                if (t - _lastTickSoundTime >= 0.14f && progress < 0.99f)
                {
                    _lastTickSoundTime = t;
                    if (_resultUi != null && _resultUi.soundTokenTwirl != null)
                    {
                        _resultUi.soundTokenTwirl.Play(_resultUi.transform.position, 1f, 1f, 1f, 1f);
                    }
                }

                _titleTmp.text = "<color=#FFD54F>✦ 赌博战利品统计中... ✦</color>";
                _bodyTmp.text = string.Concat(
                    "本局战利品：<color=#FFFFFF><b>",
                    displayed,
                    "</b></color> 件     |     最终幸运值：<color=#4FC3F7><b>",
                    luck,
                    "</b></color>\n<color=#90A4AE>正在计算件数奖励概率...</color>");
                return;
            }

            if (t < 2.25f)
            {
                // Runs once on entering the chance phase; if one frame jumps from before 1.05s to
                // 2.25s or later, this shake and impact sound are skipped.
                if (_phase < 1)
                {
                    _phase = 1;
                    if (_resultUi != null)
                    {
                        _resultUi.shakeX.Set(2f, 0.35f);
                        _resultUi.shakeY.Set(2f, 0.35f);
                        if (_resultUi.soundBoxImpactCommon != null)
                        {
                            _resultUi.soundBoxImpactCommon.Play(_resultUi.transform.position, 1f, 1f, 1f, 1f);
                        }
                    }
                }

                // The shown chance climbs from 0 to _curveChancePct by t = 2.0 and then holds; for
                // example, 40 at t = 1.525 shows 20%.
                float pulse = Mathf.Clamp01((t - 1.05f) / 0.95f);
                int fakeChancePct = Mathf.RoundToInt(_curveChancePct * pulse);
                // The diamond symbol flips every 0.1s of sequence time, which makes the title
                // blink.
                string diamond = Mathf.FloorToInt(t * 10f) % 2 == 0 ? "◆" : "◇";
                // The chunk line names _fullChunks when it is above zero and uses a fixed text
                // with no count otherwise.
                string chunkText = _fullChunks > 0 ? string.Concat("满15件保底 <b>", _fullChunks, "</b> 枚") : "未满15件(无保底)";

                _titleTmp.text = string.Concat("<color=#4FC3F7>", diamond, " 幸运值 & 概率抽取中 ", diamond, "</color>");
                _bodyTmp.text = string.Concat(
                    chunkText,
                    "   |   附加抽取几率：<color=#69F0AE><b>",
                    fakeChancePct,
                    "%</b></color>\n<color=#B0BEC5>幸运值 ",
                    _finalLuck,
                    " 影响品级权重，即将揭晓...</color>");
                return;
            }

            // Verdict phase from 2.25s on: the burst fires once, and the same text is rewritten
            // each frame while the fade-out runs.
            if (_phase < 2)
            {
                _phase = 2;
                TriggerVerdictBurst(golds > 0, purples > 0, blues > 0, _rarities.Length > 0);
            }

            if (_rarities.Length > 0)
            {
                // One coloured segment for each rarity that has coins, in rising rarity order,
                // joined by three spaces; the detail line adds _fixedGoldCount only when it is
                // above zero.
                List<string> segments = new List<string>();
                if (greens > 0) segments.Add(string.Concat("<color=#69F0AE>绿币×", greens, "</color>"));
                if (blues > 0) segments.Add(string.Concat("<color=#40C4FF>蓝币×", blues, "</color>"));
                if (purples > 0) segments.Add(string.Concat("<color=#E040FB>紫币×", purples, "</color>"));
                if (golds > 0) segments.Add(string.Concat("<color=#FFD54F>金币×", golds, "</color>"));

                string detail = string.Concat(
                    "满15保底 ",
                    _fullChunks,
                    " + 曲线抽中 ",
                    _curveHit,
                    _fixedGoldCount > 0 ? string.Concat(" + 百倍暴击 ", _fixedGoldCount) : "");

                _titleTmp.text = string.Concat("<color=#FFD54F>✦ 抽中 ", _rarities.Length, " 枚时装硬币！✦</color>");
                _bodyTmp.text = string.Concat(string.Join("   ", segments.ToArray()), "\n<color=#B0BEC5>", detail, "  →  机械臂正在派发硬币...</color>");
            }
            else
            {
                // No coins won: the title and body report the item count and curve chance instead.
                _titleTmp.text = "<color=#FF8A65>本局未抽中额外硬币</color>";
                _bodyTmp.text = string.Concat(
                    "本局战利品 ",
                    _rolledCount,
                    " 件（曲线几率 ",
                    _curveChancePct,
                    "%，差一点！）\n<color=#90A4AE>即将前往商店...</color>");
            }
        }

        /// <summary>
        /// Verdict effects: the shake and rotation are stronger when any coin was won. With no
        /// coins it plays the door-stop sound. Otherwise it plays one flick sound for the highest
        /// rarity present, falling through to lower ones when that clip is null; for example, gold
        /// with no ultra-rare clip and no purple or blue coins plays the common flick.
        /// </summary>
        private static void TriggerVerdictBurst(bool hasGold, bool hasPurple, bool hasBlue, bool hasAny)
        {
            if (_resultUi == null)
            {
                return;
            }

            _resultUi.shakeX.Set(hasAny ? 4f : 2f, 0.7f);
            _resultUi.shakeY.Set(hasAny ? 4f : 2f, 0.7f);
            _resultUi.shakeRotation.Set(hasAny ? 2.5f : 1f, 0.8f);

            if (!hasAny)
            {
                if (_resultUi.soundTruckDoorCloseStop != null)
                {
                    _resultUi.soundTruckDoorCloseStop.Play(_resultUi.transform.position, 1f, 1f, 1f, 1f);
                }
                return;
            }

            if (hasGold && _resultUi.soundTokenFlickUltraRare != null)
            {
                _resultUi.soundTokenFlickUltraRare.Play(_resultUi.transform.position, 1f, 1f, 1f, 1f);
            }
            else if (hasPurple && _resultUi.soundTokenFlickRare != null)
            {
                _resultUi.soundTokenFlickRare.Play(_resultUi.transform.position, 1f, 1f, 1f, 1f);
            }
            else if (hasBlue && _resultUi.soundTokenFlickUncommon != null)
            {
                _resultUi.soundTokenFlickUncommon.Play(_resultUi.transform.position, 1f, 1f, 1f, 1f);
            }
            else if (_resultUi.soundTokenFlickCommon != null)
            {
                _resultUi.soundTokenFlickCommon.Play(_resultUi.transform.position, 1f, 1f, 1f, 1f);
            }
        }

        /// <summary>
        /// Ends the sequence from either the skip or the timeout path: it clears the hold so
        /// InterceptCloseDoor returns true, stops the trail started by BeginSequence and hides the
        /// canvas.
        /// </summary>
        private static void FinishSequence(ResultScreenUI ui)
        {
            _sequenceActive = false;
            _sequenceDone = true;
            _hasPending = false;

            if (ui != null && ui.tokenTrailParticle != null)
            {
                ui.tokenTrailParticle.Stop();
            }

            Hide();
        }

        /// <summary>
        /// Clears every flag as well, so a call from outside cancels a pending or running banner
        /// and later door closes pass.
        /// </summary>
        internal static void Hide()
        {
            _hasPending = false;
            _sequenceActive = false;
            _sequenceDone = false;
            if (_canvasObj != null && _canvasObj.activeSelf)
            {
                _canvasObj.SetActive(false);
            }
        }

        internal static void Tick()
        {
        }

        /// <summary>
        /// Builds the overlay once, reusing the font and material of the haul text or, failing
        /// that, the result screen's skip text; with neither found, the fonts are left unset.
        /// </summary>
        private static void EnsureCreated()
        {
            if (_canvasObj != null)
            {
                return;
            }

            TextMeshProUGUI haulHeader = HaulUI.instance != null ? HaulUI.instance.GetComponent<TextMeshProUGUI>() : null;
            if (haulHeader == null && ResultScreenUI.instance != null)
            {
                haulHeader = ResultScreenUI.instance.skipText;
            }

            _canvasObj = new GameObject("GambleSettlementCanvas");
            // Kept across scene loads, so this one canvas is reused by every later sequence.
            Object.DontDestroyOnLoad(_canvasObj);
            Canvas canvas = _canvasObj.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Screen-space overlay at sorting order 550, scaled against a 1920×1080 reference, so
            // the sizes below are in those units.
            canvas.sortingOrder = 550;
            CanvasScaler scaler = _canvasObj.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);

            GameObject panel = new GameObject("Panel");
            panel.transform.SetParent(_canvasObj.transform, false);
            _panelRect = panel.AddComponent<RectTransform>();
            _panelRect.anchorMin = new Vector2(0.5f, 0.5f);
            _panelRect.anchorMax = new Vector2(0.5f, 0.5f);
            _panelRect.pivot = new Vector2(0.5f, 0.5f);
            // A 760×164 panel centred on screen and raised 18 units.
            _panelRect.anchoredPosition = new Vector2(0f, 18f);
            _panelRect.sizeDelta = new Vector2(760f, 164f);

            _cg = panel.AddComponent<CanvasGroup>();

            Image panelImage = panel.AddComponent<Image>();
            panelImage.color = new Color(0.05f, 0.06f, 0.1f, 0.88f);
            // Raycast targeting is off for the panel and both texts, so none of them catches
            // pointer raycasts.
            panelImage.raycastTarget = false;

            GameObject titleGo = new GameObject("Title");
            titleGo.transform.SetParent(panel.transform, false);
            RectTransform titleRect = titleGo.AddComponent<RectTransform>();
            titleRect.anchorMin = new Vector2(0f, 1f);
            titleRect.anchorMax = new Vector2(1f, 1f);
            titleRect.pivot = new Vector2(0.5f, 1f);
            titleRect.anchoredPosition = new Vector2(0f, -14f);
            // Title strip across the panel's top, 12 units in from each side, 40 tall and 14 below
            // the top edge.
            titleRect.sizeDelta = new Vector2(-24f, 40f);
            _titleTmp = titleGo.AddComponent<TextMeshProUGUI>();
            if (haulHeader != null)
            {
                _titleTmp.font = haulHeader.font;
                _titleTmp.fontSharedMaterial = haulHeader.fontSharedMaterial;
            }
            _titleTmp.alignment = TextAlignmentOptions.Center;
            _titleTmp.fontSize = 28f;
            _titleTmp.raycastTarget = false;

            GameObject bodyGo = new GameObject("Body");
            bodyGo.transform.SetParent(panel.transform, false);
            RectTransform bodyRect = bodyGo.AddComponent<RectTransform>();
            bodyRect.anchorMin = new Vector2(0f, 0f);
            bodyRect.anchorMax = new Vector2(1f, 1f);
            bodyRect.pivot = new Vector2(0.5f, 0f);
            bodyRect.anchoredPosition = new Vector2(0f, 14f);
            // Body stretches over the panel, 28 narrower and 56 shorter, with its bottom 14 above
            // the panel's bottom.
            bodyRect.sizeDelta = new Vector2(-28f, -56f);
            _bodyTmp = bodyGo.AddComponent<TextMeshProUGUI>();
            if (haulHeader != null)
            {
                _bodyTmp.font = haulHeader.font;
                _bodyTmp.fontSharedMaterial = haulHeader.fontSharedMaterial;
            }
            _bodyTmp.alignment = TextAlignmentOptions.Center;
            _bodyTmp.fontSize = 22f;
            _bodyTmp.lineSpacing = 6f;
            _bodyTmp.raycastTarget = false;

            // Built hidden; BeginSequence activates it.
            _canvasObj.SetActive(false);
        }
    }
}
