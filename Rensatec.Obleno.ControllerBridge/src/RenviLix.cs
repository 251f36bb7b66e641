using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Rensatec.Obleno.ControllerBridge
{
    [BepInPlugin("rensatec.obleno.controllerbridge", "RenviLix", "0.2.0")]
    public class BridgePlugin : BaseUnityPlugin
    {
        internal static BepInEx.Logging.ManualLogSource Log;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> TriggerThreshold;
        internal static ConfigEntry<bool> DebugLog;
        internal static bool Broken;
        internal static readonly List<Chord> Chords = new List<Chord>();

        // Chord "release block" state - a time while which block is dropped.
        internal static float BlockOffUntil = -100f;
        internal static ConfigEntry<float> BlockReleaseSeconds;
        internal static ConfigEntry<float> FireDelaySeconds;

        private void Awake()
        {
            Log = Logger;
            Enabled = Config.Bind("General", "Enabled", true, "Master switch for every chord below.");
            TriggerThreshold = Config.Bind("General", "TriggerThreshold", 0.4f, "How far LT/RT must be pulled (0-1) to count as held when a trigger is a chord's HoldButton.");
            BlockReleaseSeconds = Config.Bind("General", "BlockReleaseSeconds", 0.8f, "For chords with ReleaseBlock: how long block is dropped when the chord fires (LT = block on a controller).");
            FireDelaySeconds = Config.Bind("General", "FireDelaySeconds", 0.12f, "For chords with ReleaseBlock: wait this long after dropping block before pressing the action.");
            DebugLog = Config.Bind("General", "DebugLog", false, "Write a log line each time a chord fires (for troubleshooting).");

            // Chord 1 - on by default. Edit its keys in the .cfg if yours conflict.
            // JoyLTrigger is block on a controller, so the wrist crossbow chord drops
            // block first (ReleaseBlock) and starts Hunter Legacy's own offhand attack
            // directly (HunterOffhand).
            // Chords 2-4 are off until you give them keys.
            Chords.Add(new Chord(Config, 1, true,  "JoyLTrigger", "JoyButtonX", "DO_OffhandAttackSecondary",
                "Hunter Legacy wrist crossbow / offhand attack (its 'Offhand Attack Secondary Key')."));
            // Chords 2-4 are bound with empty keys so their config entries exist but IsOn stays
            // false.
            for (int n = 2; n <= 4; n++)
                Chords.Add(new Chord(Config, n, false, "", "", "",
                    "Spare - fill in and enable."));

            // A changed controller layout changes ZInput's action paths, which the
            // "same button?" check depends on.
            try { ZInput.OnInputLayoutChanged += ClearPathCache; }
            catch (Exception e) { Logger.LogWarning("Could not watch for controller layout changes: " + e.Message); }

            // The Harmony id matches the plugin GUID. Both patch classes are listed explicitly.
            var harmony = new Harmony("rensatec.obleno.controllerbridge");
            harmony.PatchAll(typeof(ZInputPatches));
            harmony.PatchAll(typeof(SetControlsPatch));

            int on = 0;
            foreach (Chord c in Chords) if (c.IsOn) on++;
            Log.LogInfo("RenviLix 0.2.0 loaded - " + on + " chord(s) on" +
                        (Chords[0].IsOn ? " (chord 1: hold " + Chords[0].Hold.Value + " + press " +
                         Chords[0].Press.Value + " -> " + Chords[0].Action.Value + ")" : "") + ".");
        }

        /// <summary>
        /// Every cached answer depends on the current layout's action paths, so all of them are
        /// dropped together.
        /// </summary>
        internal static void ClearPathCache() { SameButton.Clear(); }

        // "Is 'action' bound to the same physical control as 'pressButton'?" Compared
        // from ZInput's own path strings. Cached, because it is asked on every patched
        // input call; cleared when the input layout changes.
        private static readonly Dictionary<string, bool> SameButton = new Dictionary<string, bool>();
        internal static bool BoundToSameButton(string action, string pressButton)
        {
            string key = action + "|" + pressButton;
            if (SameButton.TryGetValue(key, out bool cached)) return cached;
            bool same = false;
            try
            {
                ZInput zi = ZInput.instance;
                if (zi != null)
                {
                    ZInput.ButtonDef actionDef = zi.GetButtonDef(action);
                    ZInput.ButtonDef pressDef = zi.GetButtonDef(pressButton);
                    if (actionDef != null && pressDef != null)
                    {
                        string actionPath = actionDef.GetActionPath(true), pressPath = pressDef.GetActionPath(true);
                        // An empty path never counts as a match, so two unbound actions are not
                        // treated as the same button.
                        same = !string.IsNullOrEmpty(actionPath) && actionPath == pressPath;
                    }
                }
            }
            catch { same = false; }
            // The whole cache is dropped once it passes 2000 entries, which keeps memory bounded
            // when many distinct names are queried.
            if (SameButton.Count > 2000) SameButton.Clear();
            SameButton[key] = same;
            return same;
        }

        // Chords fire only while the player is out playing on a controller, with no
        // menu, map, chat or other UI open.
        internal static bool InWorldOnController()
        {
            if (Player.m_localPlayer == null) return false;
            if (!ZInput.IsGamepadActive()) return false;
            if (InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen() ||
                StoreGui.IsVisible() || TextInput.IsVisible() || Console.IsVisible() ||
                Hud.IsPieceSelectionVisible() || TextViewer.IsShowingIntro() || Game.IsPaused())
                return false;
            if (Chat.instance != null && Chat.instance.HasFocus()) return false;
            return true;
        }

        /// <summary>
        /// Broken is never reset in this code, so after the first error every patch stays inert and
        /// the error is logged only once.
        /// </summary>
        internal static void Fail(Exception e)
        {
            if (Broken) return;
            Broken = true;
            if (Log != null) Log.LogError("RenviLix stood aside after an error (normal controls unaffected): " + e);
        }
    }

    internal class Chord
    {
        internal readonly ConfigEntry<bool> Enabled, HoldBackPress, ReleaseBlock;
        internal readonly ConfigEntry<string> Hold, Press, Action, Mode;
        /// <summary>
        /// -1 means no fire is pending.
        /// </summary>
        internal float PendingAt = -1f;
        internal Chord(ConfigFile cfg, int n, bool on, string hold, string press, string action, string what)
        {
            string s = "Chord " + n;
            Enabled = cfg.Bind(s, "Enabled", on, what);
            Hold = cfg.Bind(s, "HoldButton", hold, "Gamepad button to HOLD (e.g. JoyLTrigger, JoyLBumper).");
            Press = cfg.Bind(s, "PressButton", press, "Gamepad button to PRESS while holding (e.g. JoyButtonX).");
            Action = cfg.Bind(s, "Action", action, "The action it fires - the ZInput button name the game or mod reads (e.g. DO_OffhandAttackSecondary).");
            HoldBackPress = cfg.Bind(s, "HoldBackPressButton", true, "While HoldButton is held, stop the press button's normal action (e.g. sit) so the chord does only one thing.");
            // Only chord 1 defaults to HunterOffhand and ReleaseBlock; the spares default to
            // Button mode without a block drop.
            Mode = cfg.Bind(s, "Mode", n == 1 ? "HunterOffhand" : "Button", "Button = report Action as pressed through ZInput. HunterOffhand = call Hunter Legacy's own offhand-attack start directly (needed for the wrist crossbow on a controller).");
            ReleaseBlock = cfg.Bind(s, "ReleaseBlock", n == 1, "Drop block for a moment when this chord fires (needed when HoldButton is LT, which is block). See [General] BlockReleaseSeconds / FireDelaySeconds.");
        }
        /// <summary>
        /// An empty hold, press or action leaves the chord off even when Enabled is true. This is
        /// how chords 2-4 start out.
        /// </summary>
        internal bool IsOn => Enabled.Value && !string.IsNullOrEmpty(Hold.Value) &&
                              !string.IsNullOrEmpty(Press.Value) && !string.IsNullOrEmpty(Action.Value);
        internal bool HoldHeld()
        {
            string h = Hold.Value;
            // Triggers are analog axes, so they are compared against the threshold. A pull exactly
            // at the threshold counts as held.
            if (h == "JoyLTrigger") return ZInput.GetJoyLTrigger() >= BridgePlugin.TriggerThreshold.Value;
            if (h == "JoyRTrigger") return ZInput.GetJoyRTrigger() >= BridgePlugin.TriggerThreshold.Value;
            // Any other hold name is read as a ZInput button name.
            return ZInput.GetButton(h);
        }
    }

    // ----- ZInput interception: chorded buttons look pressed to the game -----
    [HarmonyPatch]
    internal static class ZInputPatches
    {
        /// <summary>
        /// ThreadStatic keeps a call on another thread from being skipped because of one in
        /// progress here.
        /// </summary>
        [ThreadStatic] private static bool busy;                        // re-entrancy: the chord checks call ZInput themselves

        // kind: 0 = down, 1 = held, 2 = up.
        private static void Apply(string name, ref bool result, int kind)
        {
            // Apply calls ZInput itself (HoldHeld, GetButtonDown of the press button), which lands
            // back here; busy makes those inner calls return the unmodified value. Once Broken is
            // set, every query passes through untouched.
            if (busy || BridgePlugin.Broken || name == null || !BridgePlugin.Enabled.Value) return;
            busy = true;
            try
            {
                // Block suppression first - it must apply whenever a release-block chord is
                // firing, regardless of whether that vanilla key is currently bound.
                if ((name == "JoyBlock" || name == "Block") && Time.time < BridgePlugin.BlockOffUntil)
                {
                    result = false;
                    return;
                }

                List<Chord> chords = BridgePlugin.Chords;
                for (int i = 0; i < chords.Count; i++)
                {
                    Chord c = chords[i];
                    if (!c.IsOn) continue;
                    bool isAction = name == c.Action.Value;
                    // Besides the action itself, only a pressed "Joy..." button can be
                    // held back by HoldBackPress.
                    if (!isAction && !(result && c.HoldBackPress.Value &&
                                       name.StartsWith("Joy", StringComparison.Ordinal))) continue;
                    // ZInput's values also move with the keyboard and mouse, so no chord
                    // is formed unless a controller is actually in charge.
                    if (!BridgePlugin.InWorldOnController()) return;
                    float now = Time.time;

                    // Pending fire after a release-block drop?
                    if (isAction && kind == 0 && c.PendingAt >= 0f)
                    {
                        // The pending fire fires only when the game asks for the action's down
                        // state after the delay has run out. It does not check HoldHeld, so
                        // releasing the hold button during the delay does not cancel it.
                        if (now >= c.PendingAt)
                        {
                            c.PendingAt = -1f;
                            // In this mode the action query result is left unchanged. The attack
                            // starts at the next local SetControls prefix.
                            if (c.Mode.Value == "HunterOffhand")
                            {
                                // Block has been dropped - arm the direct start, which the
                                // SetControls prefix runs.
                                HunterDirect.Armed = true;
                                if (BridgePlugin.DebugLog.Value) BridgePlugin.Log.LogInfo("Chord " + (i + 1) + " block is down - starting Hunter Legacy offhand attack directly");
                            }
                            else
                            {
                                // In Button mode the action is reported pressed only for this one
                                // down query.
                                if (!result) result = true;
                                if (BridgePlugin.DebugLog.Value) BridgePlugin.Log.LogInfo("Chord " + (i + 1) + " fired after dropping block: -> " + name);
                            }
                        }
                        // Until PendingAt is reached, the action query keeps its vanilla result.
                        // Skipping the rest also stops a second press from rescheduling the fire
                        // here.
                        continue;
                    }

                    if (!c.HoldHeld()) continue;     // pass the vanilla press through

                    if (isAction && kind == 0 && c.ReleaseBlock.Value)
                    {
                        // First frame of PressButton while HoldButton is held: drop block
                        // now, and fire after a short delay.
                        if (ZInput.GetButtonDown(c.Press.Value))
                        {
                            // With the defaults, a press at Time.time 10.00 drops block until
                            // 10.80 and fires at 10.12, so block stays down for 0.68 s after the
                            // fire.
                            BridgePlugin.BlockOffUntil = now + BridgePlugin.BlockReleaseSeconds.Value;
                            // A later press overwrites both times, so only the most recent press
                            // fires.
                            c.PendingAt = now + BridgePlugin.FireDelaySeconds.Value;
                            if (BridgePlugin.DebugLog.Value) BridgePlugin.Log.LogInfo("Chord " + (i + 1) + " pressed: dropping block, firing in " + BridgePlugin.FireDelaySeconds.Value + " s");
                        }
                        continue;
                    }

                    if (isAction)
                    {
                        // The action copies the press button's state of the same kind, so down,
                        // held and up stay consistent for the game.
                        bool held = kind == 0 ? ZInput.GetButtonDown(c.Press.Value)
                                  : kind == 1 ? ZInput.GetButton(c.Press.Value)
                                  :             ZInput.GetButtonUp(c.Press.Value);
                        // HunterOffhand arms the direct start on the press, as after a block drop,
                        // and leaves the action query unchanged.
                        if (held && c.Mode.Value == "HunterOffhand") { if (kind == 0) HunterDirect.Armed = true; }
                        // This only ever turns a false into true; a vanilla true for the action is
                        // never cleared here.
                        else if (held && !result)
                        {
                            result = true;
                            if (kind == 0 && BridgePlugin.DebugLog.Value)
                                BridgePlugin.Log.LogInfo("Chord " + (i + 1) + " fired: " + c.Hold.Value + " + " + c.Press.Value + " -> " + name);
                        }
                    }
                    // Suppress the vanilla press this chord reuses (e.g. X = sit) while
                    // the hold button is down - but only if it's actually the same button.
                    else if (name != c.Press.Value && name != c.Hold.Value &&
                             BridgePlugin.BoundToSameButton(name, c.Press.Value))
                    {
                        // The press button's own name and the hold button's name are excluded
                        // above, so the chord can still read them. Only other actions that share
                        // the physical press control are hidden.
                        result = false;
                    }
                }
            }
            catch (Exception e) { BridgePlugin.Fail(e); }
            finally { busy = false; }
        }

        [HarmonyPatch(typeof(ZInput), "GetButtonDown", new Type[] { typeof(string) })]
        [HarmonyPostfix]
        private static void Down(string name, ref bool __result) => Apply(name, ref __result, 0);

        [HarmonyPatch(typeof(ZInput), "GetButton", new Type[] { typeof(string) })]
        [HarmonyPostfix]
        private static void Held(string name, ref bool __result) => Apply(name, ref __result, 1);

        [HarmonyPatch(typeof(ZInput), "GetButtonUp", new Type[] { typeof(string) })]
        [HarmonyPostfix]
        private static void Up(string name, ref bool __result) => Apply(name, ref __result, 2);
    }

    // ----- Block release and Hunter Legacy "HunterOffhand" start -----
    // While a release-block chord is firing, block is suppressed for the local player;
    // an armed HunterOffhand chord starts its attack here.
    [HarmonyPatch(typeof(Player), "SetControls")]
    internal static class SetControlsPatch
    {
        /// <summary>
        /// Priority.First runs this prefix before normal-priority prefixes, so they see block
        /// already cleared.
        /// </summary>
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static void Prefix(Player __instance, ref bool block, ref bool blockHold)
        {
            try
            {
                // Only the local player's controls are changed.
                if (BridgePlugin.Broken || __instance != Player.m_localPlayer) return;
                if (Time.time < BridgePlugin.BlockOffUntil)
                {
                    block = false;
                    blockHold = false;
                }

                // Armed is cleared before Fire, so a failed or throwing start is not retried every
                // frame.
                if (HunterDirect.Armed)
                {
                    HunterDirect.Armed = false;
                    HunterDirect.Fire(__instance);
                }
            }
            catch (Exception e) { BridgePlugin.Fail(e); }
        }
    }

    internal static class HunterDirect
    {
        internal static bool Armed;
        private static bool looked;
        private static System.Reflection.MethodInfo tryStart, prefabName, whitelisted, uiBlocking;

        private static bool Find()
        {
            // The reflection lookup runs once. A failure stays cached, and the warning is not
            // repeated.
            if (looked) return tryStart != null && prefabName != null;
            looked = true;
            // Both the namespaced and bare type names are tried.
            Type t = AccessTools.TypeByName("Hunter_Legacy.OffhandAttack") ?? AccessTools.TypeByName("OffhandAttack");
            if (t == null) { BridgePlugin.Log.LogWarning("Hunter Legacy not found - HunterOffhand chord does nothing."); return false; }
            tryStart = AccessTools.Method(t, "TryStartOffhand");
            prefabName = AccessTools.Method(t, "GetPrefabName");
            whitelisted = AccessTools.Method(t, "IsWhitelisted");
            uiBlocking = AccessTools.Method(t, "IsUiBlockingInput");
            // TryStartOffhand and GetPrefabName are required. IsWhitelisted and IsUiBlockingInput
            // are optional, and their checks are skipped when missing.
            if (tryStart == null || prefabName == null)
                BridgePlugin.Log.LogWarning("Hunter Legacy's offhand methods changed (TryStartOffhand/GetPrefabName missing) - HunterOffhand chord does nothing. Needs a bridge update.");
            return tryStart != null && prefabName != null;
        }

        internal static void Fire(Player p)
        {
            try
            {
                if (!Find() || p == null) return;
                ItemDrop.ItemData left = p.LeftItem;
                if (left == null) { if (BridgePlugin.DebugLog.Value) BridgePlugin.Log.LogInfo("HunterOffhand: nothing in the off hand"); return; }
                string name = (string)prefabName.Invoke(null, new object[] { left });
                if (whitelisted != null && !(bool)whitelisted.Invoke(null, new object[] { name }))
                { if (BridgePlugin.DebugLog.Value) BridgePlugin.Log.LogInfo("HunterOffhand: " + name + " is not an offhand weapon"); return; }
                if (uiBlocking != null && (bool)uiBlocking.Invoke(null, null)) return;
                if (BridgePlugin.DebugLog.Value) BridgePlugin.Log.LogInfo("HunterOffhand: TryStartOffhand(" + name + ")");
                // The arguments are passed in the order player, off-hand item, prefab name, all
                // static calls.
                tryStart.Invoke(null, new object[] { p, left, name });
            }
            catch (Exception e) { BridgePlugin.Fail(e); }
        }
    }
}
