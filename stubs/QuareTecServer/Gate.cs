// Stand-in for QuareTecGate, the dedicated server's mod that tells each player whether companions are allowed there.
using BepInEx;
using BepInEx.Configuration;

namespace QuareTecServer
{
    [BepInPlugin("quaretec.gate", "QuareTecGate", "1.0.0")]
    public class Gate : BaseUnityPlugin
    {
        ConfigEntry<bool> m_on;
        ZRoutedRpc m_registered;

        void Awake() { m_on = Config.Bind("Gate", "CompanionsOn", true, "Whether players may have companions on this server."); }

        // A dedicated server answers "Skald_GateAsk" with "Skald_GateState" (on, why) from its setting.
        void Update()
        {
            if (ZNet.instance == null || !ZNet.instance.IsDedicated() || ZRoutedRpc.instance == null || m_registered == ZRoutedRpc.instance) return;
            m_registered = ZRoutedRpc.instance;
            ZRoutedRpc.instance.Register("Skald_GateAsk", sender =>
            {
                bool on = m_on.Value;
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, "Skald_GateState", on, on ? "this server allows companions" : "the admin switched companions off on this server");
                Logger.LogInfo("told peer " + sender + " companions are " + (on ? "on" : "off"));
            });
        }
    }
}
