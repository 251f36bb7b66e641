// Stand-in for Valheim's Character block: whether it holds its block up (a player's controls set it).
public partial class Character
{
    protected bool m_blocking;

    public virtual bool IsBlocking() { return m_blocking; }
}
