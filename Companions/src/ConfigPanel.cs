/*
 * Keeps one window for the session that lists every entry in the plugin's BepInEx config. A click
 * flips a boolean entry; every other type is shown read-only. Show checks the settings gate before
 * opening. Update handles the toggle key and Esc, and OnGUI draws only while the window is open.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace Companions
{
    /// <summary>The mod's settings for admins (ConfigPanelKey, or Ops > Settings): on/off settings switch with a click.</summary>
    internal sealed class ConfigPanel : MonoBehaviour
    {
        internal static ConfigPanel Instance;
        private bool _open;
        private Vector2 _scroll;

        internal static void EnsureInstance()
        {
            if (Instance != null) return;
            var go = new GameObject("Skald_ConfigPanel");
            DontDestroyOnLoad(go);
            Instance = go.AddComponent<ConfigPanel>();
        }

        internal void Show()
        {
            // When the gate refuses, the window stays closed.
            if (!SkaldRules.GateSettings()) return;
            _open = true;
            CompanionsPlugin.Log.LogInfo("[Config] settings opened");
        }

        private void Update()
        {
            // With no local player, the window is forced shut and keys are ignored.
            if (Player.m_localPlayer == null) { _open = false; return; }
            if (_open && SkaldUi.EscapePressed()) _open = false;
            else if (ModConfig.ConfigPanelKey != null && Input.GetKeyDown(ModConfig.ConfigPanelKey.Value)) { if (_open) _open = false; else Show(); }
        }

        private void OnGUI()
        {
            if (!_open || CompanionsPlugin.Instance == null) return;
            ConfigFile cfg = CompanionsPlugin.Instance.Config;
            GUI.depth = -900;
            Rect r = new Rect((Screen.width - 700f) / 2f, 40f, 700f, Screen.height - 80f);
            GUI.Box(r, "");
            GUI.Label(new Rect(r.x + 16f, r.y + 10f, r.width - 32f, 24f), "Companion Settings (admin)");
            var keys = new List<ConfigDefinition>(cfg.Keys);
            // The scroll content is 30 px per entry, matching the row spacing below.
            _scroll = GUI.BeginScrollView(new Rect(r.x + 16f, r.y + 40f, r.width - 32f, r.height - 100f), _scroll, new Rect(0f, 0f, r.width - 52f, keys.Count * 30f));
            for (int i = 0; i < keys.Count; i++)
            {
                ConfigEntryBase e = cfg[keys[i]];
                string line = "[" + keys[i].Section + "] " + keys[i].Key + " = " + e.BoxedValue;
                Rect row = new Rect(0f, i * 30f, r.width - 52f, 26f);
                // Setting BoxedValue changes the live config entry. Only boolean entries get a
                // button; other types get a label only.
                if (e.BoxedValue is bool b) { if (GUI.Button(row, line)) { e.BoxedValue = !b; CompanionsPlugin.Log.LogInfo("[Config] " + keys[i] + " -> " + !b); } }
                else GUI.Label(row, line);
            }
            GUI.EndScrollView();
            // The Close button only hides the window. Changes already made stay in effect.
            if (GUI.Button(new Rect(r.x + 16f, r.yMax - 50f, r.width - 32f, 34f), "Close")) _open = false;
        }
    }
}
