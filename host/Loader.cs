using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using Stubs;
using UnityEngine;

namespace Host
{
    /// <summary>What BepInEx and the game do for the plugins: load them, build the world, pass on what a player types.
    /// host/Program.cs and the tests both start the plugins through this class.</summary>
    public static class Loader
    {
        public static readonly List<BaseUnityPlugin> Plugins = new List<BaseUnityPlugin>();

        /// <summary>Loads every plugin assembly beside the host once, as BepInEx's chainloader does: each plugin class
        /// on its own GameObject, kept across scenes.</summary>
        public static void LoadPlugins(bool dedicated)
        {
            if (Plugins.Count > 0) return;
            SystemInfo.graphicsDeviceType = dedicated ? UnityEngine.Rendering.GraphicsDeviceType.Null : UnityEngine.Rendering.GraphicsDeviceType.Vulkan;
            var types = new List<Type>();
            foreach (var dll in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
            {
                Assembly asm;
                try { asm = Assembly.Load(AssemblyName.GetAssemblyName(dll)); } catch { continue; }
                if (!asm.GetReferencedAssemblies().Any(a => a.Name == "Stubs")) continue;
                try { types.AddRange(asm.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null)); }
                catch (ReflectionTypeLoadException e) { types.AddRange(e.Types.Where(t => t != null && typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null)); }
            }
            types = types.OrderBy(t => t.GetCustomAttribute<BepInPlugin>().GUID, StringComparer.Ordinal).ToList();
            foreach (var t in types)
            {
                var meta = t.GetCustomAttribute<BepInPlugin>();
                Chainloader.PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta, Location = t.Assembly.Location };
            }
            foreach (var t in types)
            {
                var meta = t.GetCustomAttribute<BepInPlugin>();
                var go = new GameObject(meta.Name);
                UnityEngine.Object.DontDestroyOnLoad(go);
                try
                {
                    var p = (BaseUnityPlugin)go.AddComponent(t);
                    Chainloader.PluginInfos[meta.GUID].Instance = p;
                    Plugins.Add(p);
                    Inputs.Print("[Info   :   BepInEx] Loaded " + meta.Name + " " + meta.Version);
                }
                catch (Exception e) { Inputs.Print("[Error  :   BepInEx] Could not load " + meta.Name + ": " + e); }
            }
        }

        /// <summary>Enters the world: the network (a server, or a client of connect) and, but on a dedicated
        /// server, the local player.</summary>
        public static void StartWorld(bool dedicated, int port, string connect, string playerName = "Tester")
        {
            NetConfig.Dedicated = dedicated;
            NetConfig.Port = port;
            NetConfig.Connect = connect;
            NetConfig.PlayerName = playerName;
            new GameObject("_NetScene").AddComponent<ZNetScene>();
            new GameObject("_ZNet").AddComponent<ZNet>();
            Sea.Dry();
            new GameObject("_EnvMan").AddComponent<EnvMan>();
            new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();
            new GameObject("_Console").AddComponent<Console>();
            new GameObject("_ObjectDB").AddComponent<ObjectDB>();
            new GameObject("_Game").AddComponent<Game>();
            if (dedicated) return;
            new GameObject("_Chat").AddComponent<Chat>();
            var gui = new GameObject("_GUI"); gui.AddComponent<MessageHud>(); gui.AddComponent<Menu>(); gui.AddComponent<InventoryGui>(); gui.AddComponent<Minimap>(); gui.AddComponent<Hud>();
            new GameObject("_GameCamera").AddComponent<GameCamera>();
            if (connect == null) SpawnPlayer(playerName, Vector3.zero);
            else Game.instance.StartCoroutine(SpawnWhenJoined(playerName));
        }

        // A client's player spawns once its connection to the server is made, as in the game.
        static System.Collections.IEnumerator SpawnWhenJoined(string name)
        {
            yield return new WaitUntil(() => ZNet.instance.GetServerPeer() != null);
            SpawnPlayer(name, Vector3.zero);
        }

        public static Player SpawnPlayer(string name, Vector3 position)
        {
            var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), position, Quaternion.identity);
            var player = go.GetComponent<Player>();
            Game.instance.LoadPlayerProfile(player, name);
            player.SetLocalPlayer();
            player.OnSpawned(false);
            return player;
        }

        /// <summary>A line the player types: "/..." to the game's console, anything else to the chat.</summary>
        public static void Type(string line)
        {
            if (string.IsNullOrWhiteSpace(line)) return;
            Inputs.Print("> " + line);
            if (line.StartsWith("/")) { if (global::Console.instance != null) global::Console.instance.TryRunCommand(line.Substring(1)); return; }
            if (Chat.instance != null) Chat.instance.SendText(Talker.Type.Normal, line);
        }
    }
}
