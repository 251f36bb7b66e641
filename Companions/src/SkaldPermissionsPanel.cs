/*
 * Shows a screen-space overlay where the local player turns four permission flags on or off for
 * each row of a companion's permission list, then writes the list back to the companion's ZDO.
 * Open replaces any existing panel, and Init loads the rows through SkaldPerms.Read, puts an
 * Everyone row first and adds nearby online players. Build then lays out the box and one switch
 * per row and column, registering every switch and the close button in _nav. Each frame, Update
 * handles mouse and gamepad navigation over _nav and draws a gold frame around the selection.
 * Close saves the rows, reports a summary and destroys the panel. The two Harmony postfixes make
 * TakeInput return false while a panel exists.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Companions
{
    // Per-player interaction setup: choose who may do what with YOUR companion.
    // Per-player permission panel on the same fonts as the skill panel. Columns: Inventory, Grave,
    // Commands, Talk. Owner always has all four. The "allow others" flag maps onto the Everyone row.
    internal sealed class SkaldPermissionsPanel : MonoBehaviour
    {
        /// <summary>
        /// Only one panel exists at a time, and IsOpen (read by the input-blocking patches) is just
        /// whether this is set.
        /// </summary>
        internal static SkaldPermissionsPanel Instance;
        private CompanionSetup _companion;
        /// <summary>
        /// Stays null when the companion has no ZNetView, and Close then skips saving.
        /// </summary>
        private ZDO _zdo;
        /// <summary>
        /// Rows in display order. The switch closures edit these objects in place, so Close writes
        /// exactly what was toggled.
        /// </summary>
        private List<SkaldPermEntry> _entries;
        private GameObject _root; private RectTransform _box; private TMP_FontAsset _font;
        internal static bool IsOpen => Instance != null;

        internal static void Open(CompanionSetup c)
        {
            if (c == null) return;
            // A second Open discards the current panel without saving, because Destroy does not
            // run Close.
            if (Instance != null) Destroy(Instance.gameObject);
            Instance = new GameObject("Skald_PermissionsPanel").AddComponent<SkaldPermissionsPanel>();
            Instance.Init(c);
        }

        private void Init(CompanionSetup c)
        {
            _companion = c;
            var znv = c.GetComponent<ZNetView>();
            _zdo = znv != null ? znv.GetZDO() : null;
            _entries = SkaldPerms.Read(_zdo);
            // Read only creates row 0 when the legacy allow-others bool is set, so it is added
            // here with no flags. Write keeps row 0 even when it has no flags.
            if (!_entries.Exists(e => e.Id == 0)) _entries.Insert(0, new SkaldPermEntry { Id = 0, Name = "Everyone", Flags = SkaldPerm.None });
            // Add online players that are not listed yet
            var players = Player.GetAllPlayers();
            var me = Player.m_localPlayer;
            foreach (var p in players)
            {
                // The local player gets no row, since SkaldPerms.For grants the owner every flag
                // anyway.
                if (p == null || p == me) continue;
                long id = p.GetPlayerID();
                var found = _entries.Find(x => x.Id == id);
                // Rows already stored keep their flags and only take the player's current name.
                if (found != null) { found.Name = p.GetPlayerName(); continue; }
                _entries.Add(new SkaldPermEntry { Id = id, Name = p.GetPlayerName(), Flags = SkaldPerm.None });
            }
            foreach (var t in UnityEngine.Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsSortMode.None))
                if (t.font != null) { _font = t.font; break; }
            Build();
            CompanionsPlugin.Log.LogInfo("[Perms] panel opened: " + _entries.Count + " rows");
        }

        // Dialog fonts; wraps so the scripts read without a side scroll.
        private TextMeshProUGUI Text(Transform parent, string s, float size, TextAlignmentOptions al) =>
            SkaldUi.Text(parent, s, size, al, wrap: true);

        private void Build()
        {
            _root = new GameObject("Canvas", typeof(Canvas), typeof(UnityEngine.UI.CanvasScaler));
            _root.transform.SetParent(transform, false);
            var canvas = _root.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Above the dialogs so the gold dot shows on top of everything.
            canvas.sortingOrder = 32000;
            var scaler = _root.GetComponent<UnityEngine.UI.CanvasScaler>();
            scaler.uiScaleMode = UnityEngine.UI.CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);

            var boxGo = new GameObject("Box", typeof(RectTransform), typeof(Image));
            boxGo.transform.SetParent(_root.transform, false);
            _box = boxGo.GetComponent<RectTransform>();
            int rows = _entries.Count;
            // 250 units cover the title, help text, headings and close button, plus 58 per row, so
            // 5 rows give a height of 540.
            _box.sizeDelta = new Vector2(1000f, 250f + rows * 58f);
            boxGo.GetComponent<Image>().color = new Color(0.12f, 0.08f, 0.05f, 0.96f);

            string name = _zdo != null ? _zdo.GetString(CompanionSetup.NameHash, "") : "";
            if (name.Length == 0) name = "your companion";
            Place(Text(_box, "Permissions - " + name, 30f, TextAlignmentOptions.Center).GetComponent<RectTransform>(),
                0, -38, 940, 50);
            Place(SkaldUi.Text(_box,
                "Choose what each player may do. You (the owner) can always do everything. Talk works while you are online.\n" +
                "Players appear here when they are online near you. Mouse: move the gold dot and click. Right-click or Esc closes.",
                17f, TextAlignmentOptions.Center, wrap: false).GetComponent<RectTransform>(), 0, -94, 940, 56);
            var titles = new[] { "Inventory", "Grave", "Commands", "Talk" };
            // Column X positions shared by the heading and every row, so the titles sit above
            // their own column.
            for (int c = 0; c < 4; c++)
                Place(Text(_box, titles[c], 18f, TextAlignmentOptions.Center).GetComponent<RectTransform>(), -20 + c * 140f, -146, 130, 30);
            for (int r = 0; r < rows; r++)
            {
                var e = _entries[r];
                // Rows step down by 58 from -196, so row 2 sits at -312.
                float y = -196f - r * 58f;
                Place(Text(_box, e.Id == 0 ? "Everyone" : e.Name, 22f, TextAlignmentOptions.Left).GetComponent<RectTransform>(), -330, y, 260, 44);
                SkaldPerm[] cols = { SkaldPerm.Inventory, SkaldPerm.Grave, SkaldPerm.Commands, SkaldPerm.Talk };
                // Switch centres are -20, 120, 260 and 400, the same formula as the headings.
                for (int c = 0; c < 4; c++) MakeSwitch(e, cols[c], -20f + c * 140f, y);
            }
            var closeGo = new GameObject("Close", typeof(RectTransform), typeof(Image), typeof(Button));
            closeGo.transform.SetParent(_box, false);
            // Place anchors to the top, so a 540-high box puts the button centre at -496, which is
            // 44 above the bottom edge.
            Place(closeGo.GetComponent<RectTransform>(), 0, -_box.sizeDelta.y + 44, 240, 50);
            closeGo.GetComponent<Image>().color = new Color(0.35f, 0.2f, 0.1f, 1f);
            Stretch(Text(closeGo.transform, "Save & Close", 22f, TextAlignmentOptions.Center).GetComponent<RectTransform>());
            var closeBtn = closeGo.GetComponent<Button>();
            closeBtn.onClick.AddListener(Close);
            // The close button is last in _nav, after every switch in row order.
            _nav.Add(closeBtn);
        }

        private void MakeSwitch(SkaldPermEntry e, SkaldPerm flag, float x, float y)
        {
            var go = new GameObject("Sw", typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(_box, false);
            Place(go.GetComponent<RectTransform>(), x, y, 120, 44);
            var img = go.GetComponent<Image>();
            var t = Text(go.transform, "", 20f, TextAlignmentOptions.Center);
            Stretch(t.GetComponent<RectTransform>());
            // Reads e.Flags on every call, so repainting after a toggle shows the current bit.
            System.Action paint = () =>
            {
                bool on = (e.Flags & flag) != 0;
                img.color = on ? new Color(0.2f, 0.55f, 0.2f, 1f) : new Color(0.3f, 0.3f, 0.3f, 1f);
                t.text = on ? "ON" : "off";
            };
            paint();
            var btn = go.GetComponent<Button>();
            btn.onClick.AddListener(() =>
            {
                // XOR flips only this column's bit in memory. Nothing reaches the ZDO until Close.
                e.Flags ^= flag;
                paint();
                CompanionsPlugin.Log.LogInfo("[Perms] " + (e.Id == 0 ? "Everyone" : e.Name) + ": " + SkaldPerms.Describe(e.Flags));
            });
            _nav.Add(btn);
        }

        // Generic placement: centred anchor, y is anchored to top
        private static void Place(RectTransform r, float x, float y, float w, float h)
        {
            // Anchored to the parent's top centre: x is the offset from the horizontal middle, and
            // a negative y moves down from the top edge.
            r.anchorMin = new Vector2(0.5f, 1f); r.anchorMax = new Vector2(0.5f, 1f);
            r.pivot = new Vector2(0.5f, 0.5f);
            r.sizeDelta = new Vector2(w, h);
            r.anchoredPosition = new Vector2(x, y);
        }
        private static void Stretch(RectTransform r)
        {
            // Fills the parent exactly, which is used for the labels inside buttons.
            r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one;
            r.offsetMin = Vector2.zero; r.offsetMax = Vector2.zero;
        }

        private void Update()
        {
            // Every way out goes through Close, so Esc, right-click and pad B or Back also save. A
            // destroyed companion closes the panel too.
            if (SkaldUi.EscapePressed() || SkaldUi.RightClicked() || ZInput.GetButtonDown("JoyButtonB") || ZInput.GetButtonDown("JoyBack") || _companion == null) { Close(); return; }
            SkaldUi.PanelMouse(_nav, ref _sel);
            // Instance is null once Close has run, so the rest of this frame is skipped in that
            // case.
            if (Instance == null) return;
            // The gamepad starts on the first control, which is the Everyone row's Inventory
            // switch.
            if (_sel == null && _nav.Count > 0) _sel = _nav[0];

            Vector2 dir = Vector2.zero;
            bool instant = false;
            // D-pad presses move at once. The stick must pass 0.6 on an axis, and the larger axis
            // wins, so lx 0.7 with ly 0.65 moves right.
            if (ZInput.GetButtonDown("JoyDPadUp")) { dir = Vector2.up; instant = true; }
            else if (ZInput.GetButtonDown("JoyDPadDown")) { dir = Vector2.down; instant = true; }
            else if (ZInput.GetButtonDown("JoyDPadLeft")) { dir = Vector2.left; instant = true; }
            else if (ZInput.GetButtonDown("JoyDPadRight")) { dir = Vector2.right; instant = true; }
            else
            {
                float lx = ZInput.GetJoyLeftStickX(), ly = ZInput.GetJoyLeftStickY();
                if (Mathf.Abs(ly) > 0.6f || Mathf.Abs(lx) > 0.6f)
                    dir = Mathf.Abs(ly) >= Mathf.Abs(lx) ? (ly > 0 ? Vector2.up : Vector2.down) : (lx > 0 ? Vector2.right : Vector2.left);
            }
            // Uses unscaled time so the repeat still counts down if the game's time scale is
            // changed.
            _repeat -= Time.unscaledDeltaTime;
            if (dir != Vector2.zero && (instant || _repeat <= 0f))
            {
                // A held stick moves one step every 0.22 seconds.
                _repeat = 0.22f;
                var nxt = Nearest(_sel, dir);
                if (nxt != null) _sel = nxt;
            }
            // Letting go resets the timer, so the next stick push moves immediately.
            if (dir == Vector2.zero) _repeat = 0f;
            // Pad A fires the same onClick listeners as a mouse click.
            if (ZInput.GetButtonDown("JoyButtonA") && _sel is Button b) b.onClick.Invoke();
            ShowFrame();
        }

        private static Vector2 Center(Selectable s)
        {
            var corners = new Vector3[4];
            ((RectTransform)s.transform).GetWorldCorners(corners);
            // The midpoint of the bottom-left and top-right world corners.
            return (corners[0] + corners[2]) * 0.5f;
        }
        private Selectable Nearest(Selectable from, Vector2 dir)
        {
            if (from == null) return null;
            Vector2 c = Center(from);
            Selectable best = null; float bestScore = float.MaxValue;
            foreach (var s in _nav)
            {
                if (s == from) continue;
                Vector2 delta = Center(s) - c;
                float along = Vector2.Dot(delta, dir);
                // Only controls more than 5 units ahead along the pressed direction count.
                // Controls level with or behind the current one are skipped.
                if (along <= 5f) continue;
                float across = Mathf.Abs(dir.x != 0 ? delta.y : delta.x);
                // Sideways offset costs 2.5 times as much. Moving right, a target at (140, 0)
                // scores 140 and beats one at (100, 40), which scores 200.
                float score = along + across * 2.5f;
                if (score < bestScore) { bestScore = score; best = s; }
            }
            return best;
        }
        private void ShowFrame()
        {
            if (_sel == null) return;
            // The frame is built once, on first use, as four 3-unit gold bars that ignore
            // raycasts.
            if (_frame == null)
            {
                var f = new GameObject("PadFrame", typeof(RectTransform));
                f.transform.SetParent(_box, false);
                _frame = f.GetComponent<RectTransform>();
                foreach (int edge in new[] { 0, 1, 2, 3 })
                {
                    var bar = new GameObject("b", typeof(RectTransform), typeof(Image));
                    bar.transform.SetParent(f.transform, false);
                    bar.GetComponent<Image>().color = new Color(1f, 0.8f, 0.25f, 1f);
                    bar.GetComponent<Image>().raycastTarget = false;
                    var r = bar.GetComponent<RectTransform>();
                    // Edge 0 is the top strip, 1 the bottom, 2 the left and 3 the right.
                    r.anchorMin = edge == 0 ? new Vector2(0, 1) : edge == 1 ? Vector2.zero : edge == 2 ? Vector2.zero : new Vector2(1, 0);
                    r.anchorMax = edge == 0 ? Vector2.one : edge == 1 ? new Vector2(1, 0) : edge == 2 ? new Vector2(0, 1) : Vector2.one;
                    r.sizeDelta = edge < 2 ? new Vector2(0, 3) : new Vector2(3, 0);
                    r.anchoredPosition = Vector2.zero;
                }
            }
            var src = (RectTransform)_sel.transform;
            // Copies the selected control's layout. This lines up because every control in _nav is
            // a child of _box placed with Place.
            _frame.anchorMin = src.anchorMin; _frame.anchorMax = src.anchorMax;
            _frame.pivot = src.pivot; _frame.anchoredPosition = src.anchoredPosition;
            // Adding 8 leaves a 4-unit margin on every side of the control.
            _frame.sizeDelta = src.sizeDelta + new Vector2(8, 8);
            // Moved to last sibling so it draws over the switches.
            _frame.SetAsLastSibling();
            _frame.gameObject.SetActive(true);
        }

        private void Close()
        {
            if (_zdo != null && _entries != null && _companion != null)
            {
                var z = _companion.GetComponent<ZNetView>();
                // Takes ownership of the companion's ZNetView before writing, so this client is
                // the ZDO's owner when it sets the values.
                if (z != null && !z.IsOwner()) z.ClaimOwnership();
                // Write drops player rows with no flags and clears the legacy allow-others bool.
                SkaldPerms.Write(_zdo, _entries);
                var parts = new List<string>();
                // Only rows with at least one flag appear in the summary. An empty list is
                // reported as owner only.
                foreach (var e in _entries) if (e.Flags != SkaldPerm.None) parts.Add((e.Id == 0 ? "Everyone" : e.Name) + ": " + SkaldPerms.Describe(e.Flags));
                CompanionsPlugin.Log.LogInfo("[Perms] saved: " + (parts.Count > 0 ? string.Join("; ", parts) : "owner only"));
                var pl = Player.m_localPlayer;
                if (pl != null) pl.Message(MessageHud.MessageType.Center,
                    SkaldWrap.Wrap(parts.Count > 0 ? "Permissions saved:\n" + string.Join("\n", parts) : "Permissions saved: only you."));
            }
            // Cleared before Destroy, because Unity destroys the object later in the frame, so
            // IsOpen turns false immediately.
            Instance = null;
            Destroy(gameObject);
        }

        // Gamepad support, same pattern as the text panel
        private readonly List<Selectable> _nav = new List<Selectable>();
        // Frame shown on the highlighted switch - the colour change alone is easy to miss
        private RectTransform _frame;
        /// <summary>
        /// Null until the first Update picks the first control or the mouse selects one.
        /// </summary>
        private Selectable _sel;
        /// <summary>
        /// Seconds left before a held stick may move the selection again.
        /// </summary>
        private float _repeat;
    }

    // The panel takes the input while it is open so the hotbar, actions and attacks do not react too
    // (gamepad buttons run through the same game actions as the keyboard once a token for them exists).
    [HarmonyPatch(typeof(PlayerController), "TakeInput")]
    internal static class SkaldPermsBlockControllerInput
    { private static void Postfix(ref bool __result) { if (SkaldPermissionsPanel.IsOpen) __result = false; } }

    /// <summary>
    /// Blocks Player.TakeInput as well as the controller's, so neither input path acts while the
    /// panel is open.
    /// </summary>
    [HarmonyPatch(typeof(Player), "TakeInput")]
    internal static class SkaldPermsBlockPlayerInput
    { private static void Postfix(ref bool __result) { if (SkaldPermissionsPanel.IsOpen) __result = false; } }
}
