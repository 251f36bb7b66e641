/*
 * Looks up the mod's own English texts by key.
 */
using System.Collections.Generic;

namespace Companions
{
    /// <summary>The mod's own texts by key (English); the game's Localization for the rest.</summary>
    internal static class ModLocalization
    {
        private static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            { "hc_minimap_grave", "(grave)" },
            { "hc_msg_reposition_on", "Companion panel: drag it with the mouse, F7 again to keep it there." },
            { "hc_msg_reposition_off", "Companion panel position saved." },
        };

        internal static string Loc(string key)
        {
            string s;
            // A key with no entry comes back unchanged, so a missing text shows its key instead of
            // failing.
            return English.TryGetValue(key, out s) ? s : key;
        }
    }
}
