using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Companions
{
    /// <summary>
    /// Everything that happens to the hired companions, timestamped into LogOutput.log. When somebody reports a
    /// problem, this is how we see their save.
    /// Owner-only: all companions of one player live in the same area and client, so anybody else logging would
    /// only duplicate them.
    /// </summary>
    internal static class SkaldTrace
    {
        /// <summary>
        /// Raising this resets job, grave target, formation slot and patrol/sleep once for every
        /// owned companion whose stored version is lower.
        /// </summary>
        internal const int DataVersion = 2;
        /// <summary>
        /// This hash keys a value stored in the ZDO, so it has to be the same in every session.
        /// Renaming the string would leave every stored version unread, and all companions would be
        /// migrated again.
        /// </summary>
        private static readonly int DataKey = "Skald_DataVersion".GetStableHashCode();
        private static float _nextState, _nextBeat;
        private static readonly Dictionary<int, Dictionary<string, string>> _last = new Dictionary<int, Dictionary<string, string>>();
        private static readonly HashSet<int> _migrated = new HashSet<int>();
        private static bool _versionChecked;

        internal static bool Own(CompanionSetup c, out ZDO z)
        {
            z = c.GetComponent<ZNetView>()?.GetZDO();
            var local = Player.m_localPlayer;
            // The owner is stored as the player ID in string form, so the comparison is between
            // strings.
            return z != null && local != null && z.GetString(CompanionSetup.OwnerHash, "") == local.GetPlayerID().ToString();
        }

        private static string ItemName(ItemDrop.ItemData it)
        {
            // "-" marks an empty slot.
            return it?.m_shared != null ? it.m_shared.m_name.Replace("$item_", "") : "-";
        }

        internal static Dictionary<string, string> Snapshot(CompanionSetup c, ZDO z)
        {
            var d = new Dictionary<string, string>();
            var h = c.GetComponent<Humanoid>();
            var ai = c.GetComponent<CompanionAI>();
            var harvest = c.GetComponent<HarvestController>();
            var rest = c.GetComponent<CompanionRest>();
            int mode = z.GetInt(CompanionSetup.ActionModeHash, CompanionActionMode.Follow);
            string job = "mode" + mode;
            // The job reads like "mode0/harvest-moving/resting", so the command and the current
            // activity change independently.
            if (harvest != null && harvest.IsActive) job += harvest.IsMoving ? "/harvest-moving" : "/harvest-working";
            if (rest != null && rest.IsResting) job += "/resting";
            d["job"] = job;                                  // what command, and what he is doing about it
            d["brain"] = SkaldDirector.Get(c.gameObject).Mode.ToString();
            // A missing Character compares unequal to true and reads "no".
            d["swimming"] = c.GetComponent<Character>()?.IsSwimming() == true ? "yes" : "no";
            d["follow"] = c.GetFollow() ? "on" : "off";      // his own obedience toggles
            d["stayHome"] = c.GetStayHome() ? "on" : "off";
            d["wander"] = c.GetWander() ? "on" : "off";
            d["stance"] = c.GetCombatStance().ToString();
            var tgt = ai != null ? ai.GetTargetCreature() : null;
            d["target"] = tgt != null ? tgt.m_name.Replace("$enemy_", "") : "none";
            if (h != null)
            {
                d["right"] = ItemName(CompanionSetup._rightItemField?.GetValue(h) as ItemDrop.ItemData);
                d["left"] = ItemName(CompanionSetup._leftItemField?.GetValue(h) as ItemDrop.ItemData);
                d["armor"] = ItemName(c.GetHelmetItem()) + "," + ItemName(c.GetChestItem()) + "," + ItemName(c.GetLegsItem());
                d["attacking"] = h.InAttack() ? "yes" : "no";
                // Above 0.5 m/s a companion counts as walking or running, otherwise still.
                d["moving"] = h.GetVelocity().magnitude > 0.5f ? (h.IsRunning() ? "run" : "walk") : "still";
                d["inv"] = (h.GetInventory()?.NrOfItems() ?? 0) + " items";
            }
            return d;
        }

        private static string Vitals(CompanionSetup c)
        {
            var ch = c.GetComponent<Character>();
            var st = c.GetComponent<CompanionStamina>();
            var food = c.GetComponent<CompanionFood>();
            var sb = new StringBuilder();
            if (ch != null) sb.Append($"hp {ch.GetHealth():F0}/{ch.GetMaxHealth():F0}");
            if (st != null) sb.Append($" stam {st.Stamina:F0}/{st.MaxStamina:F0} swim {st.SwimBar:F0}/{st.SwimBarMax:F0}");
            if (food != null)
            {
                sb.Append(" food[");
                for (int i = 0; i < 3; i++)
                {
                    var f = food.GetFood(i);
                    if (i > 0) sb.Append(", ");
                    // Remaining time is rounded up to whole minutes, e.g. 61 s shows as 2m.
                    sb.Append(f.IsActive ? $"{f.ItemName.Replace("$item_", "")} {Mathf.CeilToInt(f.RemainingTime / 60f)}m" : "-");
                }
                sb.Append(']');
            }
            return sb.ToString();
        }

        internal static void Tick()
        {
            var p = Player.m_localPlayer;
            if (p == null) return;
            // This runs once per session, at the first Tick with a local player. The flag is not
            // cleared in this class.
            if (!_versionChecked)
            {
                _versionChecked = true;
                PlayerVersionCleanup(p);
            }
            float now = Time.time;
            if (now >= _nextState)
            {
                // Time.time is scaled game time, so while timeScale is 0 no polls run. _nextState
                // and _nextBeat start at 0, so the first Tick does both at once.
                _nextState = now + 0.25f;
                foreach (var c in CompanionSetup.AllCompanions)
                {
                    if (c == null || !Own(c, out var z)) continue;
                    // Migrate runs before the snapshot, so the first "now tracking" line already
                    // shows the reset values.
                    Migrate(c, z);
                    var d = Snapshot(c, z);
                    // Tracking is keyed by Unity instance id. A companion object re-created after
                    // a reload gets a new id, so it is logged as newly tracked and checked for
                    // migration again. The DataKey stamp stops the reset itself from repeating.
                    int id = c.GetInstanceID();
                    if (_last.TryGetValue(id, out var prev))
                    {
                        StringBuilder sb = null;
                        foreach (var kv in d)
                        {
                            // When the key was absent before, old stays null and prints as "?".
                            if (prev.TryGetValue(kv.Key, out var old) && old == kv.Value) continue;
                            if (sb == null) sb = new StringBuilder("[State] ");
                            else sb.Append(" | ");
                            sb.Append(kv.Key).Append(' ').Append(old ?? "?").Append(" -> ").Append(kv.Value);
                        }
                        // Vitals are appended only when at least one field changed.
                        if (sb != null) CompanionsPlugin.Log.LogInfo(sb.ToString() + "   (" + Vitals(c) + ")");
                    }
                    else CompanionsPlugin.Log.LogInfo($"[State] now tracking {z.GetString(CompanionSetup.NameHash, "Companion")}: " + Join(d) + "   (" + Vitals(c) + ")");
                    // The snapshot is replaced every poll, so each line shows only what changed
                    // since the previous 0.25 s poll.
                    _last[id] = d;
                }
            }
            if (now >= _nextBeat)
            {
                _nextBeat = now + 60f;
                int n = 0;
                // The live log level rides along, and the rest of this line says which build is in use.
                var beat = new StringBuilder($"[Heartbeat] log={SkaldLog.Level?.Value} skald={CompanionsPlugin.PluginVersion}");
                foreach (var c in CompanionSetup.AllCompanions)
                {
                    if (!Own(c, out var z)) continue;
                    n++;
                    float dist = Vector3.Distance(c.transform.position, p.transform.position);
                    beat.Append($"\n    {z.GetString(CompanionSetup.NameHash, "Companion")} {dist:F0} m away | {Vitals(c)} | ")
                        .Append(Join(Snapshot(c, z)));
                }
                beat.Append($"\n    your companions loaded here: {n}");
                // The hot spots, as they accumulated since the last beat.
                beat.Append(SkaldLog.TakeQuietReport());
                CompanionsPlugin.Log.LogInfo(beat.ToString());
            }
        }

        private static string Join(Dictionary<string, string> d)
        {
            var sb = new StringBuilder();
            foreach (var kv in d)
            {
                if (sb.Length > 0) sb.Append(", ");
                sb.Append(kv.Key).Append('=').Append(kv.Value);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reconcile a companion with what the current version means. Everything the player extended or taught is
        /// kept: name, looks, home, owner, skills, food, every obedience toggle. What a version's logic could leave
        /// behind is reset, once per companion, and logged together with what changed. Owner-side only.
        /// </summary>
        private static void Migrate(CompanionSetup c, ZDO z)
        {
            int id = c.GetInstanceID();
            // The id is recorded before the owner and version checks, so each instance is examined
            // once per session whatever the outcome. A companion first seen while another client
            // owns it is not looked at again in this session.
            if (_migrated.Contains(id)) return;
            _migrated.Add(id);
            // Only the network owner of the body may clear its flags.
            ZNetView nv = c.GetComponent<ZNetView>();
            if (nv == null || !nv.IsOwner()) return;
            int v = z.GetInt(DataKey, 0);
            if (v >= DataVersion) return;
            var changes = new List<string>();
            if (z.GetInt(CompanionSetup.ActionModeHash, 0) != CompanionActionMode.Follow) { z.Set(CompanionSetup.ActionModeHash, CompanionActionMode.Follow, false); changes.Add("job -> Follow"); }
            if (z.GetLong(CompanionSetup.TombstoneIdHash, 0) != 0) { z.Set(CompanionSetup.TombstoneIdHash, 0L); changes.Add("old grave-recovery target"); }
            // The formation slot and patrol/sleep flags are reset and listed even when they
            // already held the defaults.
            z.Set(CompanionSetup.FormationSlotHash, 0, false); changes.Add("formation slot");
            z.Set(ZDOVars.s_patrol, false); z.Set(ZDOVars.s_sleeping, false); changes.Add("patrol/sleep flags");
            // Stamping the version last means the reset does not repeat on later sessions. A
            // companion with no stamp reads as 0 and is always migrated.
            z.Set(DataKey, DataVersion, false);
            CompanionsPlugin.Log.LogInfo($"[Migrate] {z.GetString(CompanionSetup.NameHash, "Companion")}: data v{v} -> v{DataVersion}. " +
                $"Reset: {string.Join(", ", changes)}. Kept: inventory, skills, name, looks, owner, home, food, toggles.");
        }

        /// <summary>
        /// One-time housekeeping per Skald version, per player: stale Skald_ResolvedGraves_ custom-data notes are removed.
        /// </summary>
        private static void PlayerVersionCleanup(Player p)
        {
            try
            {
                // With no stored version, old is null and is logged as "none". The same version as
                // the running build means there is nothing to do.
                p.m_customData.TryGetValue("Skald_LastVersion", out string old);
                if (old == CompanionsPlugin.PluginVersion) return;
                var removed = new List<string>();
                // The keys are copied first because removing from a Dictionary while enumerating
                // it throws InvalidOperationException.
                foreach (var key in new List<string>(p.m_customData.Keys))
                    if (key.StartsWith("Skald_ResolvedGraves_", StringComparison.Ordinal))
                    {
                        p.m_customData.Remove(key);
                        removed.Add(key);
                    }
                // The version is stamped even when nothing was removed, so the scan runs once per
                // version.
                p.m_customData["Skald_LastVersion"] = CompanionsPlugin.PluginVersion;
                CompanionsPlugin.Log.LogInfo($"[Migrate] player {p.GetPlayerName()}: Skald {old ?? "none"} -> {CompanionsPlugin.PluginVersion}. " +
                    $"Cleared stale: {(removed.Count > 0 ? string.Join(", ", removed) : "nothing")}. Kept: 'has a companion' marker.");
            }
            catch (Exception e) { CompanionsPlugin.Log.LogWarning($"[Migrate] player cleanup failed: {e.Message}"); }
        }

        /// <summary>
        /// Plugin-folder housekeeping: the language file and speech file of the last session move to _old\&lt;version&gt;
        /// when the version changes, so shipped defaults are actually used and nothing an older build wrote overrides them.
        /// </summary>
        internal static void FolderVersionCleanup(string pluginDir)
        {
            try
            {
                string mark = System.IO.Path.Combine(pluginDir, "skald_version.txt");
                // Without a mark file, this fallback name also becomes the backup folder name.
                string old = System.IO.File.Exists(mark) ? System.IO.File.ReadAllText(mark).Trim() : "pre-0.2.2";
                if (old == CompanionsPlugin.PluginVersion) return;
                string backup = System.IO.Path.Combine(pluginDir, "_old", old);
                var moved = new List<string>();
                foreach (var f in new[] { System.IO.Path.Combine("Translations", "English.json"), "speech.json" })
                {
                    string p = System.IO.Path.Combine(pluginDir, f);
                    if (!System.IO.File.Exists(p)) continue;
                    string dest = System.IO.Path.Combine(backup, f);
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(dest));
                    // File.Move throws when the destination exists, so a second backup for the
                    // same old version gets a time suffix, e.g. speech.json.142305, instead of
                    // failing.
                    if (System.IO.File.Exists(dest)) dest += "." + DateTime.Now.ToString("HHmmss");
                    System.IO.File.Move(p, dest);
                    moved.Add(f);
                }
                // The mark is written only after every move succeeds. If a move throws, the catch
                // skips this line and the next start tries the cleanup again.
                System.IO.File.WriteAllText(mark, CompanionsPlugin.PluginVersion);
                CompanionsPlugin.Log.LogInfo($"[Migrate] plugin folder {old} -> {CompanionsPlugin.PluginVersion}: moved stale " +
                    $"{(moved.Count > 0 ? string.Join(", ", moved) : "nothing")} to _old\\{old} (fresh defaults will be written).");
            }
            catch (Exception e) { CompanionsPlugin.Log.LogWarning($"[Migrate] folder cleanup failed: {e.Message}"); }
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    internal static class SkaldTraceAttack
    {
        private static void Postfix(Humanoid __instance, Character target, bool secondaryAttack, bool __result)
        {
            if (!SkaldDeathRecorder.IsCompanion(__instance)) return;
            var st = __instance.GetComponent<CompanionStamina>();
            var w = __instance.GetCurrentWeapon();
            CompanionsPlugin.Log.LogInfo($"[Attack] {(secondaryAttack ? "power " : "")}swing with {w?.m_shared?.m_name ?? "fists"}" + $" at {(target ? target.m_name : "-")} -> {(__result ? "started" : "REFUSED")}" + $"{(st != null ? $" stam {st.Stamina:F0}/{st.MaxStamina:F0}" : "")}");
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
    internal static class SkaldTraceEquip
    {
        private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result)
        {
            if (!SkaldDeathRecorder.IsCompanion(__instance) || item == null) return;
            CompanionsPlugin.Log.LogInfo($"[Gear] equip {item.m_shared?.m_name} q{item.m_quality} dur {item.m_durability:F0} -> " + (__result ? "ok" : "refused"));   // refusals logged, not just state
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
    internal static class SkaldTraceUnequip
    {
        private static void Prefix(Humanoid __instance, ItemDrop.ItemData item)
        {
            // A prefix, because after the original runs IsItemEquiped would already be false.
            // Calls for items that are not equipped are not logged.
            if (!SkaldDeathRecorder.IsCompanion(__instance) || item == null || !__instance.IsItemEquiped(item)) return;
            CompanionsPlugin.Log.LogInfo($"[Gear] unequip {item.m_shared?.m_name}   by:" + SkaldDeathRecorder.Chain(3, 4));
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup))]
    internal static class SkaldTracePickup
    {
        private static void Postfix(Humanoid __instance, GameObject go, bool __result)
        {
            // Only pickups the original accepted are noted.
            if (!__result || !SkaldDeathRecorder.IsCompanion(__instance) || go == null) return;
            var it = go.GetComponent<ItemDrop>();
            // A failure here must not stop the pickup line below from being written.
            try { if (it != null) SkaldContext.NotePickup(SkaldKnow.Localize(it.m_itemData.m_shared.m_name), it.m_itemData.m_stack); }
            catch (Exception) { /* diagnostics must never block an action */ }
            CompanionsPlugin.Log.LogInfo($"[Pickup] {(it != null ? $"{it.m_itemData.m_shared.m_name} x{it.m_itemData.m_stack}" : go.name)}");
        }
    }

    /// <summary>
    /// A tree falls (TreeBase.SpawnLog): companions in its fall zone step out of the way.
    /// </summary>
    [HarmonyPatch(typeof(TreeBase), "SpawnLog")]
    internal static class SkaldTreeFallWatch
    {
        private static void Postfix(TreeBase __instance, Vector3 hitDir) =>
            SkaldTreeWatch.Warn(__instance.transform.position, hitDir);
    }

    /// <summary>Breaking trunk logs after the fall (TreeLog.Destroy), the same warning.</summary>
    [HarmonyPatch(typeof(TreeLog), "Destroy")]
    internal static class SkaldLogBreakWatch
    {
        /// <summary>
        /// A prefix, so the log's transform is read before the original runs. A missing hitData
        /// gives a zero direction.
        /// </summary>
        private static void Prefix(TreeLog __instance, HitData hitData) =>
            SkaldTreeWatch.Warn(__instance.transform.position, hitData != null ? hitData.m_dir : Vector3.zero);
    }

    internal static class SkaldTreeWatch
    {
        internal static void Warn(Vector3 pos, Vector3 dir)
        {
            foreach (var c in CompanionSetup.AllCompanions)
            {
                // Only companions within 12 m of the trunk position are told to evade. Destroyed
                // entries are skipped.
                if (c == null || Vector3.Distance(c.transform.position, pos) > 12f) continue;
                c.GetComponent<CompanionAI>()?.EvadeFrom(pos, dir);
            }
        }
    }

    /// <summary>
    /// Shared UI helpers: the panel font, text labels, and the mouse and keyboard input every panel reads.
    /// The font is found once through Resources.FindObjectsOfTypeAll among the game's own TMP fonts.
    /// </summary>
    internal static class SkaldUi
    {
        private static TMP_FontAsset _font;

        internal static TMP_FontAsset Font()
        {
            // Unity's null check also catches a destroyed font asset, which triggers a fresh
            // search.
            if (_font != null) return _font;
            // Averia Serif first, then Averia Sans, then any font but Prstartk.
            TMP_FontAsset sans = null, any = null;
            foreach (var f in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
            {
                if (f == null) continue;
                string n = f.name;
                // AveriaSerif returns at once. Sans keeps the last match, while any keeps the
                // first font whose name lacks Prstartk. If none is found the result is null and
                // Text keeps TMP's default font.
                if (n.Contains("AveriaSerif")) { _font = f; return f; }
                if (n.Contains("AveriaSans")) sans = f;
                if (!n.Contains("Prstartk") && any == null) any = f;
            }
            _font = sans ?? any;
            return _font;
        }

        internal static TextMeshProUGUI Text(Transform parent, string s, float max, TextAlignmentOptions al, bool bold = false, float min = 11f, bool wrap = true)
        {
            var go = new GameObject("T", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var t = go.AddComponent<TextMeshProUGUI>();
            var f = Font();
            if (f != null) t.font = f;
            t.text = s;
            // Auto-sizing shrinks the text from max down to min to fit, then truncates.
            t.enableAutoSizing = true; t.fontSizeMax = max; t.fontSizeMin = min; t.fontSize = max;
            if (bold) t.fontStyle = FontStyles.Bold;
            t.color = Color.white; t.alignment = al;
            t.enableWordWrapping = wrap; t.overflowMode = TextOverflowModes.Truncate;
            // Labels do not take raycasts, so they never block hits on the selectables beneath
            // them.
            t.raycastTarget = false;
            return t;
        }

        /// <summary>
        /// Starting well in the past keeps the dot hidden at first and makes the first StepPointer
        /// recentre the pointer.
        /// </summary>
        private static float _ptrSeen = -10f;

        /// <summary>The panel's pointer position in screen coordinates.</summary>
        internal static Vector2 Ptr;
        private static Vector2 _lastMouse = new Vector2(-1, -1);

        /// <summary>
        /// What moves the cursor. New Input System deltas first, the legacy mouse axes as a fallback.
        /// </summary>
        internal static Vector2 MouseDelta()
        {
            // Every input read is wrapped because the legacy Input class throws when only the new
            // Input System is enabled.
            try
            {
                var m = UnityEngine.InputSystem.Mouse.current;
                if (m != null) return m.delta.ReadValue();
            }
            catch { }
            try { return new Vector2(Input.GetAxisRaw("Mouse X"), Input.GetAxisRaw("Mouse Y")) * 10f; }
            catch { return Vector2.zero; }
        }

        internal static bool RightClicked()
        {
            try
            {
                var m = UnityEngine.InputSystem.Mouse.current;
                if (m != null && m.rightButton.wasPressedThisFrame) return true;
            }
            catch { }
            try { return Input.GetMouseButtonDown(1); }
            catch { return false; }
        }

        /// <summary>
        /// Moves the pointer: with a free cursor it follows the real mouse; otherwise it is moved by the mouse deltas,
        /// recentred when it was not used for a while, and kept on screen. Returns whether it really moved.
        /// </summary>
        private static bool StepPointer()
        {
            if (SkaldCursor.Free)
            {
                Vector2 pos = MousePos();
                // 0.25 is a squared distance, so movement under half a pixel does not count.
                bool movedFree = (pos - Ptr).sqrMagnitude > 0.25f;
                Ptr = pos;
                return movedFree;
            }
            float now = Time.unscaledTime;
            // The pointer is recentred after half a second unused. Unscaled time keeps this
            // working while the game is paused.
            if (now - _ptrSeen > 0.5f) Ptr = new Vector2(Screen.width / 2f, Screen.height / 2f);
            _ptrSeen = now;
            Vector2 delta = MouseDelta();
            Ptr += delta;
            // The pointer is kept 5 px inside every screen edge.
            Ptr.x = Mathf.Clamp(Ptr.x, 5f, Screen.width - 5f);
            Ptr.y = Mathf.Clamp(Ptr.y, 5f, Screen.height - 5f);
            SkaldPointer.Ensure();
            return delta.sqrMagnitude > 0.25f;
        }

        /// <summary>
        /// StepPointer refreshes _ptrSeen only in the non-free branch, so with a free cursor the
        /// dot stays hidden. Otherwise it disappears about 0.15 s after a panel stops calling
        /// PanelMouse.
        /// </summary>
        internal static bool PointerVisible => Time.unscaledTime - _ptrSeen < 0.15f;

        internal static Vector2 MousePos()
        {
            try
            {
                var m = UnityEngine.InputSystem.Mouse.current;
                if (m != null) return m.position.ReadValue();
            }
            catch { }
            try { return Input.mousePosition; } catch { return Vector2.zero; }
        }

        internal static bool MouseClicked()
        {
            try
            {
                var m = UnityEngine.InputSystem.Mouse.current;
                if (m != null && m.leftButton.wasPressedThisFrame) return true;
            }
            catch { }
            try { return Input.GetMouseButtonDown(0); } catch { return false; }
        }

        internal static bool EnterPressed()
        {
            try
            {
                var kb = UnityEngine.InputSystem.Keyboard.current;
                if (kb != null && (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame)) return true;
            }
            catch { }
            try { return Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter); }
            catch { return false; }
        }

        internal static bool EscapePressed()
        {
            try
            {
                var kb = UnityEngine.InputSystem.Keyboard.current;
                if (kb != null && kb.escapeKey.wasPressedThisFrame) return true;
            }
            catch { }
            try { return Input.GetKeyDown(KeyCode.Escape); } catch { return false; }
        }

        /// <summary>
        /// One mouse layer, shared by every panel. Hover only follows real movement or a click, so the pad keeps
        /// moving the selection; a click presses the row under the cursor, Enter presses the selected one.
        /// </summary>
        internal static void PanelMouse(List<Selectable> nav, ref Selectable sel)
        {
            bool moved = StepPointer();
            Selectable hover = Mouse(nav, out bool clicked);
            // A still mouse HOLDS the selection; hover wins whenever there is real movement or a click.
            if (hover != null && (moved || clicked)) sel = hover;
            // A click over a row takes priority over Enter in the same frame. Clicks outside every
            // row do nothing.
            if (clicked && hover != null)
                { CompanionsPlugin.Log.LogInfo($"[UI] mouse click"); Press(hover); }
            else if (EnterPressed() && sel != null) Press(sel);
        }

        /// <summary>Rows, settings slabs, pager columns: one hit test for all of them.</summary>
        internal static Selectable Mouse(List<Selectable> nav, out bool clicked)
        {
            clicked = false;
            Vector2 p = Ptr;
            foreach (var s in nav)
            {
                if (s == null || !s.gameObject.activeInHierarchy) continue;
                // A null camera is what a Screen Space Overlay canvas needs. With overlapping
                // rects, the first in nav order wins.
                if (RectTransformUtility.RectangleContainsScreenPoint((RectTransform)s.transform, p, null))
                {
                    clicked = MouseClicked();
                    return s;
                }
            }
            return null;
        }

        internal static void Press(Selectable s)
        {
            // Only Buttons react to a press. Other Selectables are ignored.
            if (s is Button b) b.onClick.Invoke();
        }
    }

    /// <summary>
    /// Draws the panel's pointer as a dot at SkaldUi.Ptr, on its own persistent object, and keeps the real cursor
    /// state applied every frame.
    /// </summary>
    internal sealed class SkaldPointer : MonoBehaviour
    {
        private static SkaldPointer _instance;
        internal static void Ensure()
        {
            if (_instance != null) return;
            var go = new GameObject("Skald_Pointer");
            // The object survives scene loads. If it is destroyed anyway, Unity's null check in
            // Ensure makes a new one.
            UnityEngine.Object.DontDestroyOnLoad(go);
            _instance = go.AddComponent<SkaldPointer>();
        }

        /// <summary>
        /// LateUpdate, because that is where the game's own cursor state gets applied.
        /// </summary>
        private void LateUpdate()
        {
            try { SkaldCursor.Apply(); } catch (Exception) { /* diagnostics must never block an action */ }
        }

        private GUIStyle _dot;
        private void OnGUI()
        {
            if (!SkaldUi.PointerVisible) return;
            if (_dot == null)
            {
                _dot = new GUIStyle(GUI.skin.label) { fontSize = 30, alignment = TextAnchor.MiddleCenter };
            }
            // Drawn on top of the other IMGUI layers (lower depth draws on top).
            UnityEngine.GUI.depth = -1000;
            float cx = SkaldUi.Ptr.x;
            // IMGUI measures y from the top and screen space from the bottom. With height 1080 and
            // Ptr.y 100, the dot is drawn at y 980.
            float cy = UnityEngine.Screen.height - SkaldUi.Ptr.y;
            var prev = UnityEngine.GUI.color;
            // A larger dark dot goes first as a shadow, then a 22-point gold one on top. The size
            // is set back to 30 because the style is reused next frame.
            UnityEngine.GUI.color = new Color(0f, 0f, 0f, 0.85f);
            UnityEngine.GUI.Label(new Rect(cx - 18, cy - 20, 36, 40), "●", _dot);
            UnityEngine.GUI.color = new Color(1f, 0.8f, 0.2f, 1f);
            _dot.fontSize = 22;
            UnityEngine.GUI.Label(new Rect(cx - 18, cy - 20, 36, 40), "●", _dot);
            _dot.fontSize = 30;
            // The previous colour is restored so other OnGUI code is not tinted.
            UnityEngine.GUI.color = prev;
        }
    }
}
