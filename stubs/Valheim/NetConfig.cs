// Stand-in settings for how Valheim is started on the network (the game's command line / server settings).
namespace Stubs
{
    // Set by the host (or a test) before the ZNet GameObject is created; ZNet.Awake reads them.
    public static class NetConfig
    {
        public static int Port;               // the server listens on 127.0.0.1:Port when > 0
        public static string Connect;         // "127.0.0.1:PORT" joins that server; null = be the server
        public static bool Dedicated;         // a server without a local player
        public static string PlayerName = "Player";
        public static string World = "Dedicated";
    }
}
