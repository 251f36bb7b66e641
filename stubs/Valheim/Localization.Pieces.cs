// Stand-in for Valheim's English words of the pieces a companion builds and works at.
public partial class Localization
{
    public Localization()
    {
        m_words["piece_firepit"] = "Campfire";
        m_words["piece_cookingstation"] = "Cooking station";
        m_words["piece_chestwood"] = "Chest";
        m_words["piece_smelter"] = "Smelter";
    }
}
