/*
 * Keeps one panel for the session that shows a companion's home and home radius while a companion
 * is set. Every button writes through CompanionSetup's setters, so changes land in her ZDO
 * straight away. Esc or Close clears the companion, which hides the panel.
 */
using UnityEngine;

namespace Companions
{
    /// <summary>Her home zone: where home is and how far Stay Home lets her go; the radius can be changed here.</summary>
    internal sealed class HomeZonePanel : MonoBehaviour
    {
        internal static HomeZonePanel Instance;
        private CompanionSetup _c;

        internal static void EnsureInstance()
        {
            if (Instance != null) return;
            var go = new GameObject("Skald_HomeZonePanel");
            DontDestroyOnLoad(go);
            Instance = go.AddComponent<HomeZonePanel>();
        }

        internal void Show(CompanionSetup c)
        {
            _c = c;
            // Without a companion, the log line reads "-".
            CompanionsPlugin.Log.LogInfo("[Home] zone shown: " + (c != null ? c.GetHomePosition().ToString("F0") + ", " + c.GetHomeRadius().ToString("F0") + " m" : "-"));
        }

        private void Update() { if (_c != null && SkaldUi.EscapePressed()) _c = null; }

        private void OnGUI()
        {
            if (_c == null) return;
            GUI.depth = -900;
            Rect r = new Rect((Screen.width - 460f) / 2f, (Screen.height - 260f) / 2f, 460f, 260f);
            GUI.Box(r, "");
            // With no home set, this shows where she stands now.
            Vector3 h = _c.GetHomePosition();
            GUI.Label(new Rect(r.x + 16f, r.y + 10f, r.width - 32f, 24f), "Home zone - " + SkaldSight.Name(_c));
            GUI.Label(new Rect(r.x + 16f, r.y + 40f, r.width - 32f, 44f), "Home at " + h.x.ToString("F0") + ", " + h.z.ToString("F0") + " - radius " + _c.GetHomeRadius().ToString("F0") + " m"
                + (_c.GetStayHome() ? " (Stay Home is ON)" : ""));
            // The radius moves in 5 m steps and stays between 5 and 200. For example, 7 m goes
            // down to 5, not 2, and 198 m goes up to 200.
            if (GUI.Button(new Rect(r.x + 16f, r.y + 90f, 200f, 34f), "Smaller (-5 m)")) _c.SetHomeRadius(Mathf.Max(5f, _c.GetHomeRadius() - 5f));
            if (GUI.Button(new Rect(r.x + 244f, r.y + 90f, 200f, 34f), "Larger (+5 m)")) _c.SetHomeRadius(Mathf.Min(200f, _c.GetHomeRadius() + 5f));
            // Moving her home here also moves her AI's patrol point.
            if (GUI.Button(new Rect(r.x + 16f, r.y + 134f, r.width - 32f, 34f), "Home here (where " + SkaldSight.Name(_c) + " stands)")) _c.SetHomePosition(_c.transform.position);
            if (GUI.Button(new Rect(r.x + 16f, r.y + 178f, r.width - 32f, 34f), "Close")) _c = null;
        }
    }
}
