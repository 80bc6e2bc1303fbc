/*
 * Shows a timed settlement banner on its own overlay canvas, built once and then only shown or
 * hidden, using per-round values cached by PreparePreArmSequence. InterceptCloseDoor acts as the
 * CloseDoor prefix gate. It lets the original run until the game's result timer reaches zero, then
 * starts the sequence and returns false while the sequence plays. RenderFrame maps elapsed time to
 * three text stages and uses _phase to fire shake and sounds once on entering each stage, all
 * through the cached ResultScreenUI. FinishSequence and Hide clear the flags, so CloseDoor passes
 * through again until the next PreparePreArmSequence.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using TMPro;

namespace GambleCartPack
{
    // 赌博结算 banner：一枚独立的过渡 Canvas。
    // 只在"关抽卡门后、载入飞机前"串行展示：结果 -> 幸运值概率 -> 掉落摘要，
    // 播完再让游戏继续原流程；绝不覆盖游戏自己的结果 UI，也不替游戏发钱。
    internal static class GambleSettlementBannerUI
    {
        // Canvas 树只创建一次，之后只切显示
        private static GameObject _canvasObj;
        /// <summary>
        /// Panel, fade group and the two text objects are assigned together in EnsureCreated, so
        /// RenderFrame only checks the text fields before touching all four.
        /// </summary>
        private static RectTransform _panelRect;
        private static CanvasGroup _cg;
        private static TextMeshProUGUI _titleTmp;
        private static TextMeshProUGUI _bodyTmp;

        // ---- 赌博状态：本局结算的缓存 ----
        private static bool _hasPending;
        private static bool _sequenceActive;
        private static bool _sequenceDone;

        /// <summary>
        /// Each byte is cast to SemiFunc.Rarity in RenderFrame; the array length is the total coin
        /// count shown, including values outside the four counted rarities.
        /// </summary>
        private static byte[] _rarities;
        private static int _finalLuck;
        private static int _rolledCount;
        private static int _fullChunks;
        private static int _curveChancePct;
        private static int _curveHit;
        private static int _fixedGoldCount;

        /// <summary>
        /// Seconds since BeginSequence, summed from Time.deltaTime on each UpdateSequence call, so
        /// it tracks real time only if CloseDoor is invoked once per frame.
        /// </summary>
        private static float _elapsed;
        /// <summary>
        /// The configured settlement delay; stage boundaries in RenderFrame are fixed at 1.05 s and
        /// 2.25 s, so the reveal stage lasts the rest, including the 0.3 s fade-out.
        /// </summary>
        private static float TotalSequenceDuration => Plugin.SettlementDelaySeconds.Value;

        // 赌博结算音效状态
        private static float _lastTickSoundTime;
        private static int _phase; // -1: 未开始, 0: 统计, 1: 概率抽取, 2: 揭晓结果
        private static ResultScreenUI _resultUi;

        /// <summary>
        /// Only caches data and arms the pending flag; the canvas is not built or shown until
        /// BeginSequence. A null rarity array becomes empty so every Length check later treats it
        /// as "no coins won".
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

        /// <summary>
        /// 由 ResultScreenUI.CloseDoor 前缀调用：返回 false 表示拦截原方法，
        /// 让 banner 演出结束后再触发游戏原本的复位/NextScene 流程。
        /// </summary>
        internal static bool InterceptCloseDoor(ResultScreenUI ui)
        {
            // Pass through to the original when nothing is armed, when the sequence already
            // finished, or when there is no UI to animate.
            if (!_hasPending || _sequenceDone || ui == null) return true;

            // 游戏自己的防 T 倒计时还没到就不抢跑，避免玩家误跳
            float gameTimer = Plugin.ResultStateTimerField != null
                ? (float)Plugin.ResultStateTimerField.GetValue(ui)
                : 0f;
            // If the timer field could not be resolved, the timer counts as 0 and the sequence
            // starts on the first call.
            if (!_sequenceActive && gameTimer > 0f)
            {
                return true; // 交还游戏，等它把等待门走完
            }

            if (!_sequenceActive)
            {
                // The first blocked call only starts the sequence; advancing begins on the next
                // call.
                BeginSequence(ui);
                return false;
            }

            UpdateSequence(ui);
            // FinishSequence ends in Hide, which resets _sequenceDone to false, so the finishing
            // call reads _hasPending, which only FinishSequence clears here, and passes at once.
            return !_hasPending;
        }

        private static void BeginSequence(ResultScreenUI ui)
        {
            // Must run before the canvas fields below are used; on later rounds it returns
            // immediately.
            EnsureCreated();
            _resultUi = ui;
            _sequenceActive = true;
            _sequenceDone = false;
            _elapsed = 0f;
            _phase = 0;
            // Set to -0.2 so that at t = 0 the gap is 0.2 ≥ 0.14 and the first counter tick sounds
            // immediately.
            _lastTickSoundTime = -0.2f;
            if (_canvasObj != null)
            {
                _canvasObj.SetActive(true);
                _cg.alpha = 0f;
                // Matches RenderFrame's state at t = 0 (alpha 0, scale 0.7), so the pop-in starts
                // without a jump.
                _panelRect.localScale = new Vector3(0.7f, 0.7f, 1f);
            }

            // 挂载开始：播放机械臂挂载音 & 抖动 & 拖尾粒子
            if (ui != null)
            {
                ui.shakeX.Set(2.5f, 0.4f);
                ui.shakeY.Set(2.5f, 0.4f);
                if (ui.soundArmMoveShort != null)
                {
                    ui.soundArmMoveShort.Play(ui.transform.position);
                }
                if (ui.tokenTrailParticle != null)
                {
                    ui.tokenTrailParticle.Play();
                }
            }

            // Fills the text on the starting call; otherwise the banner would show empty text
            // until the next call.
            RenderFrame(0f);
        }

        private static void UpdateSequence(ResultScreenUI ui)
        {
            _elapsed += Time.deltaTime;

            // 0.35 秒后允许按 Use 跳过
            if (_elapsed > 0.35f && SemiFunc.InputDown(InputKey.Use))
            {
                FinishSequence(ui);
                return;
            }
            if (_elapsed >= TotalSequenceDuration)
            {
                FinishSequence(ui);
                return;
            }

            RenderFrame(_elapsed);
        }

        private static void RenderFrame(float t)
        {
            // Guards against rendering before EnsureCreated; the text fields are assigned together
            // with _cg and _panelRect, so checking them covers all four.
            if (_titleTmp == null || _bodyTmp == null) return;

            // 淡入 / 淡出 与 缩放弹跳
            float alpha = 1f;
            float scale = 1f;
            // Pop-in example: at t = 0.11, k = 0.5, alpha 0.5 and scale 0.875; from 0.22 to 0.36 s
            // the scale settles from 1.05 to 1.0. In the last 0.3 s alpha falls, e.g. t = 5.35
            // gives 0.5 with the default 5.5 s delay.
            if (t < 0.22f)
            {
                float k = t / 0.22f;
                alpha = k;
                scale = Mathf.Lerp(0.7f, 1.05f, k);
            }
            else if (t < 0.36f)
            {
                float k = (t - 0.22f) / 0.14f;
                scale = Mathf.Lerp(1.05f, 1.0f, k);
            }
            else if (t > TotalSequenceDuration - 0.3f)
            {
                alpha = Mathf.Clamp01((TotalSequenceDuration - t) / 0.3f);
            }
            _cg.alpha = alpha;
            _panelRect.localScale = new Vector3(scale, scale, 1f);

            // Recounted on every frame from _rarities; rarities other than the four listed add to
            // no bucket.
            int green = 0, blue = 0, purple = 0, gold = 0;
            for (int i = 0; i < _rarities.Length; i++)
            {
                SemiFunc.Rarity r = (SemiFunc.Rarity)_rarities[i];
                if (r == SemiFunc.Rarity.Common) green++;
                else if (r == SemiFunc.Rarity.Uncommon) blue++;
                else if (r == SemiFunc.Rarity.Rare) purple++;
                else if (r == SemiFunc.Rarity.UltraRare) gold++;
            }

            if (t < 1.05f)
            {
                // Counting finishes at 0.9 s and holds until 1.05 s. Example: _rolledCount 20 and
                // _finalLuck 140 at t = 0.45 give prog 0.5, 10 items and luck 120, counted up from
                // 100.
                float prog = Mathf.Clamp01(t / 0.9f);
                int currentItems = Mathf.RoundToInt(_rolledCount * prog);
                int currentLuck = Mathf.RoundToInt(Mathf.Lerp(100f, _finalLuck, prog));

                // 计数器跳动声（低频 hover 音）
                if (t - _lastTickSoundTime >= 0.14f && prog < 0.99f)
                {
                    _lastTickSoundTime = t;
                    if (_resultUi != null && _resultUi.soundTokenTwirl != null)
                    {
                        _resultUi.soundTokenTwirl.Play(_resultUi.transform.position);
                    }
                }

                _titleTmp.text = "<color=#FFD54F>✦ 赌博战利品统计中... ✦</color>";
                _bodyTmp.text = "本局战利品：<color=#FFFFFF><b>" + currentItems + "</b></color> 件     |     " +
                                "最终幸运值：<color=#4FC3F7><b>" + currentLuck + "</b></color>\n" +
                                "<color=#90A4AE>正在计算件数奖励概率...</color>";
            }
            else if (t < 2.25f)
            {
                // _phase is only raised, so the stage-entry shake and sound fire once per sequence
                // even though this branch runs every frame.
                if (_phase < 1)
                {
                    _phase = 1;
                    // 启动机械抖动 & 放大镜选择声
                    if (_resultUi != null)
                    {
                        _resultUi.shakeX.Set(2.0f, 0.35f);
                        _resultUi.shakeY.Set(2.0f, 0.35f);
                        if (_resultUi.soundBoxImpactCommon != null)
                        {
                            _resultUi.soundBoxImpactCommon.Play(_resultUi.transform.position);
                        }
                    }
                }

                // The chance reaches its full value at 2.0 s. Example: _curveChancePct 60 at t =
                // 1.525 gives prog2 0.5 and shows 30%.
                float prog2 = Mathf.Clamp01((t - 1.05f) / 0.95f);
                int chancePct = Mathf.RoundToInt(_curveChancePct * prog2);

                // Alternates every 0.1 s: t = 1.1 floors to 11 (odd, hollow), t = 1.2 to 12 (even,
                // filled).
                string flicker = (Mathf.FloorToInt(t * 10f) % 2 == 0) ? "◆" : "◇";
                string chunkLbl = _fullChunks > 0 ? "满15件保底 <b>" + _fullChunks + "</b> 枚" : "未满15件(无保底)";
                _titleTmp.text = "<color=#4FC3F7>" + flicker + " 幸运值 & 概率抽取中 " + flicker + "</color>";
                _bodyTmp.text = chunkLbl + "   |   " +
                                "附加抽取几率：<color=#69F0AE><b>" + chancePct + "%</b></color>\n" +
                                "<color=#B0BEC5>幸运值 " + _finalLuck + " 影响品级权重，即将揭晓...</color>";
            }
            else
            {
                if (_phase < 2)
                {
                    _phase = 2;
                    // 触发最终判定音效和震动
                    TriggerVerdictBurst(gold > 0, purple > 0, blue > 0, _rarities.Length > 0);
                }

                if (_rarities.Length > 0)
                {
                    List<string> parts = new List<string>();
                    if (green > 0) parts.Add("<color=#69F0AE>绿币×" + green + "</color>");
                    if (blue > 0) parts.Add("<color=#40C4FF>蓝币×" + blue + "</color>");
                    if (purple > 0) parts.Add("<color=#E040FB>紫币×" + purple + "</color>");
                    if (gold > 0) parts.Add("<color=#FFD54F>金币×" + gold + "</color>");
                    // The fixed-gold term appears only when nonzero; the other two terms always
                    // show, even when zero.
                    string breakdown = "满15保底 " + _fullChunks + " + 曲线抽中 " + _curveHit +
                                       (_fixedGoldCount > 0 ? " + 百倍暴击 " + _fixedGoldCount : "");
                    _titleTmp.text = "<color=#FFD54F>✦ 抽中 " + _rarities.Length + " 枚时装硬币！✦</color>";
                    _bodyTmp.text = string.Join("   ", parts.ToArray()) + "\n" +
                                    "<color=#B0BEC5>" + breakdown + "  →  机械臂正在派发硬币...</color>";
                }
                else
                {
                    _titleTmp.text = "<color=#FF8A65>本局未抽中额外硬币</color>";
                    // Reached when no coins were won; it shows the raw item count and full curve
                    // chance rather than animated values.
                    _bodyTmp.text = "本局战利品 " + _rolledCount + " 件（曲线几率 " + _curveChancePct + "%，差一点！）\n" +
                                    "<color=#90A4AE>即将前往商店...</color>";
                }
            }
        }

        private static void TriggerVerdictBurst(bool hasGold, bool hasPurple, bool hasBlue, bool hasAny)
        {
            if (_resultUi == null) return;

            // Shake is stronger when any coin was won: 4 and 2.5 rotation against 2 and 1 on a
            // miss.
            _resultUi.shakeX.Set(hasAny ? 4.0f : 2.0f, 0.7f);
            _resultUi.shakeY.Set(hasAny ? 4.0f : 2.0f, 0.7f);
            _resultUi.shakeRotation.Set(hasAny ? 2.5f : 1.0f, 0.8f);

            if (!hasAny)
            {
                // 未命中：播放失落提示音
                if (_resultUi.soundTruckDoorCloseStop != null)
                {
                    _resultUi.soundTruckDoorCloseStop.Play(_resultUi.transform.position);
                }
            }
            else if (hasGold && _resultUi.soundTokenFlickUltraRare != null)
            {
                _resultUi.soundTokenFlickUltraRare.Play(_resultUi.transform.position);
            }
            else if (hasPurple && _resultUi.soundTokenFlickRare != null)
            {
                _resultUi.soundTokenFlickRare.Play(_resultUi.transform.position);
            }
            else if (hasBlue && _resultUi.soundTokenFlickUncommon != null)
            {
                _resultUi.soundTokenFlickUncommon.Play(_resultUi.transform.position);
            }
            else
            {
                if (_resultUi.soundTokenFlickCommon != null) _resultUi.soundTokenFlickCommon.Play(_resultUi.transform.position);
            }
        }

        /// <summary>
        /// Stops the trail particles started in BeginSequence; Hide then clears every flag.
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

        /// <summary>供 GameDirector/NextScene 前缀兜底隐藏，防止意外残留。</summary>
        internal static void Hide()
        {
            _hasPending = false;
            _sequenceActive = false;
            _sequenceDone = false;
            if (_canvasObj != null && _canvasObj.activeSelf) _canvasObj.SetActive(false);
        }

        /// <summary>
        /// Empty: calling it has no effect.
        /// </summary>
        internal static void Tick()
        {
        }

        // ------------------------------------------------------------------
        private static void EnsureCreated()
        {
            // Runs its body once; the canvas survives scene loads through DontDestroyOnLoad, so
            // later rounds reuse it.
            if (_canvasObj != null) return;

            // 借游戏的 TMP 字体族
            TextMeshProUGUI templateTmp = HaulUI.instance != null
                ? HaulUI.instance.GetComponent<TextMeshProUGUI>() : null;
            // Fallback font source; if neither instance yields a text component, both labels keep
            // TextMeshPro's default font.
            if (templateTmp == null && ResultScreenUI.instance != null)
                templateTmp = ResultScreenUI.instance.skipText;

            _canvasObj = new GameObject("GambleSettlementCanvas");
            UnityEngine.Object.DontDestroyOnLoad(_canvasObj);
            Canvas canvas = _canvasObj.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Overlay canvases draw in sortingOrder order, so this one appears above any overlay
            // with a lower value.
            canvas.sortingOrder = 550;
            CanvasScaler scaler = _canvasObj.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Sizes below are in 1920×1080 reference pixels and scale with the actual screen.
            scaler.referenceResolution = new Vector2(1920, 1080);

            // 底板面板
            GameObject panelObj = new GameObject("Panel");
            panelObj.transform.SetParent(_canvasObj.transform, false);
            _panelRect = panelObj.AddComponent<RectTransform>();
            _panelRect.anchorMin = new Vector2(0.5f, 0.5f);
            _panelRect.anchorMax = new Vector2(0.5f, 0.5f);
            _panelRect.pivot = new Vector2(0.5f, 0.5f);
            _panelRect.anchoredPosition = new Vector2(0f, 18f);
            _panelRect.sizeDelta = new Vector2(760f, 164f);

            _cg = panelObj.AddComponent<CanvasGroup>();

            Image bg = panelObj.AddComponent<Image>();
            bg.color = new Color(0.05f, 0.06f, 0.10f, 0.88f);
            // Not a raycast target, so the banner does not intercept clicks on UI beneath it.
            bg.raycastTarget = false;

            // 标题
            GameObject titleObj = new GameObject("Title");
            titleObj.transform.SetParent(panelObj.transform, false);
            RectTransform titleRect = titleObj.AddComponent<RectTransform>();
            titleRect.anchorMin = new Vector2(0f, 1f);
            titleRect.anchorMax = new Vector2(1f, 1f);
            titleRect.pivot = new Vector2(0.5f, 1f);
            titleRect.anchoredPosition = new Vector2(0f, -14f);
            // With stretched horizontal anchors, -24 insets the title 12 px on each side; it is 40
            // px tall and sits 14 px below the panel top.
            titleRect.sizeDelta = new Vector2(-24f, 40f);
            _titleTmp = titleObj.AddComponent<TextMeshProUGUI>();
            if (templateTmp != null)
            {
                _titleTmp.font = templateTmp.font;
                _titleTmp.fontSharedMaterial = templateTmp.fontSharedMaterial;
            }
            _titleTmp.alignment = TextAlignmentOptions.Center;
            _titleTmp.fontSize = 28f;
            _titleTmp.raycastTarget = false;

            // 正文
            GameObject bodyObj = new GameObject("Body");
            bodyObj.transform.SetParent(panelObj.transform, false);
            RectTransform bodyRect = bodyObj.AddComponent<RectTransform>();
            bodyRect.anchorMin = new Vector2(0f, 0f);
            bodyRect.anchorMax = new Vector2(1f, 1f);
            bodyRect.pivot = new Vector2(0.5f, 0f);
            bodyRect.anchoredPosition = new Vector2(0f, 14f);
            // Stretched both ways, -56 leaves a body 108 px tall inside the 164 px panel, with its
            // bottom edge 14 px above the panel bottom because the pivot is at the bottom.
            bodyRect.sizeDelta = new Vector2(-28f, -56f);
            _bodyTmp = bodyObj.AddComponent<TextMeshProUGUI>();
            if (templateTmp != null)
            {
                _bodyTmp.font = templateTmp.font;
                _bodyTmp.fontSharedMaterial = templateTmp.fontSharedMaterial;
            }
            _bodyTmp.alignment = TextAlignmentOptions.Center;
            _bodyTmp.fontSize = 22f;
            _bodyTmp.lineSpacing = 6f;
            _bodyTmp.raycastTarget = false;

            // Built hidden; BeginSequence is what first shows it.
            _canvasObj.SetActive(false);
        }
    }
}
