/*
 * Keeps one wheel object for the whole session and reuses it on every Open. Open checks that the
 * player may command this companion, points the wheel at her and rebuilds the list of entries,
 * each one a label paired with the action it runs. OnGUI draws the entries on a ring while a
 * companion is set. A click closes the wheel first and then runs the entry's action, logging any
 * exception rather than letting it escape. Update closes the wheel on Esc, on right-click, or when
 * there is no local player. The wheel counts as visible exactly while a companion is set.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Companions
{
    /// <summary>
    /// The companion wheel (hold E looking at her): follow / stay, set home, bed (ZZZ), her jobs, and
    /// the windows only the wheel opens: Knowledge, Padawan, Life and Permissions.
    /// Esc or right-click closes it; an entry closes it too.
    /// </summary>
    internal sealed class CompanionRadialMenu : MonoBehaviour
    {
        /// <summary>
        /// The one shared wheel. It is created on the first Open and kept across scene loads; every
        /// later Open reuses it.
        /// </summary>
        internal static CompanionRadialMenu Instance;
        internal bool IsVisible { get { return _c != null; } }

        private CompanionSetup _c;
        private readonly List<KeyValuePair<string, Action>> _items = new List<KeyValuePair<string, Action>>();
        private GUIStyle _h, _b;

        internal static void Open(CompanionSetup c, Player p)
        {
            // Open needs both a companion and a player. A null for either returns with no message
            // at all.
            if (c == null || p == null) return;
            ZDO z = c.GetComponent<ZNetView>()?.GetZDO();
            // Only her owner, or a player whose permissions include the Commands bit, gets the
            // wheel. A missing ZDO refuses as well, and every refusal shows a centre message
            // naming her owner.
            if (z == null || (!SkaldPerms.IsOwner(z, p) && (SkaldPerms.For(z, p) & SkaldPerm.Commands) == 0))
            {
                p.Message(MessageHud.MessageType.Center, SkaldWrap.Wrap(SkaldSight.Name(c) + " takes orders from " + SkaldPerms.OwnerName(z) + " only."));
                return;
            }
            if (Instance == null)
            {
                var go = new GameObject("Skald_Wheel");
                DontDestroyOnLoad(go);
                Instance = go.AddComponent<CompanionRadialMenu>();
            }
            // _c must be set before Build runs, because Build reads it. IsVisible, Update and
            // OnGUI also start acting from this point.
            Instance._c = c;
            Instance.Build(p);
            SkaldHints.Used("wheel");
            CompanionsPlugin.Log.LogInfo("[Wheel] opened for " + SkaldSight.Name(c));
        }

        internal void Close()
        {
            // Closing only clears the companion. The entry list stays until the next Build
            // replaces it.
            if (_c == null) return;
            _c = null;
            CompanionsPlugin.Log.LogInfo("[Wheel] closed");
        }

        private void Build(Player p)
        {
            CompanionSetup c = _c;
            ZDO z = c.GetComponent<ZNetView>().GetZDO();
            // Clearing the list stops a reopen for another companion from keeping the previous
            // companion's actions.
            _items.Clear();
            // Each action captures c, z and p when the wheel is built. It therefore still acts on
            // the right companion after the click handler has already cleared _c.
            Add("Follow me", delegate { SkaldOrders.Wake(c, "wheel: follow"); SkaldLife.OwnerTookOver(c, z, "wheel: follow"); SkaldCommands.SetMode(c, z, CompanionActionMode.Follow); c.SetStayHome(false); c.SetFollow(true); Tell(p, c, "follows you."); });
            // This entry turns follow off but leaves Stay Home unchanged. Follow me is different:
            // it also switches Stay Home off.
            Add("Stay here", delegate { SkaldOrders.Wake(c, "wheel: stay"); SkaldLife.OwnerTookOver(c, z, "wheel: stay"); SkaldCommands.SetMode(c, z, CompanionActionMode.Follow); c.SetFollow(false); Tell(p, c, "waits here."); });
            // The home is set to where she stands, not to where the player stands. The radius in
            // the message is her stored one, 30 m when none is set.
            Add("Set home here", delegate { c.SetHomePosition(c.transform.position); Tell(p, c, "lives here now (home set, " + c.GetHomeRadius().ToString("F0") + " m)."); });
            Add("ZZZ  Go to bed", delegate { SkaldOrders.GoToBed(c); });
            foreach (SkaldLife.Job j in SkaldLife.Jobs)
            {
                // Each job entry's action keeps its own copy of that job's mode number.
                int mode = j.Mode;
                Add("Job: " + j.Name, delegate
                {
                    SkaldOrders.Wake(c, "wheel: " + SkaldLife.NameOfMode(mode));
                    SkaldLife.OwnerTookOver(c, z, "wheel job " + SkaldLife.NameOfMode(mode));
                    SkaldCommands.SetMode(c, z, mode);
                    Tell(p, c, "works: " + SkaldLife.NameOfMode(mode) + ".");
                });
            }
            Add("Knowledge", delegate { SkaldKnowPanel.Open(c); });
            Add("Padawan", delegate { SkaldLearnPanel.Open(c); });
            Add("Live your life", delegate { SkaldLifePanel.Open(c); });
            Add("Permissions", delegate { SkaldPermissionsPanel.Open(c); });
            // This entry does nothing by itself; the Close call in the click handler is what shuts
            // the wheel.
            Add("Close", delegate { });
        }

        private void Add(string text, Action a) { _items.Add(new KeyValuePair<string, Action>(text, a)); }

        private static void Tell(Player p, CompanionSetup c, string what)
        {
            p.Message(MessageHud.MessageType.Center, SkaldWrap.Wrap(SkaldSight.Name(c) + " " + what));
            CompanionTalk.Bark(c.gameObject, "action");
        }

        private void Update()
        {
            if (_c == null) return;
            // Once a companion is set, any of these three conditions closes the wheel on the next
            // frame.
            if (Player.m_localPlayer == null || SkaldUi.EscapePressed() || SkaldUi.RightClicked()) Close();
        }

        private void OnGUI()
        {
            if (_c == null) return;
            // The styles are built lazily here because GUI.skin can only be used during GUI calls.
            // They are built once and kept.
            if (_h == null)
            {
                _h = new GUIStyle(GUI.skin.label) { fontSize = 20, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
                _h.normal.textColor = new Color(1f, 0.85f, 0.40f);
                _b = new GUIStyle(GUI.skin.button) { fontSize = 15 };
            }
            // A low depth draws the wheel over GUI elements that have a higher depth.
            GUI.depth = -900;
            // The entries sit on a ring around the screen centre, the first at the top.
            Vector2 mid = new Vector2(Screen.width / 2f, Screen.height / 2f);
            GUI.Label(new Rect(mid.x - 150f, mid.y - 20f, 300f, 40f), SkaldSight.Name(_c), _h);
            float radius = 300f;
            for (int i = 0; i < _items.Count; i++)
            {
                // Entry i sits at i/Count of a full turn. With 12 entries they are 30° apart, and
                // entry 3 (90°) gives Sin 1, Cos 0, which places it straight right of centre.
                float a = i * Mathf.PI * 2f / _items.Count;
                // Because GUI y grows downward, subtracting Cos puts angle 0 at the top. The
                // offsets of 80 and 18 centre the 160×36 button on its point.
                Rect r = new Rect(mid.x + Mathf.Sin(a) * radius - 80f, mid.y - Mathf.Cos(a) * radius - 18f, 160f, 36f);
                if (GUI.Button(r, _items[i].Key, _b))
                {
                    KeyValuePair<string, Action> it = _items[i];
                    // Close runs before the action, so the wheel is already shut even when the
                    // action throws.
                    Close();
                    try { CompanionsPlugin.Log.LogInfo("[Wheel] " + it.Key); it.Value(); }
                    catch (Exception e) { CompanionsPlugin.Log.LogError("[Wheel] " + it.Key + " failed: " + e.Message); }
                    // Drawing stops here for this frame, so no further buttons are drawn or
                    // clicked once an action has run.
                    return;
                }
            }
        }
    }
}
