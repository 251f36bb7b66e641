// Stand-in for Valheim's guardian power on the Player: the power a boss stone last gave.
public partial class Player
{
    private string m_guardianPower = "";

    public void SetGuardianPower(string name) { m_guardianPower = name; }
}
