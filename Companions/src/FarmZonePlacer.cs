/*
 * Keeps one placer object for the session, which is active while a companion is set. Enter only
 * works after EnsureInstance has created that object. Zones are appended as text to the
 * companion's ZDO. Zones parses that text into Vector4s of (x, 0, z, radius) for readers of the
 * zone list. Esc or Done ends placing.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Companions
{
    /// <summary>
    /// Placing her farm zones: while it is on, Left Alt + the farm zone key (or the button) adds a zone
    /// where you stand; zones are kept in her ZDO as "HC_FarmZones" = "x,z,radius;...".
    /// </summary>
    internal sealed class FarmZonePlacer : MonoBehaviour
    {
        internal const float ZoneRadius = 8f;
        private static FarmZonePlacer _i;
        private CompanionSetup _c;

        internal static void EnsureInstance()
        {
            if (_i != null) return;
            var go = new GameObject("Skald_FarmZonePlacer");
            DontDestroyOnLoad(go);
            _i = go.AddComponent<FarmZonePlacer>();
        }

        internal static void Enter(CompanionSetup c)
        {
            // Before EnsureInstance has run, Enter silently does nothing.
            if (_i == null || c == null) return;
            _i._c = c;
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, SkaldWrap.Wrap("Farm zones: Left Alt + " + SkaldHints.Order + " (or the button) adds a zone where you stand."));
        }

        internal static List<Vector4> Zones(ZDO z)
        {
            var l = new List<Vector4>();
            foreach (string part in (z != null ? z.GetString("HC_FarmZones", "") : "").Split(';'))
            {
                // Parts without exactly three numbers are skipped. y is always 0, and w carries
                // the radius.
                string[] f = part.Split(',');
                float x, zz, r;
                if (f.Length == 3 && float.TryParse(f[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                    && float.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out zz) && float.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out r))
                    l.Add(new Vector4(x, 0f, zz, r));
            }
            return l;
        }

        private void Add(Vector3 at)
        {
            ZNetView nv = _c.GetComponent<ZNetView>();
            ZDO z = nv.GetZDO();
            // Adding claims ownership of her ZDO before writing.
            if (!nv.IsOwner()) nv.ClaimOwnership();
            // Each add appends another zone, so placing twice on one spot stores duplicates.
            // Values are rounded to one decimal, so x = 123.456 becomes "123.5", and the radius is
            // always ZoneRadius.
            z.Set("HC_FarmZones", z.GetString("HC_FarmZones", "") + string.Format(CultureInfo.InvariantCulture, "{0:0.#},{1:0.#},{2:0.#};", at.x, at.z, ZoneRadius));
            CompanionsPlugin.Log.LogInfo("[Farm] zone added at " + at.ToString("F0") + " (" + Zones(z).Count + " zones)");
        }

        private void Update()
        {
            if (_c == null) return;
            // Esc ends placing mode.
            if (SkaldUi.EscapePressed()) { _c = null; return; }
            Player p = Player.m_localPlayer;
            // Left Alt must already be held when the farm zone key goes down. This also keeps the
            // key apart from the order key, which shares the same default.
            if (p != null && Input.GetKey(KeyCode.LeftAlt) && Input.GetKeyDown(ModConfig.FarmZoneKey.Value)) Add(p.transform.position);
        }

        private void OnGUI()
        {
            if (_c == null) return;
            Player p = Player.m_localPlayer;
            GUI.depth = -900;
            Rect r = new Rect((Screen.width - 460f) / 2f, 40f, 460f, 200f);
            GUI.Box(r, "");
            ZDO z = _c.GetComponent<ZNetView>()?.GetZDO();
            GUI.Label(new Rect(r.x + 16f, r.y + 10f, r.width - 32f, 24f), "Farm zones - " + SkaldSight.Name(_c) + ": " + Zones(z).Count + " zone(s)");
            if (p != null && GUI.Button(new Rect(r.x + 16f, r.y + 44f, r.width - 32f, 34f), "Add a zone here (" + ZoneRadius.ToString("F0") + " m)")) Add(p.transform.position);
            // The click is read before the ZDO check. With a ZDO, ownership is claimed and the
            // whole zone string is emptied.
            if (GUI.Button(new Rect(r.x + 16f, r.y + 88f, r.width - 32f, 34f), "Remove all zones") && z != null) { _c.GetComponent<ZNetView>().ClaimOwnership(); z.Set("HC_FarmZones", ""); }
            // Done only leaves placing mode; the zones stay.
            if (GUI.Button(new Rect(r.x + 16f, r.y + 132f, r.width - 32f, 34f), "Done")) _c = null;
        }
    }
}
