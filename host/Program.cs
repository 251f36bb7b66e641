using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading;
using Stubs;

namespace Host
{
    /// <summary>dotnet run --project host [-- --server PORT | --connect 127.0.0.1:PORT] [--dedicated]</summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            bool dedicated = false;
            int port = 0;
            string connect = null, name = "Tester";
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--dedicated") dedicated = true;
                else if (args[i] == "--server" && i + 1 < args.Length) port = int.Parse(args[++i]);
                else if (args[i] == "--connect" && i + 1 < args.Length) connect = args[++i];
                else if (args[i] == "--name" && i + 1 < args.Length) name = args[++i];
                else { System.Console.Error.WriteLine("usage: host [--server PORT | --connect HOST:PORT] [--dedicated] [--name NAME]"); return 2; }
            }
            Loader.LoadPlugins(dedicated);
            Loader.StartWorld(dedicated, port, connect, name);

            var lines = new ConcurrentQueue<string>();
            bool inputOpen = true;
            var reader = new Thread(() => { string l; while ((l = System.Console.In.ReadLine()) != null) lines.Enqueue(l); inputOpen = false; }) { IsBackground = true };
            reader.Start();
            // Ctrl+C, or SIGTERM from a service manager, ends the loop the way a player's session ends (which saves the world).
            bool stopped = false;
            using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stopped = true; });
            using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stopped = true; });
            // Frames at 50 a second; a server keeps running when its input closes, a player's session ends with it.
            while (!stopped && (inputOpen || dedicated || port > 0 || !lines.IsEmpty))
            {
                var start = DateTime.UtcNow;
                string line;
                while (lines.TryDequeue(out line)) Loader.Type(line);
                Engine.Frame();
                int wait = 20 - (int)(DateTime.UtcNow - start).TotalMilliseconds;
                if (wait > 0) Thread.Sleep(wait);
            }
            Engine.Run(2f);
            Engine.Quit();
            return 0;
        }
    }
}
