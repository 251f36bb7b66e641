// Stand-in for Valheim's Character.m_defeatSetGlobalKey: the global key a boss's death sets.
public partial class Character
{
    public string m_defeatSetGlobalKey = "";
}
