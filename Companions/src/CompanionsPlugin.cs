/*
 * Sets up the mod and runs its per-frame work. Awake binds configuration, runs config migration
 * after every part has bound its settings, applies the Harmony patches and creates the HUD and
 * config panels. Update calls each subsystem's tick, in a fixed order, between SkaldCache.Begin
 * and SkaldCache.End. Flush writes out the stores and closes the log once, whichever of quit or
 * destroy comes first.
 */
using System.IO;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Companions
{
    /// <summary>
    /// QuareTec, the Skald companion. Awake binds the config and starts each part in order; Update runs
    /// the parts' ticks, each behind SkaldGuard so one failing part never stops the rest.
    /// </summary>
    [BepInPlugin(PluginGuid, "QuareTec", PluginVersion)]
    public class CompanionsPlugin : BaseUnityPlugin
    {
        internal const string PluginGuid = "rensatec.obleno.skald";
        internal const string PluginVersion = "0.11.33.4";
        internal static ManualLogSource Log;
        internal static CompanionsPlugin Instance;
        private Harmony _harmony;
        private bool _flushed;

        private void Awake()
        {
            // These are set before anything else, because every later step logs through Log and
            // PortalPatches starts its coroutine on Instance.
            Instance = this;
            Log = Logger;
            // The mod's own folder: [bepinex]/plugins/QuareTec (logs, schema and version marks).
            string pluginDir = Path.Combine(Paths.PluginPath, "QuareTec");
            // CreateDirectory does nothing when the folder already exists, so a second load or a
            // restart finds it as it was.
            Directory.CreateDirectory(pluginDir);
            SkaldLog.Init(Config, pluginDir);
            ModConfig.Bind(Config);
            SkaldMind.Init(Config);
            SkaldBrain.Init(Config);
            SkaldSafety.Init(Config);
            // After every bind, so each changed default can be found.
            SkaldUpgrade.MigrateConfig(Config, pluginDir);
            SkaldUpgrade.SelfCheck();
            SkaldLog.WriteHeader();
            // The container patch goes first under its own id, so the grave patch can order itself after it.
            new Harmony("companions.containerawake").PatchAll(typeof(ContainerAwakePatch));
            _harmony = new Harmony(PluginGuid);
            foreach (var t in typeof(CompanionsPlugin).Assembly.GetTypes())
            {
                // ContainerAwakePatch is skipped because it was already patched under its own id;
                // patching it again here would add its postfix a second time. Only types that
                // carry HarmonyPatch directly are patched.
                if (t == typeof(ContainerAwakePatch) || !t.IsDefined(typeof(HarmonyPatch), false)) continue;
                // Each type is patched in its own try, so one class that fails to patch is logged
                // and every other class still gets patched.
                try { _harmony.PatchAll(t); }
                catch (System.Exception e) { Log.LogError("[Patch] " + t.Name + ": " + e.Message); }
            }
            CompanionHudPanel.EnsureInstance();
            SkaldDuelHud.Ensure();
            ConfigPanel.EnsureInstance();
            Log.LogInfo("QuareTec " + PluginVersion + " loaded");
        }

        private void Update()
        {
            // Every tick in this frame runs between Begin and End, and End runs after the last of
            // them.
            SkaldCache.Begin();
            SkaldGuard.Run("Gate", SkaldGate.Tick);
            SkaldGuard.Run("Voice", SkaldVoice.Tick);
            SkaldGuard.Run("Brain", SkaldBrain.WarmTick);
            SkaldGuard.Run("Chatter", SkaldChatter.Tick);
            SkaldGuard.Run("Duel", SkaldDuel.Tick);
            SkaldGuard.Run("Log", SkaldLog.Tick);
            SkaldGuard.Run("Mind", SkaldMind.Tick);
            SkaldGuard.Run("Learn", SkaldLearn.Tick);
            SkaldGuard.Run("Know", SkaldKnow.Tick);
            SkaldGuard.Run("Life", SkaldLife.Tick);
            SkaldGuard.Run("Memory", SkaldMemory.Tick);
            SkaldGuard.Run("Net", SkaldNet.Tick);
            SkaldGuard.Run("NetStore", SkaldNetStore.Tick);
            SkaldGuard.Run("LogRelay", SkaldLogRelay.Tick);
            SkaldGuard.Run("NewCompanion", SkaldNewCompanion.Tick);
            SkaldGuard.Run("Orders", SkaldOrders.Tick);
            SkaldGuard.Run("Practice", SkaldPractice.Tick);
            SkaldGuard.Run("Trace", SkaldTrace.Tick);
            SkaldGuard.Run("Recall", SkaldRecall.Tick);
            SkaldGuard.Run("Rules", SkaldRules.Tick);
            SkaldGuard.Run("Version", SkaldVersion.Tick);
            SkaldGuard.Run("OwnerPC", SkaldOwnerPC.Tick);
            SkaldGuard.Run("ReturnSave", SkaldReturnSave.Tick);
            SkaldGuard.Run("QuickStack", SkaldQuickStackCompat.Tick);
            SkaldCache.End();
        }

        private void OnApplicationQuit() { Flush(); }

        private void OnDestroy() { Flush(); }

        private void Flush()
        {
            // Both OnApplicationQuit and OnDestroy call Flush, and on quit both can fire; without
            // this flag the stores would be flushed twice and the log shut down twice.
            if (_flushed) return;
            _flushed = true;
            SkaldNetStore.Flush();
            SkaldMind.FlushMoments();
            // The log is shut down only after the store and the moments have been flushed.
            SkaldLog.Shutdown();
        }
    }
}
