using System;
using System.Collections.Generic;
using UnityEngine;

namespace Companions
{
    /// <summary>
    /// The carried-metal rule: what can't go through a portal can't be warped either, so a companion
    /// carrying it walks (or leaves it in a pile when you call anyway, tapping J again within 10 s).
    /// Also where she is: the server answers with her position, which is pinned on your map.
    /// </summary>
    internal static class SkaldMetal
    {
        internal const string RpcAsk = "Skald_WhereAsk", RpcHere = "Skald_Here", RpcNote = "Skald_Note";

        /// <summary>When the last call was refused for metal; a second call within 10 s goes anyway.</summary>
        internal static float RefusedAt = -99f;
        internal static bool CallAnywayArmed { get { return Time.time - RefusedAt < 10f; } }

        internal static float LastHereAt = -99f;
        internal static Vector3 LastHerePos;
        internal static string LastHereName = "";

        private static ZRoutedRpc _registered;
        private static float _askAt = -1f;

        /// <summary>Her items that can't travel by magic.</summary>
        internal static List<ItemDrop.ItemData> BlockedItems(CompanionSetup c, bool equippedOnly)
        {
            Humanoid h = c != null ? c.GetComponent<Humanoid>() : null;
            return BlockedItems(h != null ? h.GetInventory() : null, equippedOnly);
        }

        internal static List<ItemDrop.ItemData> BlockedItems(Inventory inv, bool equippedOnly)
        {
            var list = new List<ItemDrop.ItemData>();
            if (inv == null) return list;
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
                if (it != null && !it.m_shared.m_teleportable && (!equippedOnly || it.m_equipped)) list.Add(it);
            return list;
        }

        /// <summary>Her bag as her ZDO holds it, for a companion that is not loaded here.</summary>
        internal static Inventory FromZdo(ZDO z)
        {
            var inv = new Inventory("Companion", null, ContainerAwakePatch.BagWidth, ContainerAwakePatch.BagHeight);
            byte[] data = z != null ? z.GetByteArray(ZDOVars.s_items, null) : null;
            if (data != null) inv.Load(new ZPackage(data));
            return inv;
        }

        internal static string Names(List<ItemDrop.ItemData> items)
        {
            var names = new List<string>();
            foreach (ItemDrop.ItemData it in items)
            {
                string n = SkaldKnow.Localize(it.m_shared.m_name);
                if (!names.Contains(n)) names.Add(n);
            }
            return string.Join(", ", names.ToArray());
        }

        internal static string NameOf(ZDO z)
        {
            string n = z != null ? z.GetString(CompanionSetup.NameHash, "") : "";
            return n.Length > 0 ? n : "Your companion";
        }

        /// <summary>"120 m north-east" from one point to another.</summary>
        internal static string Where(Vector3 from, Vector3 to)
        {
            Vector3 d = to - from; d.y = 0f;
            if (d.magnitude < 3f) return "right here";
            float a = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            if (a < 0f) a += 360f;
            string[] dirs = { "north", "north-east", "east", "south-east", "south", "south-west", "west", "north-west" };
            return d.magnitude.ToString("F0") + " m " + dirs[Mathf.RoundToInt(a / 45f) % 8];
        }

        /// <summary>Tells the local player; a refusal arms the call-anyway for 10 s.</summary>
        internal static void Tell(string msg, bool refusal)
        {
            if (refusal) RefusedAt = Time.time;
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, SkaldWrap.Wrap(msg));
            CompanionsPlugin.Log.LogInfo("[Metal] " + msg.Replace("\n", " "));
        }

        /// <summary>Leaves those items in a pile where she stands.</summary>
        internal static void DropPile(CompanionSetup c, List<ItemDrop.ItemData> items, string name)
        {
            Humanoid h = c.GetComponent<Humanoid>();
            Vector3 at = c.transform.position;
            foreach (ItemDrop.ItemData it in items)
            {
                if (h.IsItemEquiped(it)) h.UnequipItem(it, false);
                h.GetInventory().RemoveItem(it);
                ItemDrop.DropItem(it, it.m_stack, at + Vector3.up * 0.5f, Quaternion.identity);
            }
            Pin(at, name + "'s pile");
            CompanionsPlugin.Log.LogInfo("[Metal] " + name + " left " + items.Count + " item(s) at " + at.ToString("F0"));
        }

