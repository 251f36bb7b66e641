// Stand-in for Valheim's server admin list: adminlist.txt in the server's folder, one platform id a line.
using System.IO;
using System.Linq;

public partial class ZNet
{
    public bool IsAdmin(string hostName)
    {
        return File.Exists("adminlist.txt") && File.ReadAllLines("adminlist.txt").Any(l => l.Trim() == hostName);
    }
}
