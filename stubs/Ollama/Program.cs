// Stand-in for the `ollama serve` command: runs the stand-in Ollama server on 127.0.0.1 until stopped.
using System;
using System.Threading;

namespace Stubs
{
    static class Program
    {
        static void Main(string[] args)
        {
            int port = 11434;
            // The port comes from --port here; ollama serve reads OLLAMA_HOST instead.
            for (int i = 0; i + 1 < args.Length; i++)
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
            var server = Ollama.Start(port);
            server.Log = Console.WriteLine;
            Console.WriteLine("Ollama stand-in listening on " + server.Url + " (Ctrl+C stops it)");
            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            stop.Wait();
            server.Stop();
        }
    }
}