        /// <summary>Server side: takes the blocked items out of her stored bag and leaves them where she is.</summary>
        internal static int PileFromZdo(ZDO z, bool equippedOnly, out Vector3 at)
        {
            at = z.GetPosition();
            Inventory inv = FromZdo(z);
            List<ItemDrop.ItemData> blocked = BlockedItems(inv, equippedOnly);
            foreach (ItemDrop.ItemData it in blocked)
            {
                inv.RemoveItem(it);
                ItemDrop.DropItem(it, it.m_stack, at + Vector3.up * 0.5f, Quaternion.identity);
            }
            var pkg = new ZPackage();
            inv.Save(pkg);
            z.Set(ZDOVars.s_items, pkg.GetArray());
            return blocked.Count;
        }

        /// <summary>A note with a map pin for one player (this session or a peer).</summary>
        internal static void NoteTo(long peer, string msg, Vector3 pos, string name, int kind)
        {
            if (peer == ZDOMan.GetSessionID()) { OnNote(peer, msg, pos, name, kind); return; }
            ZRoutedRpc.instance?.InvokeRoutedRPC(peer, RpcNote, msg, pos, name, kind);
        }

        private static void OnNote(long sender, string msg, Vector3 pos, string name, int kind)
        {
            if (kind == 1) RefusedAt = Time.time;
            Tell(msg, false);
            Pin(pos, kind == 2 ? name + "'s pile" : name);
        }

        private static void Pin(Vector3 pos, string label)
        {
            if (Minimap.instance != null) SkaldUiExtras.MyPins.Add(Minimap.instance.AddPin(pos, Minimap.PinType.Icon3, label, false, false));
        }

        /// <summary>Asks where she is, a few seconds from now (after a load screen).</summary>
        internal static void AskSoon()
        {
            Register();
            _askAt = Time.time + 3f;
            if (CompanionsPlugin.Instance != null) CompanionsPlugin.Instance.StartCoroutine(AskLater());
        }

        private static System.Collections.IEnumerator AskLater()
        {
            yield return new WaitForSeconds(3f);
            if (_askAt >= 0f && Time.time >= _askAt) AskNow();
        }

        /// <summary>Asks the server where her companion is; the answer sets LastHere* and pins her.</summary>
        internal static void AskNow()
        {
            _askAt = -1f;
            Player p = Player.m_localPlayer;
            if (p == null || ZNet.instance == null) return;
            Register();
            string owner = p.GetPlayerID().ToString();
            if (ZNet.instance.IsServer()) { OnAsk(ZDOMan.GetSessionID(), owner); return; }
            ZNetPeer srv = ZNet.instance.GetServerPeer();
            if (srv != null) ZRoutedRpc.instance.InvokeRoutedRPC(srv.m_uid, RpcAsk, owner);
        }

        internal static void Register()
        {
            if (ZRoutedRpc.instance == null || _registered == ZRoutedRpc.instance) return;
            _registered = ZRoutedRpc.instance;
            ZRoutedRpc.instance.Register<string>(RpcAsk, OnAsk);
            ZRoutedRpc.instance.Register<Vector3, string>(RpcHere, OnHere);
            ZRoutedRpc.instance.Register<string, Vector3, string, int>(RpcNote, OnNote);
        }

        // Server: the asker's companion anywhere in the world.
        private static void OnAsk(long sender, string owner)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (sender != ZDOMan.GetSessionID() && !SkaldRecall.SenderIs(sender, owner)) return;
            foreach (ZDO z in SkaldRecall.CompanionZdos())
            {
                if (z.GetString(CompanionSetup.OwnerHash, "") != owner) continue;
                if (sender == ZDOMan.GetSessionID()) OnHere(sender, z.GetPosition(), NameOf(z));
                else ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcHere, z.GetPosition(), NameOf(z));
                return;
            }
        }

        private static void OnHere(long sender, Vector3 pos, string name)
        {
            LastHereAt = Time.time;
            LastHerePos = pos;
            LastHereName = name ?? "";
            Pin(pos, LastHereName);
            CompanionsPlugin.Log.LogInfo("[Find] the server says " + LastHereName + " is at " + pos.ToString("F0"));
        }
    }
}
