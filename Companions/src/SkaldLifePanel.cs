/*
 * Shows an overlay panel where the player sets a companion's autonomous "life" options, and stores
 * each choice in that companion's ZDO. Open builds the canvas with several controls: a master
 * switch, a grid of job toggles, toggles for night rest and building at home, a chattiness cycle,
 * a diary button and a close button. Each toggle's click handler writes one ZDO value and then
 * reruns every painter closure, which recolors and relabels the buttons from the ZDO. Update
 * closes the panel and drives mouse and gamepad navigation with a highlight frame, and LateUpdate
 * refreshes a status line. While an instance exists, two Harmony postfixes make TakeInput report
 * false.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace Companions
{
    internal sealed class SkaldLifePanel : MonoBehaviour
    {
        /// <summary>
        /// The one live panel. Open destroys any previous one before replacing it, and Close clears
        /// it. IsOpen is what the input-blocking patches read.
        /// </summary>
        internal static SkaldLifePanel Instance;
        internal static bool IsOpen => Instance != null;

        /// <summary>
        /// Every button made by MakeButton, in creation order. Index 0 is the default gamepad
        /// selection, and Update searches this list for directional moves.
        /// </summary>
        private readonly List<UnityEngine.UI.Selectable> _nav = new List<UnityEngine.UI.Selectable>();
        /// <summary>
        /// Each closure restyles one control from the current ZDO values. All of them run after any
        /// toggle, so every button matches the stored state.
        /// </summary>
        private readonly List<Action> _painters = new List<Action>();
        private CompanionSetup _companion;
        private ZDO _zdo;
        private RectTransform _box;
        private TMPro.TMP_FontAsset _font;
        private TMPro.TextMeshProUGUI _summary;
        private UnityEngine.UI.Selectable _sel;
        private RectTransform _frame;
        /// <summary>
        /// Seconds left before a held stick may step the selection again.
        /// </summary>
        private float _repeat;
        /// <summary>
        /// Countdown to the next status-line refresh. It starts at zero, so the first LateUpdate
        /// refreshes at once.
        /// </summary>
        private float _sumTimer;

        /// <summary>
        /// A null companion is ignored. When this client is not the owner of the companion's
        /// ZNetView, it claims ownership before Build runs and before any toggle writes to the ZDO.
        /// </summary>
        internal static void Open(CompanionSetup c)
        {
            if (c == null) return;
            if (Instance != null) Destroy(Instance.gameObject);
            Instance = new GameObject("Skald_LifePanel").AddComponent<SkaldLifePanel>();
            Instance._companion = c;
            Instance._zdo = c.GetComponent<ZNetView>()?.GetZDO();
            ZNetView nv = c.GetComponent<ZNetView>();
            if (nv != null && !nv.IsOwner()) nv.ClaimOwnership();
            Instance.Build();
        }

        private TMPro.TextMeshProUGUI Text(Transform parent, string s, float size, TMPro.TextAlignmentOptions al, bool bold = true)
        {
            return SkaldUi.Text(parent, s, size, al, bold, 11f);
        }

        /// <summary>
        /// Anchors to the parent's top-center with a centered pivot, so y is the distance from the
        /// parent's top edge to the element's center, and negative values go down. For example, y
        /// -40 with h 52 places the center 40 units below the top.
        /// </summary>
        private static void Place(RectTransform r, float x, float y, float w, float h)
        {
            r.anchorMin = new Vector2(0.5f, 1f); r.anchorMax = new Vector2(0.5f, 1f);
            r.pivot = new Vector2(0.5f, 0.5f); r.sizeDelta = new Vector2(w, h);
            r.anchoredPosition = new Vector2(x, y);
        }
        private static void Stretch(RectTransform r)
        {
            r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one;
            r.offsetMin = Vector2.zero; r.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Every button is 46 units tall and parented to _box. Its label is stretched over it and
        /// returned through txt so a painter can rewrite it, and the button is registered in _nav
        /// for gamepad navigation.
        /// </summary>
        private UnityEngine.UI.Button MakeButton(string label, float x, float y, float w, Color col, Action onClick, out TMPro.TextMeshProUGUI txt)
        {
            GameObject go = new GameObject("B", typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(_box, false);
            Place(go.GetComponent<RectTransform>(), x, y, w, 46f);
            go.GetComponent<Image>().color = col;
            txt = Text(go.transform, label, 20f, TMPro.TextAlignmentOptions.Center);
            Stretch(txt.GetComponent<RectTransform>());
            Button b = go.GetComponent<Button>();
            b.onClick.AddListener(() => onClick());
            _nav.Add(b);
            return b;
        }

        /// <summary>
        /// Sorting order 32000 puts this overlay above overlay canvases with a lower order. The
        /// 1920x1080 reference resolution means all Place coordinates are in that space. The box
        /// keeps the RectTransform default center anchors, so it sits centered on screen.
        /// </summary>
        private void Build()
        {
            GameObject canvasGo = new GameObject("Canvas", typeof(Canvas), typeof(CanvasScaler));
            canvasGo.transform.SetParent(transform, false);
            Canvas c = canvasGo.GetComponent<Canvas>(); c.renderMode = RenderMode.ScreenSpaceOverlay; c.sortingOrder = 32000;
            CanvasScaler sc = canvasGo.GetComponent<CanvasScaler>()
                ; sc.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize; sc.referenceResolution = new Vector2(1920f, 1080f);

            GameObject box = new GameObject("Box", typeof(RectTransform), typeof(Image));
            box.transform.SetParent(canvasGo.transform, false);
            _box = box.GetComponent<RectTransform>(); _box.sizeDelta = new Vector2(1000f, 880f);
            box.GetComponent<Image>().color = new Color(0.12f, 0.08f, 0.05f, 0.96f);

            // An empty stored name or a missing ZDO both fall back to the generic wording.
            string cname = _zdo?.GetString(CompanionSetup.NameHash, "") ?? "";
            if (cname.Length == 0) cname = "Your companion";
            Place(Text(_box, "Live Your Life - " + cname + " works on their own", 28f, TMPro.TextAlignmentOptions.Center).GetComponent<RectTransform>(), 0f, -40f, 940f, 52f);
            Place(Text(_box, "When it's ON, " + cname + " stays around their home and picks the most useful job from the ones you tick: hungry = food first, a job with nothing left nearby is skipped for 5 minutes, jobs rotate so nothing is forgotten. What you gather yourself (Padawan - Gathering) counts too.\nFights always come first. Any order you give (wheel job, Follow, chat) turns it OFF. Home = where they stand now, or the home you set on the wheel. While you are far away they keep working (counted when you come back, up to 8 hours).", 18f, TMPro.TextAlignmentOptions.TopLeft, false).GetComponent<RectTransform>(), 0f, -160f, 920f, 160f);

            TMPro.TextMeshProUGUI mlbl = null; Button master = null;
            Place(Text(_box, "LIVE YOUR LIFE", 24f, TMPro.TextAlignmentOptions.Left).GetComponent<RectTransform>(), -290f, -270f, 340f, 46f);
            // The master handler flips On through SkaldLife.SetOn rather than a raw ZDO write,
            // then repaints everything.
            master = MakeButton("", 30f, -270f, 150f, Color.gray, () => { SkaldLife.SetOn(_companion, _zdo, !SkaldLife.On(_zdo)); foreach (Action a in _painters) a(); }, out mlbl);
            Image mimg = master.GetComponent<Image>();
            _painters.Add(() => { bool on = SkaldLife.On(_zdo); mimg.color = on ? new Color(0.2f, 0.55f, 0.2f, 1f) : new Color(0.3f, 0.3f, 0.3f, 1f); mlbl.text = on ? "ON" : "off"; });
            Place(Text(_box, "master switch", 16f, TMPro.TextAlignmentOptions.Left, false).GetComponent<RectTransform>(), 300f, -270f, 340f, 46f);

            // Three toggles per row, 300 units apart and 60 rows down. For example, j=4 gives x =
            // -300 + 1*300 = 0 and y = -350 - 1*60 = -410.
            for (int j = 0; j < SkaldLife.Jobs.Length; j++)
            {
                // job is declared inside the loop, so each click handler and painter captures its
                // own job.
                SkaldLife.Job job = SkaldLife.Jobs[j];
                float x = -300f + (j % 3) * 300f, y = -350f - (j / 3) * 60f;
                TMPro.TextMeshProUGUI lbl = null; Button b = MakeButton("", x, y, 260f, Color.gray,
                    () => { int wanted = SkaldLife.Allowed(_zdo) ^ SkaldLife.Bit(job.Mode); _zdo.Set(SkaldLife.JobsHash, wanted); CompanionsPlugin.Log.LogInfo("[Life] jobs now: " + SkaldLife.JobList(wanted)); foreach (Action a in _painters) a(); }, out lbl);
                Image img = b.GetComponent<Image>();
                _painters.Add(() => { bool on = (SkaldLife.Allowed(_zdo) & SkaldLife.Bit(job.Mode)) != 0; img.color = on ? new Color(0.2f, 0.5f, 0.25f, 1f) : new Color(0.3f, 0.3f, 0.3f, 1f); lbl.text = job.Name + (on ? "  ON" : "  off"); });
            }

            TMPro.TextMeshProUGUI nlbl = null;
            Button night = MakeButton("", 0f, -560f, 560f, Color.gray,
                () => { _zdo.Set(SkaldLife.NightHash, !SkaldLife.NightRest(_zdo)); CompanionsPlugin.Log.LogInfo("[Life] night rest " + (SkaldLife.NightRest(_zdo) ? "on" : "off")); foreach (Action a in _painters) a(); }, out nlbl);
            Image nimg = night.GetComponent<Image>();
            _painters.Add(() => { bool on = SkaldLife.NightRest(_zdo); nimg.color = on ? new Color(0.2f, 0.35f, 0.55f, 1f) : new Color(0.3f, 0.3f, 0.3f, 1f); nlbl.text = on ? "At night: rest at home (sleeps if a bed is near)" : "At night: keep working (risky)"; });

            TMPro.TextMeshProUGUI blbl = null; Button build = MakeButton("", 0f, -620f, 560f, Color.gray,
                () => { _zdo.Set(SkaldHome.BuildHash, !SkaldHome.BuildOn(_zdo)); CompanionsPlugin.Log.LogInfo("[Life] build at home " + (SkaldHome.BuildOn(_zdo) ? "on" : "off")); foreach (Action a in _painters) a(); }, out blbl);
            Image bimg = build.GetComponent<Image>();
            _painters.Add(() => { bool on = SkaldHome.BuildOn(_zdo); bimg.color = on ? new Color(0.45f, 0.32f, 0.15f, 1f) : new Color(0.3f, 0.3f, 0.3f, 1f); blbl.text = on ? "Builds at home: campfire, cooking station, chest" : "Builds at home: off"; });

            // Chattiness cycles 0, 1, 2, 0 through +1 mod 3. The result indexes ChattyNames
            // directly.
            TMPro.TextMeshProUGUI clbl = null; Button chat = MakeButton("", 0f, -668f, 560f, Color.gray,
                () => { int v = (SkaldChatter.Chatty(_zdo) + 1) % 3; _zdo.Set(SkaldChatter.ChattyHash, v); CompanionsPlugin.Log.LogInfo("[Chatter] chattiness " + SkaldChatter.ChattyNames[v]); foreach (Action a in _painters) a(); }, out clbl);
            Image cimg = chat.GetComponent<Image>();
            // Level 0 gets the neutral gray, 1 a muted purple, and 2 a brighter purple. Only the
            // two extremes get an extra hint in the label.
            _painters.Add(() => { int v = SkaldChatter.Chatty(_zdo); cimg.color = v == 1 ? new Color(0.35f, 0.3f, 0.5f, 1f) : v == 0 ? new Color(0.3f, 0.3f, 0.3f, 1f) : new Color(0.5f, 0.3f, 0.55f, 1f); clbl.text = "Chattiness: " + SkaldChatter.ChattyNames[v] + (v == 2 ? " (talks a lot)" : v == 0 ? " (rarely speaks)" : ""); });

            _summary = Text(_box, "", 17f, TMPro.TextAlignmentOptions.TopLeft, false);
            Place(_summary.GetComponent<RectTransform>(), 0f, -742f, 920f, 66f);

            // Painting once here shows the stored state before the first frame. The diary and
            // close buttons are added afterwards and have no painters, so their labels stay fixed.
            foreach (Action p in _painters) p();
            TMPro.TextMeshProUGUI dlbl = null;
            MakeButton("Open the diary (memories)", -200f, -820f, 340f, new Color(0.2f, 0.35f, 0.5f, 1f), () => SkaldMemory.OpenFolder(), out dlbl);
            TMPro.TextMeshProUGUI alabel = null;
            MakeButton("Close", 200f, -820f, 260f, new Color(0.35f, 0.2f, 0.1f, 1f), () => Close(), out alabel);
            CompanionsPlugin.Log.LogInfo("[Life] panel opened, on=" + SkaldLife.On(_zdo) + " jobs " + SkaldLife.JobList(SkaldLife.Allowed(_zdo)));
        }

        /// <summary>
        /// Unscaled time keeps the refresh running even when the game's time scale is zero. It
        /// fires every 0.5 s, and an empty status while On shows a placeholder.
        /// </summary>
        private void LateUpdate()
        {
            _sumTimer -= Time.unscaledDeltaTime;
            if (_sumTimer > 0f || _summary == null) return;
            _sumTimer = 0.5f;
            string s = SkaldLife.Status(_zdo);
            _summary.text = SkaldLife.On(_zdo) ? "Right now: " + (s.Length > 0 ? s : "deciding...") : "Off - following you as normal.";
        }

        private void Update()
        {
            // Escape, right click, gamepad B or Back, or a companion that no longer exists (Unity
            // null) each close the panel before any navigation runs.
            if (SkaldUi.EscapePressed() || SkaldUi.RightClicked() || ZInput.GetButtonDown("JoyButtonB") || ZInput.GetButtonDown("JoyBack") || _companion == null) { Close(); return; }
            SkaldUi.PanelMouse(_nav, ref _sel);
            // Stops here if Instance has been cleared during this frame.
            if (Instance == null) return;
            if (_sel == null && _nav.Count > 0) _sel = _nav[0];
            // A d-pad press counts as fresh and moves at once. A held stick moves only when the
            // repeat timer has run out.
            Vector2 dir = Vector2.zero; bool fresh = false;
            if (ZInput.GetButtonDown("JoyDPadUp")) { dir = Vector2.up; fresh = true; }
            else if (ZInput.GetButtonDown("JoyDPadDown")) { dir = Vector2.down; fresh = true; }
            else if (ZInput.GetButtonDown("JoyDPadLeft")) { dir = Vector2.left; fresh = true; }
            else if (ZInput.GetButtonDown("JoyDPadRight")) { dir = Vector2.right; fresh = true; }
            else
            {
                float sx = ZInput.GetJoyLeftStickX(), sy = ZInput.GetJoyLeftStickY();
                // Dead zone 0.6; the stronger axis picks the direction. For example, sx 0.7 and sy
                // -0.8 gives down.
                if (Mathf.Abs(sy) > 0.6f || Mathf.Abs(sx) > 0.6f)
                    dir = Mathf.Abs(sy) >= Mathf.Abs(sx) ? (sy > 0f ? Vector2.up : Vector2.down) : (sx > 0f ? Vector2.right : Vector2.left);
            }
            _repeat -= Time.unscaledDeltaTime;
            if (dir != Vector2.zero && (fresh || _repeat <= 0f))
            {
                _repeat = 0.22f;
                // Picks the candidate ahead in dir with the lowest score: forward distance plus
                // 2.5 times the sideways offset, skipping anything under 5 units ahead. Moving
                // right, d=(300,0) scores 300 while d=(100,60) scores 100+150=250, so the nearer,
                // slightly offset button wins.
                Vector2 from = Center(_sel);
                UnityEngine.UI.Selectable best = null; float bs = float.MaxValue;
                foreach (UnityEngine.UI.Selectable s in _nav)
                {
                    if (s == _sel) continue;
                    Vector2 d = Center(s) - from;
                    float along = Vector2.Dot(d, dir); if (along <= 5f) continue;
                    float sc = along + Mathf.Abs(dir.x != 0f ? d.y : d.x) * 2.5f;
                    if (sc < bs) { bs = sc; best = s; }
                }
                if (best != null) _sel = best;
            }
            // Releasing the stick resets the timer, so the next push moves immediately.
            if (dir == Vector2.zero) _repeat = 0f;
            if (ZInput.GetButtonDown("JoyButtonA"))
            {
                // Gamepad A fires the selected button's handlers directly, the same as a mouse
                // click.
                if (_sel is UnityEngine.UI.Button b) b.onClick.Invoke();
            }
            ShowFrame();
        }

        /// <summary>
        /// World-space center, the midpoint of corners 0 (bottom-left) and 2 (top-right). Only
        /// differences between centers are used, so all buttons share the same space.
        /// </summary>
        private static Vector2 Center(UnityEngine.UI.Selectable s)
        {
            Vector3[] c = new Vector3[4]; ((RectTransform)s.transform).GetWorldCorners(c);
            return (Vector2)((c[0] + c[2]) * 0.5f);
        }

        /// <summary>
        /// Built lazily on first use as four 3-unit bars: i=0 on the top edge, 1 the bottom, 2 the
        /// left and 3 the right. raycastTarget is off so the bars never intercept clicks.
        /// </summary>
        private void ShowFrame()
        {
            if (_sel == null) return;
            if (_frame == null)
            {
                GameObject fr = new GameObject("PadFrame", typeof(RectTransform));
                fr.transform.SetParent(_box, false);
                _frame = fr.GetComponent<RectTransform>();
                for (int i = 0; i < 4; i++)
                {
                    GameObject b = new GameObject("b", typeof(RectTransform), typeof(Image));
                    b.transform.SetParent(fr.transform, false);
                    b.GetComponent<Image>().color = new Color(1f, 0.8f, 0.25f, 1f); b.GetComponent<Image>().raycastTarget = false;
                    RectTransform rt = b.GetComponent<RectTransform>();
                    rt.anchorMin = i == 0 ? new Vector2(0f, 1f) : i == 3 ? new Vector2(1f, 0f) : Vector2.zero;
                    rt.anchorMax = i == 2 ? new Vector2(0f, 1f) : i == 1 ? new Vector2(1f, 0f) : Vector2.one;
                    rt.sizeDelta = i < 2 ? new Vector2(0f, 3f) : new Vector2(3f, 0f);
                    rt.anchoredPosition = Vector2.zero;
                }
            }
            RectTransform t = (RectTransform)_sel.transform;
            // Copies the selected button's layout, which works because the frame shares the _box
            // parent, and grows it by 8 so 4 units show on each side. SetAsLastSibling draws it
            // above the other box children.
            _frame.anchorMin = t.anchorMin; _frame.anchorMax = t.anchorMax; _frame.pivot = t.pivot;
            _frame.anchoredPosition = t.anchoredPosition; _frame.sizeDelta = t.sizeDelta + new Vector2(8f, 8f);
            _frame.SetAsLastSibling(); _frame.gameObject.SetActive(true);
        }

        private void Close()
        {
            // Clearing Instance first makes IsOpen false straight away, because Unity only
            // destroys the object at the end of the frame.
            Instance = null;
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// Both postfixes run after the game's own TakeInput. They override the result to false while
    /// IsOpen is true and leave it untouched otherwise, covering both PlayerController and Player.
    /// </summary>
    [HarmonyPatch(typeof(PlayerController), "TakeInput")]
    internal static class SkaldLifeBlockControllerInput
    {
        static void Postfix(ref bool __result) { if (SkaldLifePanel.IsOpen) __result = false; }
    }

    [HarmonyPatch(typeof(Player), "TakeInput")]
    internal static class SkaldLifeBlockPlayerInput
    {
        static void Postfix(ref bool __result) { if (SkaldLifePanel.IsOpen) __result = false; }
    }
}
