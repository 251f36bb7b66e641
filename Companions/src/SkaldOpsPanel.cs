/*
 * An in-game overlay of companion commands that exists as its own GameObject only while it is
 * open, with the static Instance serving as the open flag. Open creates the single instance and
 * Close destroys it, and two Harmony postfixes at the end read that flag to refuse player input
 * meanwhile. Every Layout event in OnGUI rebuilds the command list from the local player's loaded
 * companion. Mouse clicks in OnGUI and the stick, D-pad and key handling in Update both run
 * entries through Run. Two sub-pages, the button list and the player's own options, replace the
 * main list while their flags are set, and a shared message line shows results. Find and Release
 * carry small timers across frames: a server lookup polled from Update, and a five-second
 * double-press confirmation.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Companions
{
    /// <summary>
    /// One panel of commands for your companion.
    /// Controller: B (the east button) or SELECT/BACK closes it. Keyboard: J or Esc.
    /// While it is open the player takes no input.
    /// </summary>
    internal sealed class SkaldOpsPanel : MonoBehaviour
    {
        /// <summary>
        /// Set by Open and cleared by Close; IsOpen and both input patches only test it for null.
        /// </summary>
        internal static SkaldOpsPanel Instance;
        internal static bool IsOpen { get { return Instance != null; } }

        /// <summary>
        /// Index into _items on the main page; Update wraps it and Build clamps it when the list
        /// shrinks.
        /// </summary>
        private int _sel;
        /// <summary>
        /// Countdown in unscaled seconds between repeated steps while a direction is held.
        /// </summary>
        private float _repeat;
        /// <summary>
        /// Opening time in unscaled seconds, used by the 0.3 s grace period in Update.
        /// </summary>
        private float _openedAt;
        /// <summary>
        /// Row on the My options page, kept in 0..3 to match MyLines and MyToggle.
        /// </summary>
        private int _mySel;

        internal static void Open(string why)
        {
            // Refuses without a local player or while a panel exists, so this path never makes a
            // second one; why is only logged.
            if (Player.m_localPlayer == null || IsOpen) return;
            Instance = new GameObject("Skald_OpsPanel").AddComponent<SkaldOpsPanel>();
            Instance._openedAt = Time.unscaledTime;
            SkaldHints.Used("ops");
            CompanionsPlugin.Log.LogInfo("[Ops] panel opened (" + why + ")");
        }

        /// <summary>
        /// Instance is cleared before Destroy, so IsOpen turns false at once and the input patches
        /// let go on the same frame, even though the object is only removed at the end of the
        /// frame.
        /// </summary>
        internal void Close()
        {
            Instance = null;
            Destroy(gameObject);
            CompanionsPlugin.Log.LogInfo("[Ops] panel closed");
        }

        private static Gamepad Pad()
        {
            // Any exception reading the current gamepad is reported the same way as having no
            // gamepad.
            try { return Gamepad.current; } catch (Exception) { return null; }
        }

        // A button, from ZInput or straight from the controller.
        private static bool Btn(string button, Func<Gamepad, UnityEngine.InputSystem.Controls.ButtonControl> pick)
        {
            // ZInput is asked first and its exceptions are swallowed; only when it reports nothing
            // does the raw control chosen by pick get checked, so a press from either source
            // counts.
            bool pressed = false;
            try { pressed = ZInput.GetButtonDown(button); }
            catch (Exception) { }
            if (pressed) return true;
            Gamepad g = Pad();
            try { return g != null && pick(g).wasPressedThisFrame; }
            catch (Exception) { return false; }
        }

        // ----- the menu ------------------------------------------------

        private float _releaseArmed = -10f;
        /// <summary>
        /// Starts true so Update ignores all input until the opening key has been let go.
        /// </summary>
        private bool _waitRelease = true;
        /// <summary>
        /// Feedback shown under the list; while empty, the key help is shown instead.
        /// </summary>
        private string _msg = "";
        /// <summary>
        /// Label and action pairs, rebuilt on each Layout event, so the delegates capture that
        /// build's player and companion.
        /// </summary>
        private readonly List<KeyValuePair<string, Action>> _items = new List<KeyValuePair<string, Action>>();
        /// <summary>
        /// When set, OnGUI shows the full button list and confirm only clears this flag.
        /// </summary>
        private bool _btnPage;
        /// <summary>
        /// When set, OnGUI shows MyLines and navigation moves _mySel instead of _sel.
        /// </summary>
        private bool _myPage;
        /// <summary>
        /// Created lazily in OnGUI, because GUI.skin can only be read during a GUI call.
        /// </summary>
        private GUIStyle _titleStyle, _textStyle, _buttonStyle, _selectedStyle, _credit;
        /// <summary>
        /// Rebuilt every Layout so the teleport countdown, stance and toggle labels stay current,
        /// and rows appear or vanish as the companion loads, rests or gains a home. Companion rows
        /// are added only when c is not null; the list always ends with Close, so it is never
        /// empty.
        /// </summary>
        private void Build(Player p, CompanionSetup c)
        {
            _items.Clear();
            _items.Add(new KeyValuePair<string, Action>("HELP!  (wake, come, fight 2 min)", delegate { SkaldOrders.Help(p, "Ops panel"); Close(); }));

            float tele = SkaldOrders.TeleportLeft();
            // The panel closes only when Teleport returns true, so a refused teleport leaves it
            // open for another choice.
            _items.Add(new KeyValuePair<string, Action>(tele > 0
                ? "Teleport to me  (ready in " + SkaldOrders.Clock(tele) + ")"
                : "Teleport to me", delegate { if (SkaldOrders.Teleport(p, "Ops panel")) Close(); }));

            if (c != null)
            {
                // Can be null when the companion has no network view; the delegates below use
                // null-conditional calls on it.
                ZDO zdo = c.GetComponent<ZNetView>()?.GetZDO();
                // Follow takes network ownership, wakes the companion, hands control from
                // SkaldLife back to the owner, resets the stored action mode to Follow, then
                // clears Stay Home and turns following on.
                _items.Add(new KeyValuePair<string, Action>("Follow me", delegate { Own(c); SkaldOrders.Wake(c, "Ops: follow");
                    SkaldLife.OwnerTookOver(c, zdo, "Ops: follow");
                    zdo?.Set(CompanionSetup.ActionModeHash, CompanionActionMode.Follow, false);
                    c.SetStayHome(false); c.SetFollow(true); c.ApplyFollowMode(CompanionActionMode.Follow, false); _msg = "Following you."; }));
                // Same sequence as Follow, but only turns following off and leaves Stay Home as it
                // is.
                _items.Add(new KeyValuePair<string, Action>("Stay here", delegate { Own(c); SkaldOrders.Wake(c, "Ops: stay");
                    SkaldLife.OwnerTookOver(c, zdo, "Ops: stay");
                    zdo?.Set(CompanionSetup.ActionModeHash, CompanionActionMode.Follow, false);
                    c.SetFollow(false); _msg = "Waiting here."; }));
                if (c.HasHomePosition())
                    _items.Add(new KeyValuePair<string, Action>("Go home", delegate { Own(c); SkaldOrders.Wake(c, "Ops: home"); zdo?.Set(CompanionSetup.ActionModeHash, CompanionActionMode.Follow, false); c.SetFollow(false); c.SetStayHome(true); _msg = "Heading home (Stay Home is on)."; }));
                CompanionRest rs = c.GetComponent<CompanionRest>();
                // Wake is listed only while the rest component reports resting or moving toward a
                // rest spot.
                if (rs != null && (rs.IsResting || rs.IsNavigating))
                    _items.Add(new KeyValuePair<string, Action>("Wake up", delegate { Own(c); _msg = SkaldOrders.Wake(c, "Ops: wake") ? "Awake." : "Already awake."; }));
                string[] stanceNames = new string[] { "Balanced", "Passive", "Ranged", "Melee" };
                // The clamp keeps the name lookup inside the four names. A press cycles with
                // modulo 4, e.g. Melee (3) becomes (3+1)%4 = 0, Balanced.
                int st = Mathf.Clamp(c.GetCombatStance(), 0, 3);
                _items.Add(new KeyValuePair<string, Action>("Stance: " + stanceNames[st] + "  (press to change)",
                    delegate { Own(c); int n = (c.GetCombatStance() + 1) % 4; c.SetCombatStance(n); _msg = "Stance: " + stanceNames[n] + "."; }));
                // Each of these closes this panel before showing the other one.
                if (c.HasHomePosition())
                    _items.Add(new KeyValuePair<string, Action>("Show home zone", delegate { Close(); HomeZonePanel.EnsureInstance(); HomeZonePanel.Instance.Show(c); }));
                _items.Add(new KeyValuePair<string, Action>("Farm zones", delegate { Close(); FarmZonePlacer.EnsureInstance(); FarmZonePlacer.Enter(c); }));
            }

            // Flips the config value directly; the label shows the new state on the next Layout.
            _items.Add(new KeyValuePair<string, Action>("Boss fights: come by itself - " + (ModConfig.BossCallsCompanion.Value ? "ON" : "OFF"),
                delegate { ModConfig.BossCallsCompanion.Value = !ModConfig.BossCallsCompanion.Value;
                    _msg = ModConfig.BossCallsCompanion.Value ? "A boss near you calls your companion to fight." : "Boss fights: only when you call (HELP)."; }));
            _items.Add(new KeyValuePair<string, Action>("All buttons (controller + keyboard)", delegate { _btnPage = true; }));
            if (c != null)
                _items.Add(new KeyValuePair<string, Action>("Go to bed  (nearest bed, 60 m, at night)", delegate { Own(c); _msg = SkaldOrders.GoToBed(c); }));
            _items.Add(new KeyValuePair<string, Action>("My options (hints, map pin, bag)", delegate { _myPage = true; }));
            // Non-admins still get a greyed row whose action only explains the restriction.
            if (SkaldRules.IsAdmin)
                _items.Add(new KeyValuePair<string, Action>("Settings  (admin)", delegate { Close(); ConfigPanel.Instance?.Show(); }));
            else
                _items.Add(new KeyValuePair<string, Action>("<color=#777777>Settings - admins only</color>", delegate { _msg = "Companion Settings are for admins only on this server."; }));
            // Find and Release are offered when a companion is loaded or a name is stored for a
            // companion that is not loaded.
            if (c != null || SkaldCall.StoredName().Length > 0)
                _items.Add(new KeyValuePair<string, Action>("Find my companion", delegate { Find(p, c); }));
            if (c != null || SkaldCall.StoredName().Length > 0)
                _items.Add(new KeyValuePair<string, Action>("Release / start over...", delegate { ReleaseAny(p, c); }));
            _items.Add(new KeyValuePair<string, Action>("Close", Close));

            // Keeps the selection valid after the list shrinks, e.g. 12 rows with _sel 11 becoming
            // 10 rows moves it to 9.
            if (_sel >= _items.Count) _sel = _items.Count - 1;
            if (_sel < 0) _sel = 0;
        }

        /// <summary>
        /// Claims network ownership only when this client does not hold it; without a network view
        /// it does nothing.
        /// </summary>
        private static void Own(CompanionSetup c)
        {
            ZNetView z = c.GetComponent<ZNetView>();
            if (z != null && !z.IsOwner()) z.ClaimOwnership();
        }

        /// <summary>
        /// A loaded companion is answered at once. Otherwise a server lookup is sent and FindTick
        /// polls for its reply on later frames.
        /// </summary>
        private void Find(Player p, CompanionSetup c)
        {
            // Loaded near the player - say which direction and how far, on the hints line and in the log.
            if (c != null)
            {
                float dist = Vector3.Distance(p.transform.position, c.transform.position);
                _msg = SkaldSight.Name(c) + " is " + SkaldMetal.Where(p.transform.position, c.transform.position)
                     + " - close enough to see.";
                CompanionsPlugin.Log.LogInfo("[Find] " + _msg);
                return;
            }
            // Not loaded near the player - ask the server, which holds the zone data.
            _findAt = Time.time;
            SkaldMetal.AskNow();
            _msg = "Asking the server where " + SkaldCall.StoredName() + " is ...";
            CompanionsPlugin.Log.LogInfo("[Find] asked the server where your companion is");
        }

        // Only the owner may release a loaded companion; a companion that is not loaded is released
        // from the player's profile instead.
        private void ReleaseAny(Player p, CompanionSetup c)
        {
            // With no companion loaded, release works on the player's profile entry instead.
            if (c == null) { Release(p); return; }
            ZNetView view = c.GetComponent<ZNetView>();
            ZDO z = view?.GetZDO();
            // Stops when there is no network data or SkaldPerms does not report this player as
            // owner.
            if (z == null || !SkaldPerms.IsOwner(z, p)) { _msg = "Only the owner can release this companion."; return; }
            string name = SkaldSight.Name(c);
            // Two-step confirmation: the first press stores the time and the second within 5 s
            // proceeds. _releaseArmed starts at -10, so the first press always arms. Armed at 100
            // s: a press at 103 s releases, one at 106 s arms again.
            if (Time.unscaledTime - _releaseArmed > 5f)
            {
                _releaseArmed = Time.unscaledTime;
                _msg = "Press again within 5 s to RELEASE " + name + " (start over). Their items go into a grave only you can open; their skills are lost; their diary is kept on your PC.";
                return;
            }
            // Disarms, so any later release must be confirmed again.
            _releaseArmed = -10f;
            CompanionsPlugin.Log.LogWarning("[NewCompanion] Player released companion '" + name + "' from the Ops panel (start over)");
            // Memory is archived from the network data before the despawn, then the tombstone,
            // release record and despawn notice follow.
            SkaldMemory.Archive(z);
            c.PrepareForDespawn();
            c.DespawnWithTombstone();
            SkaldLearn.Released(z);
            SkaldNewCompanion.OnDespawned(name);
            Humanoid gone = c.GetComponent<Humanoid>();
            // Drops the death callbacks before the network object is destroyed below.
            if (gone != null) gone.m_onDeath = null;
            CompanionManager.CancelFor(p.GetPlayerID().ToString());
            // The panel is closed before the view is destroyed.
            Close();
            if (view != null) view.Destroy();
        }

        private void Release(Player p)
        {
            if (Time.unscaledTime - _releaseArmed > 5f)
            {
                _releaseArmed = Time.unscaledTime;
                _msg = "Press again within 5 s to RELEASE your lost companion (their memories, brain and knowledge carry over to the next one).";
                return;
            }
            _releaseArmed = -10f;
            // The profile key includes the world UID, so each world keeps its own stored
            // companion; without ZNet there is no key and nothing is released.
            string lostKey = ZNet.instance != null ? "Skald_Companion_" + ZNet.instance.GetWorldUID() : null;
            string lostName;
            if (lostKey == null || !p.m_customData.TryGetValue(lostKey, out lostName)) { _msg = "Nothing to release."; return; }
            p.m_customData.Remove(lostKey);
            CompanionManager.CancelFor(p.GetPlayerID().ToString());
            // Saves the profile so the removed entry is also gone from disk.
            Game.instance?.SavePlayerProfile(false, false);
            CompanionsPlugin.Log.LogWarning("[NewCompanion] Player released lost companion \"" + lostName + "\" from the Ops panel (memory, brain and knowledge carry over)");
            p.Message(MessageHud.MessageType.Center, SkaldWrap.Wrap(lostName + " has been released.\nPress J to create a new companion - your new companion keeps the memories, brain and knowledge."));
            Close();
        }
        /// <summary>
        /// Negative means no server lookup is pending.
        /// </summary>
        private float _findAt = -1f;
        /// <summary>
        /// Runs every Update. A reply from SkaldMetal stamped at or after the request wins;
        /// otherwise after 6 s the companion is reported as not found. Asked at 50 s: a reply
        /// stamped 52 s succeeds, with none by 56 s the not-found message appears. Both outcomes
        /// clear _findAt.
        /// </summary>
        private void FindTick()
        {
            if (_findAt < 0f) return;
            if (SkaldMetal.LastHereAt >= _findAt)
            {
                Player p = Player.m_localPlayer;
                float d = p != null ? Vector3.Distance(p.transform.position, SkaldMetal.LastHerePos) : 0f;
                // Without a local player the direction is left empty.
                string where = p != null ? SkaldMetal.Where(p.transform.position, SkaldMetal.LastHerePos) : "";
                _msg = (SkaldMetal.LastHereName.Length > 0 ? SkaldMetal.LastHereName : "Your companion")
                     + " is " + where + " - pinned on your map. Tap J (HELP) to call them.";
                CompanionsPlugin.Log.LogInfo("[Find] " + _msg);
                _findAt = -1f;
            }
            else if (Time.time - _findAt > 6f)
            {
                _msg = SkaldCall.StoredName() + " is not in this world any more (the server could not find them). If they died and their grave is gone, choose Release / start over - you keep their memories.";
                CompanionsPlugin.Log.LogWarning("[Find] the server did not find your companion in the world");
                _findAt = -1f;
            }
        }

        private void Update()
        {
            // Closes itself when the local player is gone.
            if (Player.m_localPlayer == null) { Close(); return; }
            FindTick();

            // The hotkey that opened this panel (J) may still be held on the first frames and would
            // close it or pick a command by accident. Wait for it to be let go once, then the panel listens.
            if (_waitRelease)
            {
                // Stays waiting while J or the view key is held, and for 0.3 s after opening in
                // any case.
                if (Input.GetKey(KeyCode.J) || SkaldOrders.ViewHeld() || Time.unscaledTime - _openedAt < 0.3f) return;
                _waitRelease = false;
            }

            // Escape, right click, J, the east button or select closes the panel.
            if (SkaldUi.EscapePressed() || SkaldUi.RightClicked() || Input.GetKeyDown(KeyCode.J)
                || Btn("JoyButtonB", delegate(Gamepad g) { return g.buttonEast; })
                || Btn("JoyBack", delegate(Gamepad g) { return g.selectButton; }))
            {
                Close(); return;
            }

            // Choose with the controller's stick / D-pad or the arrow keys.
            float vertical = 0f;
            Gamepad gp = Pad();
            if (gp != null)
            {
                // Stick Y is negated so pushing down moves down the list; the D-pad overrides the
                // stick, and the arrow keys below override both.
                try { vertical = -gp.leftStick.ReadValue().y; if (gp.dpad.down.isPressed) vertical = 1f; else if (gp.dpad.up.isPressed) vertical = -1f; }
                catch (Exception) { }
            }
            if (Input.GetKey(KeyCode.DownArrow)) vertical = 1f; else if (Input.GetKey(KeyCode.UpArrow)) vertical = -1f;
            // Past a 0.5 deadzone the first step is immediate, then one every 0.22 s while held;
            // letting go resets the timer, so the next push moves at once.
            if (Mathf.Abs(vertical) > 0.5f)
            {
                if (_repeat <= 0f)
                {
                    // Adding 4 keeps the result positive: from row 0, up gives (0-1+4)%4 = 3, the
                    // Back row.
                    if (_myPage) _mySel = (_mySel + (vertical > 0 ? 1 : -1) + 4) % 4;
                    else _sel += vertical > 0 ? 1 : -1;
                    _repeat = 0.22f;
                }
                _repeat -= Time.unscaledDeltaTime;
            }
            else _repeat = 0f;
            // Wraps both ways, e.g. _sel -1 with 10 rows gives ((-1%10)+10)%10 = 9.
            if (_items.Count > 0) _sel = ((_sel % _items.Count) + _items.Count) % _items.Count;

            // Confirm closes the button page, toggles on the options page, or otherwise runs the
            // selected row.
            if (Btn("JoyButtonA", delegate(Gamepad g) { return g.buttonSouth; }) || Input.GetKeyDown(KeyCode.Return))
            {
                if (_btnPage) { _btnPage = false; return; }
                if (_myPage) { MyToggle(); return; }
                if (_sel >= 0 && _sel < _items.Count) Run(_items[_sel]);
            }
        }

        // ----- My options (the player's own settings) ------------------

        private string[] MyLines()
        {
            // Four rows matching _mySel's range and MyToggle's cases; the last row, Back, leaves
            // the page.
            return new string[] {
                "Hints when I look at my companion: " + ModConfig.QuickHints.Value,
                "My companion's map marker blue: " + (ModConfig.MapPinBlue.Value ? "ON" : "OFF"),
                "Open its bag with mine (" + ModConfig.OpenBagRange.Value.ToString("0.#") + " m): " + (ModConfig.OpenBagWithMine.Value ? "ON" : "OFF"),
                "Back",
            };
        }
        private void MyToggle()
        {
            switch (_mySel)
            {
                case 0:
                    string v = ModConfig.QuickHints.Value;
                    // Any value other than "Off" becomes "Off", and "Off" becomes "Always".
                    ModConfig.QuickHints.Value = v == "Off" ? "Always" : "Off";
                    break;
                case 1:
                    ModConfig.MapPinBlue.Value = !ModConfig.MapPinBlue.Value;
                    break;
                case 2:
                    ModConfig.OpenBagWithMine.Value = !ModConfig.OpenBagWithMine.Value;
                    break;
                default:
                    // Back leaves the page without logging.
                    _myPage = false;
                    return;
            }
            // MyLines re-reads the config, so the log shows the row with its new value.
            CompanionsPlugin.Log.LogInfo("[Ops] My options: " + MyLines()[_mySel]);
        }

        private void Run(KeyValuePair<string, Action> it)
        {
            // Exceptions from a command are logged and shown on the message line instead of
            // escaping Update or OnGUI.
            try { CompanionsPlugin.Log.LogInfo("[Ops] " + it.Key); it.Value(); }
            catch (Exception ex) { CompanionsPlugin.Log.LogError("[Ops] " + it.Key + " failed: " + ex.Message); _msg = "That did not work - see the log."; }
        }

        private static string Compass(Vector3 from, Vector3 to)
        {
            // Height is ignored; under 1 m horizontally counts as here.
            Vector3 d = to - from; d.y = 0f;
            if (d.sqrMagnitude < 1f) return "here";
            // Atan2(x, z) measures clockwise from +z toward +x, e.g. d = (1, 0, 1) gives 45, NE.
            float a = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            if (a < 0f) a += 360f;
            string[] pts = new string[] { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
            // The modulo folds the top sector back to N, e.g. 350 / 45 rounds to 8, and 8 % 8 = 0.
            return pts[Mathf.RoundToInt(a / 45f) % 8];
        }

        private string Status(Player p, CompanionSetup c)
        {
            // Without a loaded companion only a single line is returned, based on the stored name.
            if (c == null)
            {
                string storedName = SkaldCall.StoredName();
                if (storedName.Length == 0) return "You have no companion in this world - press J to make one.";
                return storedName + " is far away (not loaded near you). HELP calls them to you.";
            }
            ZDO z = c.GetComponent<ZNetView>()?.GetZDO();
            Character ch = c.GetComponent<Character>();
            Humanoid hu = c.GetComponent<Humanoid>();
            CompanionStamina st = c.GetComponent<CompanionStamina>();
            CompanionRest rs = c.GetComponent<CompanionRest>();
            Vector3 mine = p.transform.position, his = c.transform.position;
            int mode = z != null ? z.GetInt(CompanionSetup.ActionModeHash, 0) : 0;
            // Priority: SkaldLife's flag, then any nonzero action mode's name, then follow, home
            // or waiting.
            string doing = z != null && z.GetBool(SkaldLife.OnHash, false) ? "living their life"
                : mode != 0 ? SkaldLife.NameOfMode(mode).ToLowerInvariant()
                : (c.GetFollow() ? "following you" : (c.GetStayHome() ? "at home" : "waiting"));
            // Sleeping is tested first, so a sleeping companion shows only ASLEEP.
            if (rs != null && rs.IsSleeping) doing += ", ASLEEP";
            else if (rs != null && rs.IsResting) doing += ", resting";
            string weapon = "bare hands";
            ItemDrop.ItemData w = hu != null ? hu.GetCurrentWeapon() : null;
            if (w != null && w.m_shared != null)
            {
                weapon = SkaldKnow.Localize(w.m_shared.m_name);
                if (w.m_shared.m_useDurability)
                    weapon += string.Format(" ({0:F0} %", w.GetMaxDurability() > 0f ? w.m_durability / w.GetMaxDurability() * 100f : 0f) + (w.m_durability <= 0f ? " BROKEN" : "") + ")";
                // Sums all ammo stacks of the weapon's ammo type, e.g. stacks of 50 and 20 give
                // arrows 70.
                if (!string.IsNullOrEmpty(w.m_shared.m_ammoType) && hu.GetInventory() != null)
                {
                    int arrows = 0;
                    foreach (ItemDrop.ItemData it in hu.GetInventory().GetAllItems())
                        if (it != null && it.m_shared.m_ammoType == w.m_shared.m_ammoType && it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo)
                            arrows += it.m_stack;
                    weapon += ", arrows " + arrows;
                }
            }
            string[] stanceNames = new string[] { "Balanced", "Passive", "Ranged", "Melee" };
            string line1 = string.Format("<b>{0}</b>  -  {1:F0} m {2}  -  {3}",
                z?.GetString(CompanionSetup.NameHash, "Companion"),
                Vector3.Distance(mine, his),
                Compass(mine, his), doing);
            // Missing health or stamina components leave their numbers blank instead of failing.
            string line2 = string.Format("Health {0:F0}/{1:F0}   Stamina {2:F0}/{3:F0}   Stance {4}",
                ch?.GetHealth(), ch?.GetMaxHealth(), st?.Stamina, st?.MaxStamina, stanceNames[Mathf.Clamp(c.GetCombatStance(), 0, 3)]);
            string line3 = "Weapon " + weapon;
            // The home line carries its own newline and is empty when Stay Home is off.
            string home = c.GetStayHome() ? string.Format("<color=#ffb84d>Stay Home is ON</color> - leashed to home ({0:F0} m)\n", c.GetHomeRadius()) : "";
            float tl = SkaldOrders.TeleportLeft();
            string line4 = "Teleport " + (tl > 0 ? "ready in " + SkaldOrders.Clock(tl) : "ready");
            string help = SkaldOrders.HelpActive(c) ? "   <color=#ffb84d>HELPING</color>" : "";
            return line1 + "\n" + line2 + help + "\n" + line3 + "\n" + home + line4;
        }

        /// <summary>
        /// OnGUI runs several times per frame; rebuilding only on Layout keeps the same rows for
        /// that frame's later events, as IMGUI needs matching controls between Layout and Repaint.
        /// </summary>
        private void OnGUI()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            if (_titleStyle == null)
            {
                _titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 20, fontStyle = FontStyle.Bold };
                _titleStyle.normal.textColor = new Color(1f, 0.85f, 0.40f);
                _textStyle = new GUIStyle(GUI.skin.label) { fontSize = 16, wordWrap = true, richText = true };
                _textStyle.normal.textColor = Color.white;
                _buttonStyle = new GUIStyle(GUI.skin.button) { fontSize = 17, alignment = TextAnchor.MiddleLeft };
                _buttonStyle.normal.textColor = Color.white;
                _buttonStyle.richText = true; // the admin-only Settings line is greyed with a colour tag
                _selectedStyle = new GUIStyle(_buttonStyle);
                _selectedStyle.normal.textColor = new Color(1f, 0.85f, 0.40f);
                _selectedStyle.fontStyle = FontStyle.Bold;
                _credit = new GUIStyle(GUI.skin.label) { fontSize = 12, fontStyle = FontStyle.Italic, alignment = TextAnchor.UpperRight };
                _credit.normal.textColor = new Color(0.85f, 0.65f, 0.25f, 0.9f);
            }
            CompanionSetup c = SkaldCall.LoadedOwn(p);
            if (Event.current.type == EventType.Layout) Build(p, c);

            // A low depth draws this above GUI drawn with higher depth values.
            GUI.depth = -900;
            float w = Mathf.Min(620f, Screen.width - 40f);
            float rowH = 34f;
            // Main-page height grows with the rows, e.g. 12 rows give 210 + 12 × 38 + 40 = 706 px.
            float height = _myPage ? 360f
                : _btnPage ? Mathf.Min(Screen.height - 40f, 700f)
                : 210f + _items.Count * (rowH + 4f) + 40f;
            // Centered, with the top kept at least 20 px from the screen edge.
            Rect r = new Rect((Screen.width - w) / 2f, Mathf.Max(20f, (Screen.height - height) / 2f), w, height);
            Color oldColor = GUI.color;
            GUI.color = new Color(0.85f, 0.65f, 0.25f, 1f);
            // The gold rectangle is 2 px larger on each side; the dark fill drawn over it leaves
            // it as a border.
            GUI.DrawTexture(new Rect(r.x - 2f, r.y - 2f, r.width + 4f, r.height + 4f), Texture2D.whiteTexture);
            GUI.color = new Color(0.06f, 0.07f, 0.09f, 0.97f);
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = oldColor;
            GUI.Label(new Rect(r.x + 16f, r.y + 10f, w - 32f, 28f), "Companion Ops", _titleStyle);
            GUI.Label(new Rect(r.xMax - 340f, r.y + 14f, 324f, 20f), "QuareTec · crafted by Rowan Hale", _credit);

            if (_myPage)
            {
                string[] rows = MyLines();
                for (int i = 0; i < rows.Length; i++)
                {
                    bool on = i == _mySel;
                    // A click selects the row and toggles it, the same as A or Enter.
                    if (GUI.Button(new Rect(r.x + 16f, r.y + 50f + i * 42f, w - 32f, 36f), (on ? "▶ " : "   ") + rows[i], on ? _selectedStyle : _buttonStyle)) { _mySel = i; MyToggle(); }
                }
                GUI.Label(new Rect(r.x + 16f, r.y + 60f + rows.Length * 42f, w - 32f, 60f),
                    "Up / down = choose   A / Enter = change   B / Esc = close" + (SkaldRules.IsAdmin ? "" : "\nEverything else is set by the server admins."), _textStyle);
                // Returns so the main page is not drawn beneath.
                return;
            }

            if (_btnPage)
            {
                GUI.Label(new Rect(r.x + 16f, r.y + 42f, w - 32f, height - 100f), SkaldHints.FullList(), _textStyle);
                if (GUI.Button(new Rect(r.x + 16f, r.yMax - 50f, w - 32f, 34f), "Back  (A / Enter)", _selectedStyle)) _btnPage = false;
                return;
            }

            GUI.Label(new Rect(r.x + 16f, r.y + 42f, w - 32f, 140f), Status(p, c), _textStyle);
            float y = r.y + 186f;
            for (int i = 0; i < _items.Count; i++)
            {
                bool on = i == _sel;
                // A click sets the selection and runs the row through Run, the same path as A or
                // Enter.
                if (GUI.Button(new Rect(r.x + 16f, y, w - 32f, rowH), (on ? "▶ " : "   ") + _items[i].Key, on ? _selectedStyle : _buttonStyle)) { _sel = i; Run(_items[i]); }
                y += rowH + 4f;
            }
            // A message replaces the key help until the panel is reopened.
            GUI.Label(new Rect(r.x + 16f, y + 2f, w - 32f, 36f), _msg.Length > 0 ? _msg : "D-pad / stick or arrows = choose   A / Enter = press   B / Esc = close", _textStyle);
        }
    }

    // While the panel is open the player takes no input.
    [HarmonyPatch(typeof(PlayerController), "TakeInput")]
    internal static class SkaldOpsBlockControllerInput
    {
        /// <summary>
        /// Runs after the original method and overrides its result only while the panel is open.
        /// </summary>
        static void Postfix(ref bool __result) { if (SkaldOpsPanel.IsOpen) __result = false; }
    }

    [HarmonyPatch(typeof(Player), "TakeInput")]
    internal static class SkaldOpsBlockPlayerInput
    {
        /// <summary>
        /// The same override for the player's TakeInput, so both checks refuse input while the
        /// panel is open.
        /// </summary>
        static void Postfix(ref bool __result) { if (SkaldOpsPanel.IsOpen) __result = false; }
    }
}
