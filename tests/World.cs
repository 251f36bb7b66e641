using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using BepInEx.Bootstrap;
using Stubs;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The world as the host starts it: the plugins loaded once per test run in a fresh folder, a new scene
/// for each test; a dedicated server in a second host process where a job needs one.</summary>
public static class World
{
    public static readonly string Dir = Path.Combine(Path.GetTempPath(), "obleno-tests-" + Process.GetCurrentProcess().Id);
    static readonly List<Process> servers = new List<Process>();
    /// <summary>Each started server's folder by port (its output is in out.log there).</summary>
    public static readonly Dictionary<int, string> ServerDirs = new Dictionary<int, string>();

    static World()
    {
        Directory.CreateDirectory(Dir);
        Directory.SetCurrentDirectory(Dir);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Dir);   // the user's own files (006's voice app folder)
        Inputs.Output = null;
        Host.Loader.LoadPlugins(false);
        AppDomain.CurrentDomain.ProcessExit += (s, e) => { foreach (var p in servers) try { p.Kill(true); } catch { } };
    }

    /// <summary>A new scene: a server with the local player (or a client of connect, once joined), frames run once; a
    /// new character and world, unless the last session's saves are kept.</summary>
    public static Player Start(string connect = null, int port = 0, string name = "Tester", bool keepSaves = false)
    {
        Engine.Reset();
        if (!keepSaves) foreach (var saves in new[] { "characters", "worlds_local" }) if (Directory.Exists(saves)) Directory.Delete(saves, true);
        ZInput.heldButtons.Clear();
        lock (Inputs.Lines) Inputs.Lines.Clear();
        Host.Loader.StartWorld(false, port, connect, name);
        Engine.Frame();
        if (connect != null) Assert.True(Engine.RunUntil(() => Player.m_localPlayer != null, 30f, true), "the player did not join " + connect);
        return Player.m_localPlayer;
    }

    public static BepInEx.Configuration.ConfigFile Config(string guid) { return Chainloader.PluginInfos[guid].Instance.Config; }

    public static string[] Log(string contains) { lock (Inputs.Lines) return Inputs.Lines.Where(l => l.Contains(contains)).ToArray(); }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>Starts `host --dedicated --server PORT` in its own folder, after writing the given files there
    /// (relative path -> text; a path ending in "/" is a folder); returns the port once it listens.</summary>
    public static int StartServer(Dictionary<string, string> files = null)
    {
        string dir = Path.Combine(Dir, "server" + ServerDirs.Count);
        Directory.CreateDirectory(dir);
        foreach (var f in files ?? new Dictionary<string, string>())
        {
            if (f.Key.EndsWith("/")) { Directory.CreateDirectory(Path.Combine(dir, f.Key)); continue; }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, f.Key)));
            File.WriteAllText(Path.Combine(dir, f.Key), f.Value);
        }
        int port = FreePort();
        ServerDirs[port] = dir;
        // The server ends with this test run: the shell kills it once the run's end closes its standard input.
        Launch(dir, "sh", "-c \"dotnet '" + typeof(Host.Loader).Assembly.Location + "' --dedicated --server " + port + " & p=$!; cat >/dev/null; kill $p\"", "listening");
        return port;
    }

    /// <summary>Another player's game, `host --connect 127.0.0.1:PORT --name NAME`, in its own folder; what is
    /// written to its input is what that player types (the game ends when its input closes).</summary>
    public static Process StartClient(int port, string name)
    {
        string dir = Path.Combine(Dir, "client" + (servers.Count - ServerDirs.Count));
        Directory.CreateDirectory(dir);
        var p = Launch(dir, "dotnet", "\"" + typeof(Host.Loader).Assembly.Location + "\" --connect 127.0.0.1:" + port + " --name " + name, "connected to the server", true);
        Assert.True(Engine.RunUntil(() => Player.GetAllPlayers().Any(x => x.GetPlayerName() == name), 30f, true), name + " is not in the world");
        return p;
    }

    static Process Launch(string dir, string file, string args, string readyLine, bool runFrames = false)
    {
        var psi = new ProcessStartInfo(file, args)
        { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        var p = Process.Start(psi);
        servers.Add(p);
        var ready = new System.Threading.ManualResetEventSlim();
        p.OutputDataReceived += (s, e) => { if (e.Data != null) { File.AppendAllText(Path.Combine(dir, "out.log"), e.Data + "\n"); if (e.Data.Contains(readyLine)) ready.Set(); } };
        p.BeginOutputReadLine();
        Assert.True(runFrames ? Engine.RunUntil(() => ready.IsSet, 120f, true) : ready.Wait(120000), "host " + args + " did not start");
        return p;
    }

    public static ItemDrop.ItemData Bow(string prefab, float drain)
    {
        var item = new ItemDrop.ItemData();
        item.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Bow;
        item.m_shared.m_skillType = Skills.SkillType.Bows;
        item.m_shared.m_attack.m_drawStaminaDrain = drain;
        item.m_shared.m_attack.m_drawDurationMin = 1f;
        item.m_dropPrefab = Engine.Prefab(prefab);
        return item;
    }
}
