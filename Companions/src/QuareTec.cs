using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Companions
{
    // Interface changes only. No gameplay.
    //   1. her loot fills from row 1 first - row 0 is filled last
    //   2. the drag ghost goes on top - it hid behind what it is dropped onto
    //   3. the pin goes blue (Config entry 'Pin blue')
    //   4. her bag opens together with yours
    internal static class SkaldUiExtras
    {
        internal static readonly HashSet<Inventory> HerBags = new HashSet<Inventory>();

        // The cell the bag had selected when you left it, in the box you are looking at.
        // -1,-1 = nothing remembered yet.
        private static Vector2i _lastSel = new Vector2i(-1, -1);
        internal static void RememberSel(Vector2i v) { _lastSel = v; }

        // Where the gamepad selection should start in this box: the remembered cell if it fits,
        // else the TOP-LEFT item already in it - or the top-left CELL.
        internal static Vector2i StartSel(Inventory inv)
        {
            try
            {
                if (inv == null) return new Vector2i(0, 0);
                // The remembered cell is kept only if it lies inside this box; (5,3) fits an 8x4
                // box but not an 8x2 one.
                if (_lastSel.x >= 0 && _lastSel.x < inv.GetWidth() && _lastSel.y >= 0 && _lastSel.y < inv.GetHeight()) return _lastSel;
                ItemDrop.ItemData best = null;
                // Lowest row wins, then lowest column; items at (3,0) and (0,1) give (3,0).
                foreach (ItemDrop.ItemData d in inv.GetAllItems())
                    if (d != null && (best == null || d.m_gridPos.y < best.m_gridPos.y || (d.m_gridPos.y == best.m_gridPos.y && d.m_gridPos.x < best.m_gridPos.x))) best = d;
                // An empty box starts at 0,0.
                return best != null ? best.m_gridPos : new Vector2i(0, 0);
            }
            catch (Exception) { return new Vector2i(0, 0); }
        }

        // ---------------- controller tracker ----------------
        // Logs the selected cell only on a real move, no spam.
        private static string _lastPad = "";
        internal static void PadTrack(string where, Vector2i sel)
        {
            string cell = where + " (" + sel.x + "," + sel.y + ")";
            // A repeat of the same cell text logs nothing; after PadReset the next cell logs
            // without an arrow.
            if (cell == _lastPad) return;
            CompanionsPlugin.Log.LogInfo("[Pad] " + (_lastPad.Length > 0 ? _lastPad + " -> " : "") + cell);
            _lastPad = cell;
        }
        internal static void PadReset() { _lastPad = ""; }
        private static readonly FieldInfo fActive = AccessTools.Field(typeof(InventoryGui), "m_activeGroup");
        /// <summary>
        /// -1 when the field was not found or could not be read.
        /// </summary>
        internal static int ActiveGroup(InventoryGui g) { try { return fActive != null ? (int)fActive.GetValue(g) : -1; } catch (Exception) { return -1; } }

        private static readonly FieldInfo fDrag = AccessTools.Field(typeof(InventoryGui), "m_dragGo");
        // Children drawn later come in FRONT. The icons it is dropped onto live in the same panel,
        // so the ghost hid behind them. Keeping it last is order-stable.
        internal static void DragOnTop(InventoryGui g)
        {
            try
            {
                GameObject drag = g != null && fDrag != null ? fDrag.GetValue(g) as GameObject : null;
                // Moved only when not already last, so no reorder happens while it stays on top.
                if (drag != null && drag.transform.GetSiblingIndex() != drag.transform.parent.childCount - 1) drag.transform.SetAsLastSibling();
            }
            catch (Exception) { }
        }

        // The pins we crowned blue - a set, because vanilla re-sprites its pins every UpdatePins pass.
        internal static readonly HashSet<Minimap.PinData> MyPins = new HashSet<Minimap.PinData>();
        internal static readonly Color Blue = new Color(0.25f, 0.6f, 1f, 1f);   // navy can be hard to see on a dark ground

        // One log line: which buttons the other mods put on the inventory screen.
        private static bool _loggedButtons;
        internal static void LogModButtons()
        {
            if (_loggedButtons || InventoryGui.instance == null) return;
            // Set before the scan, so the log is tried once even if the scan throws.
            _loggedButtons = true;
            try
            {
                List<string> seen = new List<string>();
                foreach (Button b in InventoryGui.instance.GetComponentsInChildren<Button>(true))
                {
                    string n = b.gameObject.name;
                    string parent = b.transform.parent != null ? b.transform.parent.name : "-";
                    // Names are matched by substring, ignoring case.
                    if (n.IndexOf("sort", StringComparison.OrdinalIgnoreCase) >= 0 || n.IndexOf("stack", StringComparison.OrdinalIgnoreCase) >= 0
                        || n.IndexOf("quick", StringComparison.OrdinalIgnoreCase) >= 0 || n.IndexOf("restock", StringComparison.OrdinalIgnoreCase) >= 0)
                        seen.Add(n + " (in " + parent + ", " + (b.gameObject.activeInHierarchy ? "showing" : "HIDDEN") + ")");
                }
                CompanionsPlugin.Log.LogInfo("[UI] other-mod buttons on the inventory screen: " + (seen.Count > 0 ? string.Join("; ", seen.ToArray()) : "none found"));
            }
            catch (Exception e) { CompanionsPlugin.Log.LogInfo("[UI] button scan: " + e.Message); }
        }

        // --- her bag with yours - one key with your bag shows both ---
        private static bool _opening;
        // A frame after your own bag opens; her position is read fresh.
        internal static IEnumerator OpenHersNextFrame(Player p)
        {
            // Waits one frame so visibility and container state are read after Show has finished.
            yield return null;
            try
            {
                // While an open is in progress, another run returns without acting; a container
                // open by now also stops it.
                if (_opening || p == null || InventoryGui.instance == null || !InventoryGui.IsVisible() || InventoryGui.instance.IsContainerOpen()) yield break;
                CompanionSetup sk = SkaldCall.LoadedOwn(p); if (sk == null) yield break;
                float d = Vector3.Distance(sk.transform.position, p.transform.position);
                // A distance equal to the range still opens her bag.
                if (d > ModConfig.OpenBagRange.Value) yield break;
                Container c = sk.GetComponent<Container>(); if (c == null) yield break;
                // Set only after every check passed; the finally clears it on every exit.
                _opening = true;
                CompanionsPlugin.Log.LogInfo("[UI] your inventory opened with " + SkaldSight.Name(sk) + " " + d.ToString("F1") + " m away - opening her bag too");
                CompanionInteract.OpenCompanionInventory(sk, c, p);
            }
            catch (Exception e) { CompanionsPlugin.Log.LogWarning("[UI] open her bag with yours: " + e.Message); }
            finally { _opening = false; }
        }
    }

    // FindEmptySlot = "first free cell, top row first", on every inventory. Her bag goes
    // ROW BY ROW from the second row, and row 0 last.
    // Prefix + return false: nothing else in the chain can answer differently.
    [HarmonyPatch(typeof(Inventory), "FindEmptySlot")]
    internal static class SkaldHerBagRowPatch
    {
        private static bool Prefix(Inventory __instance, ref Vector2i __result)
        {
            try
            {
                // Only bags in HerBags get the row order; every other inventory goes on to the
                // vanilla search untouched.
                if (!SkaldUiExtras.HerBags.Contains(__instance)) return true;
                int w = __instance.GetWidth();
                // Rows 1 and down, left to right, then row 0; in an 8x4 bag the order is
                // (0,1)..(7,3), then (0,0)..(7,0). A one-row bag skips this loop and fills row 0
                // only.
                for (int y = 1; y < __instance.GetHeight(); y++)
                    for (int x = 0; x < w; x++)
                        if (__instance.GetItemAt(x, y) == null) { __result = new Vector2i(x, y); return false; }
                for (int x = 0; x < w; x++)
                    if (__instance.GetItemAt(x, 0) == null) { __result = new Vector2i(x, 0); return false; }
                // A full bag answers -1,-1 and still returns false, so the vanilla search never
                // runs for her bag.
                __result = new Vector2i(-1, -1);
                return false;
            }
            catch (Exception) { return true; }
        }
    }

    [HarmonyPatch(typeof(Minimap), "UpdatePins")]
    internal static class SkaldMapPinBluePatch
    {
        // After vanilla styles the pins: repaint ours blue, every pass.
        private static void Postfix()
        {
            // Nothing is repainted when the setting is off or no pin is tracked.
            if (!ModConfig.MapPinBlue.Value || SkaldUiExtras.MyPins.Count == 0) return;
            try
            {
                foreach (Minimap.PinData pin in SkaldUiExtras.MyPins)
                    if (pin != null && pin.m_iconElement != null) pin.m_iconElement.color = SkaldUiExtras.Blue;
            }
            catch (Exception) { }
        }
    }

    // Your inventory opens -> her bag opens too, unless a chest is what opened it.
    // Checked the NEXT frame, once.
    [HarmonyPatch(typeof(InventoryGui), "Show")]
    internal static class SkaldBagWithMinePatch
    {
        private static void Postfix(Container container)
        {
            try
            {
                // A non-null container means something other than your own key opened the screen.
                if (container != null || !ModConfig.OpenBagWithMine.Value) return;   // a chest/station ran inventory
                Player p = Player.m_localPlayer;
                if (p != null && CompanionsPlugin.Instance != null) CompanionsPlugin.Instance.StartCoroutine(SkaldUiExtras.OpenHersNextFrame(p));
            }
            catch (Exception) { }
        }
    }

    // Each drag step: the ghost back in front of what it is dragged over.
    [HarmonyPatch(typeof(InventoryGui), "UpdateItemDrag")]
    internal static class SkaldDragOnTopPatch
    {
        private static void Postfix(InventoryGui __instance) { SkaldUiExtras.DragOnTop(__instance); }
    }

    // ---- remembering the mod's config across schema changes ----
    // A DEFAULT that changed stays changed in your file forever - you only keep a value you TYPED.
    // So the steps below name the schemas whose default changed: a user still on the old
    // default gets the new value; anyone with a chosen value keeps theirs. Logged.
    //
    // USER-FACING TEXT STAYS ASCII.
    internal static class SkaldUpgrade
    {
        /// <summary>
        /// One changed default: the schema it belongs to, the config key, and its old and new value
        /// as config text.
        /// </summary>
        private sealed class Step
        {
            public int Schema; public string Section; public string Key;
            public string OldDefault; public string NewDefault; public string Why;
        }
        // Every default that was changed - the config keeps what YOU typed.
        private static readonly Step[] Steps = new Step[]
        {
            new Step { Schema = 1, Section = "Logging", Key = "Level", OldDefault = "Normal", NewDefault = "Full",
                Why = "0.2.2: full logging on by default" },
            new Step { Schema = 1, Section = "Combat", Key = "StaminaRetreatPct", OldDefault = "0.15", NewDefault = "0.25",
                Why = "0.3.0: keep a stamina reserve in fights" },
            new Step { Schema = 1, Section = "Combat", Key = "StaminaRecoverPct", OldDefault = "0.3", NewDefault = "0.6",
                Why = "0.3.0: come back to the fight with real stamina" },
            new Step { Schema = 2, Section = "Brain", Key = "RemarkSeconds", OldDefault = "120", NewDefault = "90",
                Why = "0.8.3: chatter - one line at most every 90 s on Normal" },
            // 0.11.7: the voice push-to-talk owns Z - moved off so the two never fight over a key
            new Step { Schema = 3, Section = "Controls", Key = "DirectTargetKey", OldDefault = "Z", NewDefault = "Semicolon",
                Why = "0.11.7: Z is the voice push-to-talk" },
            new Step { Schema = 3, Section = "Controls", Key = "FarmZoneKey", OldDefault = "Z", NewDefault = "Semicolon",
                Why = "0.11.7: Alt + Z is ExtraSlots quickslot 1" },
            new Step { Schema = 3, Section = "Controls", Key = "ConfigPanelKey", OldDefault = "F8", NewDefault = "F9",
                Why = "0.11.7: F8 is PlantEasily" },
            // 0.11.13: she sees what your game loads - the default moved
            new Step { Schema = 4, Section = "Combat", Key = "SightRange", OldDefault = "120", NewDefault = "190",
                Why = "0.11.13: she sees what your game loads (190 m, ST-049/051)" } };

        /// <summary>
        /// Runs each step newer than the stored schema number, then backs up, saves and stores the
        /// highest schema seen.
        /// </summary>
        internal static void MigrateConfig(ConfigFile cfg, string pluginDir)
        {
            try
            {
                string path = Path.Combine(pluginDir, "skald_config_schema.txt");
                int have = 0;
                // A missing or unreadable schema file leaves have at 0, so every step is checked.
                if (File.Exists(path)) int.TryParse(File.ReadAllText(path).Trim(), out have);
                int want = have;
                cfg.SaveOnConfigSet = false;   // the steps reach the file only after the backup below
                foreach (Step st in Steps)
                {
                    // Steps at or below the stored schema are done; with have = 2 only the schema
                    // 3 and 4 steps run and want ends at 4.
                    if (st.Schema <= have) continue;
                    want = Math.Max(want, st.Schema);
                    ConfigDefinition def = new ConfigDefinition(st.Section, st.Key);
                    // want was already raised above, so a step skipped here for an unbound key is
                    // not retried on a later start.
                    if (!cfg.ContainsKey(def)) { CompanionsPlugin.Log.LogInfo("[Upgrade] config " + st.Section + "." + st.Key + ": not bound yet - skipped"); continue; }
                    ConfigEntryBase e = cfg[def];
                    // Invariant culture keeps a float as "0.15", never "0,15", so it compares with
                    // the step text.
                    string cur = Convert.ToString(e.BoxedValue, System.Globalization.CultureInfo.InvariantCulture);
                    // Only a value still equal to the old default is replaced; any other value
                    // stays.
                    if (Same(cur, st.OldDefault))
                    {
                        e.SetSerializedValue(st.NewDefault);
                        CompanionsPlugin.Log.LogInfo("[Upgrade] config " + st.Section + "." + st.Key + ": " + cur + " -> " + st.NewDefault + " (" + st.Why + ")");
                    }
                    else CompanionsPlugin.Log.LogInfo("[Upgrade] config " + st.Section + "." + st.Key + ": kept your value " + cur + " (new default " + st.NewDefault + ")");
                }
                // Backup, save and schema file are written only when at least one newer step was
                // seen.
                if (want != have)
                {
                    try
                    {
                        string bak = Path.Combine(Path.GetDirectoryName(cfg.ConfigFilePath), "_old");
                        Directory.CreateDirectory(bak);
                        // Name like "<cfg name>.pre_schema4_yyyyMMdd_HHmmss"; an existing copy of
                        // the same name is overwritten.
                        File.Copy(cfg.ConfigFilePath, Path.Combine(bak, Path.GetFileName(cfg.ConfigFilePath) + ".pre_schema" + want + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss")), true);
                    }
                    catch (Exception conErr) { CompanionsPlugin.Log.LogWarning("[Upgrade] could not keep a copy of the old config: " + conErr.Message); }
                    // 0.11.7 renamed the companion keys in Controls - say WHICH key changed, once
                    if (have < 3 && want >= 3) SkaldOrders.UpgradeNote = "Skald 0.11.7: companion keys updated - orders key is now ; (Z is only voice), settings F9. Tap J = HELP, hold J = Ops panel.";
                    // Saved before the schema number is written; if Save throws, the number stays
                    // old and the steps run again next start.
                    cfg.Save();
                    File.WriteAllText(path, want.ToString());
                }
            }
            catch (Exception e) { CompanionsPlugin.Log.LogWarning("[Upgrade] config migration failed: " + e.Message); }
            finally { cfg.SaveOnConfigSet = true; }
        }
        // True / number equality without localization surprises ("0.15" vs "0,15")
        private static bool Same(string a, string b)
        {
            // Case-insensitive, so "true" equals "True".
            if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase)) return true;
            float x, y;
            // Numbers compare within 0.0001, so "0.30" matches "0.3"; non-numbers must match
            // case-insensitively above.
            return float.TryParse(a, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out x)
                && float.TryParse(b, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out y)
                && Math.Abs(x - y) < 0.0001f;
        }

        // ---- the game-version canary ----
        // A failed reflection lookup turns its feature off SILENTLY. The canary lists, in one
        // line, every static readonly member-info field of this plugin that came out NULL, so
        // whoever meets the next game update sees the exact names that are gone.
        internal static void SelfCheck()
        {
            int found = 0, missing = 0; var miss = new List<string>();
            foreach (Type t in typeof(SkaldUpgrade).Assembly.GetTypes())
            {
                // closed types only: GetValue on an open generic would throw ArgumentException
                if (t.ContainsGenericParameters) continue;
                FieldInfo[] fs;
                // Only fields declared on this type, so an inherited static is not counted twice.
                try { fs = t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic); }
                catch (Exception) { continue; }   // some reflection type cannot even list its fields
                foreach (FieldInfo fi in fs)
                {
                    // Only static readonly fields holding a MemberInfo, such as fActive and fDrag,
                    // are counted.
                    if (!fi.IsInitOnly || !typeof(MemberInfo).IsAssignableFrom(fi.FieldType)) continue;
                    object v;
                    // A field that cannot be read is counted neither found nor missing.
                    try { v = fi.GetValue(null); } catch (Exception) { continue; }
                    if (v != null) found++; else { missing++; miss.Add(t.Name + "." + fi.Name); }
                }
            }
            CompanionsPlugin.Log.LogInfo(string.Format("[SelfCheck] game lookups: {0} found, {1} MISSING", found, missing));
            foreach (string mn in miss) CompanionsPlugin.Log.LogWarning("[SelfCheck] MISSING " + mn + " - a game update renamed or removed it; the feature using it is OFF");
        }
    }
}
