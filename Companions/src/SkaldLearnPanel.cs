/*
 * Feeds the local player's actions into companion learning and runs the Padawan mode panel.
 * Postfix patches pass each placed piece to the learning and chatter code, stamp the time of each
 * successful secondary attack, and force both input checks to report no input while the panel
 * exists. The panel is a screen-space overlay. Each toggle flips one bit in an integer of flags
 * stored on the companion's ZDO. After any click every painter closure runs again, because one
 * switch can set other bits. Update closes the panel, handles mouse and gamepad selection, and
 * redraws a highlight frame. The static Instance is shared state: Open replaces it and Close
 * clears it.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Companions
{
    // Owner plants/seeds get recorded for learning, and anything the owner
    // places is passed on to the chatter.
    [HarmonyPatch(typeof(Player), "PlacePiece")]
    internal static class SkaldLearnPlantPatch
    {
        /// <summary>
        /// Runs after PlacePiece and acts only for the local player, so other players' building
        /// never reaches learning or chatter. Any exception from either callee is logged as a
        /// warning and does not propagate into the game's placement call.
        /// </summary>
        private static void Postfix(Player __instance, Piece piece)
        {
            try
            {
                if (__instance == Player.m_localPlayer)
                {
                    // Both callees receive every piece the local player places, whatever its kind.
                    SkaldLearn.OnOwnerPlanted(piece);
                    SkaldChatter.OnOwnerBuilt(piece);
                }
            }
            catch (Exception e) { CompanionsPlugin.Log.LogWarning("[Learn] plant hook: " + e.Message); }
        }
    }

    // Remember when the owner last pulled off a special attack.
    // We record the time, not the weapon.
    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    internal static class SkaldLearnSpecialPatch
    {
        /// <summary>
        /// __result is what StartAttack returned. Only a started secondary attack by the local
        /// player is stamped, and it is stamped with scaled game time.
        /// </summary>
        private static void Postfix(Humanoid __instance, bool secondaryAttack, bool __result)
        {
            if (__result && secondaryAttack && __instance == Player.m_localPlayer)
                SkaldLearn.OwnerSpecialAt = Time.time;
        }
    }

    // While the learning panel is open the player takes no input.
    [HarmonyPatch(typeof(PlayerController), "TakeInput")]
    internal static class SkaldLearnBlockControllerInput
    {
        /// <summary>
        /// Overwrites the result after the original method has run, so while any panel instance
        /// exists the game reads no input from this check.
        /// </summary>
        private static void Postfix(ref bool __result) { if (SkaldLearnPanel.IsOpen) __result = false; }
    }
    [HarmonyPatch(typeof(Player), "TakeInput")]
    internal static class SkaldLearnBlockPlayerInput
    {
        private static void Postfix(ref bool __result) { if (SkaldLearnPanel.IsOpen) __result = false; }
    }

    // Padawan mode panel. Six switches, each flipped and remembered on this
    // companion, so two companions can learn different things.
    internal sealed class SkaldLearnPanel : MonoBehaviour
    {
        /// <summary>
        /// The one open panel, or null. IsOpen and the input-blocking patches read it.
        /// </summary>
        internal static SkaldLearnPanel Instance;

        private CompanionSetup _companion;
        /// <summary>
        /// This is null when the companion has no ZNetView; every read of flags goes through it.
        /// </summary>
        private ZDO _zdo;
        private RectTransform _box;
        private TMP_FontAsset _font;
        private TextMeshProUGUI _summary;

        /// <summary>
        /// This is the currently selected control, shared between mouse hover and gamepad
        /// navigation.
        /// </summary>
        private Selectable _sel;
        /// <summary>
        /// This highlight outline is created on first use by ShowFrame.
        /// </summary>
        private RectTransform _frame;
        /// <summary>
        /// Seconds left before a held stick may move the selection again.
        /// </summary>
        private float _repeat;
        /// <summary>
        /// Navigable buttons, in the order MakeButton created them.
        /// </summary>
        private readonly List<Selectable> _nav = new List<Selectable>();
        /// <summary>
        /// Closures that repaint one button each from the ZDO.
        /// </summary>
        private readonly List<Action> _painters = new List<Action>();

        internal static bool IsOpen { get { return Instance != null; } }

        // Switch a category and remember it on this companion. Any category
        // switches the master on; the master with nothing below it ticks the usual ones.
        internal static void SetFlag(ZDO z, SkaldLearn.Cat c, bool on)
        {
            if (z == null) return;
            int f = z.GetInt(SkaldLearn.FlagsHash, 0);
            f = on ? (f | (int)c) : (f & ~(int)c);
            if (on && c != SkaldLearn.Cat.On && (f & (int)SkaldLearn.Cat.On) == 0) f |= (int)SkaldLearn.Cat.On;
            if (on && c == SkaldLearn.Cat.On && (f & (int)(SkaldLearn.Cat.Combat | SkaldLearn.Cat.Food | SkaldLearn.Cat.Gathering | SkaldLearn.Cat.Farming | SkaldLearn.Cat.Building)) == 0)
            {
                f |= (int)(SkaldLearn.Cat.Combat | SkaldLearn.Cat.Food | SkaldLearn.Cat.Gathering | SkaldLearn.Cat.Farming);   // ticking the master box switches the others on, and tells you
                if (Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, SkaldWrap.Wrap("Learning: Combat, Food, Gathering and Farming switched on too."));
            }
            z.Set(SkaldLearn.FlagsHash, f);
            CompanionsPlugin.Log.LogInfo("[Learn] switch " + c + " " + (on ? "ON" : "off") + " (flags " + f + ")");
        }

        internal static void Open(CompanionSetup c)
        {
            if (c == null) return;
            // Only one panel may exist, so an open one is destroyed before the new one takes
            // Instance.
            if (Instance != null) Destroy(Instance.gameObject);
            Instance = new GameObject("Skald_LearnPanel").AddComponent<SkaldLearnPanel>();
            Instance._companion = c;
            Instance._zdo = c.GetComponent<ZNetView>()?.GetZDO();
            // The switches are written to the companion's ZDO, so claim it here.
            var zn = c.GetComponent<ZNetView>();
            if (zn != null && !zn.IsOwner()) zn.ClaimOwnership();
            Instance.Build();
        }

        /// <summary>
        /// Every text element here goes through SkaldUi.Text with the same fixed final argument.
        /// </summary>
        private TextMeshProUGUI Text(Transform parent, string s, float size, TextAlignmentOptions al, bool bold = true)
        { return SkaldUi.Text(parent, s, size, al, bold, 11f); }

        // Anchored top-centre with an explicit size so layout does not fight us.
        private static void Place(RectTransform r, float x, float y, float w, float h)
        {
            // Anchors to the parent's top-centre, so x is the offset from the centre and a
            // negative y moves down from the top edge.
            r.anchorMin = new Vector2(0.5f, 1f); r.anchorMax = new Vector2(0.5f, 1f);
            r.pivot = new Vector2(0.5f, 0.5f);
            r.sizeDelta = new Vector2(w, h);
            r.anchoredPosition = new Vector2(x, y);
        }
        /// <summary>
        /// Fills the parent exactly; button labels use it to cover their button.
        /// </summary>
        private static void Stretch(RectTransform r) { r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one; r.offsetMin = Vector2.zero; r.offsetMax = Vector2.zero; }

        /// <summary>
        /// Buttons are always 46 tall. The label comes back through txt so the caller's painter can
        /// rewrite it later.
        /// </summary>
        private Button MakeButton(string label, float x, float y, float w, Color col, Action onClick, out TextMeshProUGUI txt)
        {
            GameObject bgo = new GameObject("B", typeof(RectTransform), typeof(Image), typeof(Button));
            bgo.transform.SetParent(_box, false);
            Place(bgo.GetComponent<RectTransform>(), x, y, w, 46f);
            bgo.GetComponent<Image>().color = col;
            txt = Text(bgo.transform, label, 20f, TextAlignmentOptions.Center);
            Stretch(txt.GetComponent<RectTransform>());
            Button b = bgo.GetComponent<Button>();
            b.onClick.AddListener(() => { onClick(); });
            // Buttons join the gamepad list in the order they are made.
            _nav.Add(b);
            return b;
        }

        private void Build()
        {
            GameObject cgo = new GameObject("Canvas", typeof(Canvas), typeof(CanvasScaler));
            cgo.transform.SetParent(transform, false);
            Canvas c = cgo.GetComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order draws this overlay above canvases that have a lower order.
            c.sortingOrder = 32000;
            CanvasScaler scaler = cgo.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Positions below are in 1920x1080 reference units and scale with the screen.
            scaler.referenceResolution = new Vector2(1920f, 1080f);

            // ~1000x880 dark panel, anchored centre.
            GameObject bgo = new GameObject("Box", typeof(RectTransform), typeof(Image));
            bgo.transform.SetParent(cgo.transform, false);
            _box = bgo.GetComponent<RectTransform>();
            _box.sizeDelta = new Vector2(1000f, 880f);
            bgo.GetComponent<Image>().color = new Color(0.12f, 0.08f, 0.05f, 0.96f);

            // Falls back to a generic name when there is no ZDO or no stored name.
            string who = _zdo != null ? _zdo.GetString(CompanionSetup.NameHash, "") : "";
            if (string.IsNullOrEmpty(who)) who = "Your companion";

            Place(Text(_box, "Padawan mode - " + who + " learns from you", 28f, TextAlignmentOptions.Center).GetComponent<RectTransform>(), 0f, -40f, 940f, 52f);
            Place(Text(_box, "When it's ON, " + who + " watches how YOU play and slowly copies what works: how close you fight, when you back off, which weapon and how often the special attack you use on each enemy, what you eat, what you gather and plant.\n" +
                "Only good, real fights count (you win, you keep half your health, no god/fly mode). Messing around barely moves it. Nothing is ever recorded from chat.\n" +
                "Turn it OFF while you goof around. 'Forget this session' undoes today; 'Reset learning' starts over (a copy is kept).",
                18f, TextAlignmentOptions.TopLeft, false).GetComponent<RectTransform>(), 0f, -165f, 920f, 170f);

            // These three arrays run in parallel: index i gives the flag, label and note for the
            // same row.
            SkaldLearn.Cat[] cats = { SkaldLearn.Cat.On, SkaldLearn.Cat.Combat, SkaldLearn.Cat.Food, SkaldLearn.Cat.Gathering, SkaldLearn.Cat.Farming, SkaldLearn.Cat.Building };
            string[] names = { "LEARN FROM ME", "Combat", "Food", "Gathering", "Farming", "Building" };
            string[] notes = { "master switch - needs a category below (turning it on ticks them)", "range, backing off, weapon, specials",
                "your favourite foods", "what you pick up - steers Live Your Life", "what you plant", "not yet - blueprints come later" };

            for (int i = 0; i < cats.Length; i++)
            {
                SkaldLearn.Cat cat = cats[i];
                // Rows are 56 apart: row 0 sits at -290 and row 5 (Building) at -570.
                float y = -290f - i * 56f;
                Place(Text(_box, names[i], 24f, TextAlignmentOptions.Left).GetComponent<RectTransform>(), -290f, y, 340f, 46f);
                Place(Text(_box, notes[i], 16f, TextAlignmentOptions.Left, false).GetComponent<RectTransform>(), 300f, y, 340f, 46f);
                TextMeshProUGUI lbl; Button b = null; Action paint = null;
                // lbl is assigned through out before any click can run this closure, so paint may
                // capture it.
                b = MakeButton("", 30f, y, 150f, Color.gray, () =>
                {
                    // The new state is the opposite of the current bit: a clear bit means the
                    // click turns it on.
                    bool on = ((SkaldLearn.Flags(_zdo) & cat) == 0);
                    SetFlag(_zdo, cat, on);
                    // Repaints all rows, because SetFlag may have set On or four categories as
                    // well.
                    foreach (Action a in _painters) a();
                }, out lbl);
                Image img = b.GetComponent<Image>();
                paint = () =>
                {
                    bool on = ((SkaldLearn.Flags(_zdo) & cat) != 0);
                    img.color = on ? new Color(0.2f, 0.55f, 0.2f, 1f) : new Color(0.3f, 0.3f, 0.3f, 1f);
                    lbl.text = on ? "ON" : "off";
                };
                // Paints once at build time so the button shows the stored state before any click.
                _painters.Add(paint); paint();
            }

            _summary = Text(_box, "", 16f, TextAlignmentOptions.TopLeft, false);
            Place(_summary.GetComponent<RectTransform>(), 0f, -665f, 920f, 110f);

            TextMeshProUGUI dlbl;
            Button drv = MakeButton("", 0f, -760f, 620f, Color.gray, () =>
            {
                // The drive setting is a separate ZDO value from the category flags, toggled by
                // its own button.
                bool on = !SkaldMind.DriveOn(_zdo);
                _zdo.Set(SkaldMind.DriveHash, on);
                CompanionsPlugin.Log.LogInfo("[Mind] drive switch " + (on ? "ON" : "off"));
                foreach (Action a in _painters) a();
                RefreshSummary();
            }, out dlbl);
            Image dimg = drv.GetComponent<Image>();
            _painters.Add(() =>
            {
                bool on = SkaldMind.DriveOn(_zdo);
                dimg.color = on ? new Color(0.2f, 0.45f, 0.6f, 1f) : new Color(0.3f, 0.3f, 0.3f, 1f);
                dlbl.text = on ? "Brain may drive fights: ON (once it has earned it)" : "Brain may drive fights: off (it only watches and learns)";
            });
            // Paints every button, the drive button included, and fills the summary text for the
            // first time.
            foreach (Action a in _painters) a();
            RefreshSummary();

            TextMeshProUGUI r;
            // The bottom row shares y -828. Each action shows the message it returns, then
            // refreshes the summary so the panel matches the new state.
            MakeButton("Forget this session", -345f, -828f, 250f, new Color(0.45f, 0.3f, 0.1f, 1f),
                () => { Player.m_localPlayer?.Message(MessageHud.MessageType.Center, SkaldWrap.Wrap(SkaldLearn.ForgetSession(_zdo))); RefreshSummary(); }, out r);
            MakeButton("Reset learning", -100f, -828f, 210f, new Color(0.5f, 0.15f, 0.1f, 1f),
                () => { Player.m_localPlayer?.Message(MessageHud.MessageType.Center, SkaldWrap.Wrap(SkaldLearn.Reset(_zdo))); RefreshSummary(); }, out r);
            MakeButton("Rebuild brain from history", 165f, -828f, 290f, new Color(0.2f, 0.35f, 0.5f, 1f),
                () => { Player.m_localPlayer?.Message(MessageHud.MessageType.Center, SkaldWrap.Wrap(SkaldMind.RebuildNow(_zdo))); RefreshSummary(); }, out r);
            // Close is passed directly as the click action, so A on the gamepad or a mouse click
            // both close the panel.
            MakeButton("Close", 390f, -828f, 140f, new Color(0.35f, 0.2f, 0.1f, 1f), Close, out r);

            CompanionsPlugin.Log.LogInfo("[Learn] panel opened, flags " + (int)SkaldLearn.Flags(_zdo));
        }

        private void RefreshSummary()
        {
            // Joins the learning, mind and memory summaries of this companion into one block.
            if (_summary != null) _summary.text = "What I've learned so far:\n" + SkaldLearn.Summary(_zdo, 3) +
                "\n" + SkaldMind.Summary(_zdo) + " " + SkaldMemory.Stats(_zdo);
        }

        private void Update()
        {
            // _companion == null also catches a companion object destroyed while the panel is
            // open.
            if (SkaldUi.EscapePressed() || SkaldUi.RightClicked() || ZInput.GetButtonDown("JoyButtonB") || ZInput.GetButtonDown("JoyBack") || _companion == null) { Close(); return; }

            SkaldUi.PanelMouse(_nav, ref _sel);
            // Stops here because this object is being torn down.
            if (Instance == null) return;   // PanelMouse may just have closed the panel
            // The first selection defaults to the first toggle made, LEARN FROM ME.
            if (_sel == null && _nav.Count > 0) _sel = _nav[0];

            Vector2 dir = Vector2.zero; bool firstPress = false;
            // A D-pad press wins over the stick and moves at once. The stick counts only beyond
            // 0.6 on an axis, and the larger axis decides. A tie goes vertical, so x 0.7, y 0.7
            // gives up.
            if (ZInput.GetButtonDown("JoyDPadUp")) { dir = Vector2.up; firstPress = true; }
            else if (ZInput.GetButtonDown("JoyDPadDown")) { dir = Vector2.down; firstPress = true; }
            else if (ZInput.GetButtonDown("JoyDPadLeft")) { dir = Vector2.left; firstPress = true; }
            else if (ZInput.GetButtonDown("JoyDPadRight")) { dir = Vector2.right; firstPress = true; }
            else
            {
                float x = ZInput.GetJoyLeftStickX(), y = ZInput.GetJoyLeftStickY();
                if (Mathf.Abs(y) > 0.6f || Mathf.Abs(x) > 0.6f)
                    dir = Mathf.Abs(y) >= Mathf.Abs(x) ? (y > 0 ? Vector2.up : Vector2.down) : (x > 0 ? Vector2.right : Vector2.left);
            }
            // Unscaled time keeps the repeat timing independent of the game's time scale.
            _repeat -= Time.unscaledDeltaTime;
            if (dir != Vector2.zero && (firstPress || _repeat <= 0f))
            {
                // A held stick steps the selection once every 0.22 seconds.
                _repeat = 0.22f;
                Vector2 cur = Center(_sel);
                Selectable best = null; float bestScore = float.MaxValue;
                foreach (Selectable s in _nav)
                {
                    if (s == _sel) continue;
                    // Only controls more than 5 units ahead in the pressed direction are
                    // candidates. Sideways offset is weighted 2.5 times. Moving down, a button 56
                    // below and 30 across scores 56 + 75 = 131, so one 112 straight below (score
                    // 112) wins.
                    Vector2 delta = Center(s) - cur;
                    float along = Vector2.Dot(delta, dir);
                    if (along <= 5f) continue;
                    float across = Mathf.Abs(dir.x != 0 ? delta.y : delta.x);
                    float score = along + across * 2.5f;
                    if (score < bestScore) { bestScore = score; best = s; }
                }
                // When no candidate lies ahead, the selection stays where it is.
                if (best != null) _sel = best;
            }
            // Letting go resets the countdown, so the next push moves at once.
            if (dir == Vector2.zero) _repeat = 0f;
            if (ZInput.GetButtonDown("JoyButtonA") && _sel is Button sb) sb.onClick.Invoke();
            ShowFrame();
        }

        /// <summary>
        /// GetWorldCorners gives bottom-left, top-left, top-right, bottom-right. The midpoint of
        /// corners 0 and 2 is the centre.
        /// </summary>
        private static Vector2 Center(Selectable s)
        {
            Vector3[] corners = new Vector3[4];
            ((RectTransform)s.transform).GetWorldCorners(corners);
            return ((Vector2)(corners[0] + corners[2]) * 0.5f);
        }

        private void ShowFrame()
        {
            if (_sel == null) return;
            if (_frame == null)
            {
                GameObject go = new GameObject("PadFrame", typeof(RectTransform));
                go.transform.SetParent(_box, false);
                _frame = go.GetComponent<RectTransform>();
                // Four 3-unit strips: 0 is the top edge, 1 the bottom, 2 the left and 3 the right.
                // They do not take raycasts, so clicks pass through to the button.
                for (int i = 0; i < 4; i++)
                {
                    GameObject seg = new GameObject("b", typeof(RectTransform), typeof(Image));
                    seg.transform.SetParent(go.transform, false);
                    seg.GetComponent<Image>().color = new Color(1f, 0.8f, 0.25f, 1f);
                    seg.GetComponent<Image>().raycastTarget = false;
                    RectTransform r = seg.GetComponent<RectTransform>();
                    r.anchorMin = i == 0 ? new Vector2(0f, 1f) : (i == 3 ? new Vector2(1f, 0f) : Vector2.zero);
                    r.anchorMax = i == 1 ? new Vector2(1f, 0f) : (i == 2 ? new Vector2(0f, 1f) : Vector2.one);
                    r.sizeDelta = i < 2 ? new Vector2(0f, 3f) : new Vector2(3f, 0f);
                    r.anchoredPosition = Vector2.zero;
                }
            }
            // Size the frame to the selected button.
            RectTransform bt = (RectTransform)_sel.transform;
            // Copying the button's rect works because the frame and the buttons share _box as
            // parent. Adding 8 leaves 4 on each side.
            _frame.anchorMin = bt.anchorMin; _frame.anchorMax = bt.anchorMax;
            _frame.pivot = bt.pivot; _frame.anchoredPosition = bt.anchoredPosition;
            _frame.sizeDelta = bt.sizeDelta + new Vector2(8f, 8f);
            // Last sibling draws the frame over the buttons.
            _frame.SetAsLastSibling();
            _frame.gameObject.SetActive(true);
        }

        private void Close()
        {
            // Clearing Instance first makes IsOpen false immediately, since Destroy only takes
            // effect at the end of the frame.
            Instance = null;
            Destroy(gameObject);
        }
    }
}
