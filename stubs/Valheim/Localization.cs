// Stand-in for Valheim's Localization: $tokens become the English words or the bound keys.
using System.Collections.Generic;
using System.Text.RegularExpressions;

public partial class Localization
{
    static Localization s_instance;
    public static Localization instance { get { return s_instance ?? (s_instance = new Localization()); } }
    readonly Dictionary<string, string> m_words = new Dictionary<string, string>
    {
        { "KEY_Use", "E" }, { "hud_pet", "Pet" }, { "hud_tame", "Tame" }, { "hud_tamelove", "loves you" }
    };
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        // An unknown token gives its bare word here, while the game shows it in square brackets.
        return Regex.Replace(text, @"\$(\w+)", m => { string w; return m_words.TryGetValue(m.Groups[1].Value, out w) ? w : m.Groups[1].Value; });
    }
}
