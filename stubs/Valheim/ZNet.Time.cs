// Stand-in for Valheim's ZNet world clock set from outside (sleeping to morning, a server that ran on).
public partial class ZNet
{
    public void SetNetTime(double time) { m_netTime = time; }
}
