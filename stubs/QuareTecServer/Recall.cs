// Stand-in for QuareTecRecall, the dedicated server's mod that brings a player's companions to them from anywhere in the world.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace QuareTecServer
{
    [BepInPlugin("quaretec.recall", "QuareTecRecall", "0.2.0")]
    public class Recall : BaseUnityPlugin
    {
        static readonly string[] Prefabs = { "HC_Companion", "HC_DvergerWarrior", "HC_Dverger", "HC_DvergerFire", "HC_DvergerIce", "HC_DvergerSupport" };
        static readonly FieldInfo Objects = typeof(ZDOMan).GetField("m_objectsByID", BindingFlags.NonPublic | BindingFlags.Instance);
        ZRoutedRpc m_registered;

        // "Skald_Recall" (after a load screen: following companions only, 40 m or more away), "Skald_Call" and
        // "Skald_CallAnyway" (every companion; anyway = what can't travel by magic is left in a pile where she was).
        void Update()
        {
            if (ZNet.instance == null || !ZNet.instance.IsDedicated() || ZRoutedRpc.instance == null || m_registered == ZRoutedRpc.instance) return;
            m_registered = ZRoutedRpc.instance;
            ZRoutedRpc.instance.Register<string, Vector3>("Skald_Recall", (s, owner, pos) => Bring(s, owner, pos, true, false));
            ZRoutedRpc.instance.Register<string, Vector3>("Skald_Call", (s, owner, pos) => Bring(s, owner, pos, false, false));
            ZRoutedRpc.instance.Register<string, Vector3>("Skald_CallAnyway", (s, owner, pos) => Bring(s, owner, pos, false, true));
        }

        void Bring(long sender, string owner, Vector3 pos, bool recall, bool anyway)
        {
            // Only the player named in the request may ask for their companions.
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            ZDO character = peer != null ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
            if (character == null || character.GetLong(ZDOVars.s_playerID, 0L).ToString() != owner) { Logger.LogWarning("refused peer " + sender + " asking for " + owner); return; }
            var hashes = Prefabs.Select(p => p.GetStableHashCode()).ToList();
            foreach (ZDO z in ((Dictionary<ZDOID, ZDO>)Objects.GetValue(ZDOMan.instance)).Values.ToList())
            {
                if (!hashes.Contains(z.GetPrefab()) || z.GetString("HC_Owner", "") != owner) continue;
                if (recall && (!z.GetBool("HC_Follow", true) || z.GetInt("HC_ActionMode", 0) == 4 || z.GetBool("HC_StayHome", false) || z.GetBool("Skald_LifeOn", false)
                    || Vector3.Distance(z.GetPosition(), pos) < 40f)) continue;
                string name = z.GetString("HC_Name", "");
                if (name.Length == 0) name = "Your companion";
                var bag = new Inventory("Companion", null, 8, 4);
                byte[] data = z.GetByteArray(ZDOVars.s_items, null);
                if (data != null) bag.Load(new ZPackage(data));
                var blocked = bag.GetAllItems().Where(it => !it.m_shared.m_teleportable).ToList();
                Vector3 at = z.GetPosition();
                if (blocked.Count > 0 && !anyway)
                {
                    Note(sender, name + " carries " + string.Join(", ", blocked.Select(it => Localization.instance.Localize(it.m_shared.m_name)).Distinct())
                        + " - that can't travel by magic, and stays " + Mathf.RoundToInt(Vector3.Distance(pos, at)) + " m away, pinned on your map.\nCall again within 10 s to leave it there in a pile.", at, name, 1);
                    continue;
                }
                z.SetOwner(ZDOMan.GetSessionID());
                if (blocked.Count > 0)
                {
                    foreach (var it in blocked) { bag.RemoveItem(it); ItemDrop.DropItem(it, it.m_stack, at + Vector3.up * 0.5f, Quaternion.identity); }
                    var pkg = new ZPackage();
                    bag.Save(pkg);
                    z.Set(ZDOVars.s_items, pkg.GetArray());
                    Note(sender, name + " left " + blocked.Count + " item(s) in a pile " + Mathf.RoundToInt(Vector3.Distance(pos, at)) + " m away, pinned on your map.", at, name, 2);
                }
                z.SetPosition(pos + Vector3.up * 0.5f);
                if (!recall)
                {
                    z.Set("HC_Follow", true); z.Set("HC_StayHome", false); z.Set("HC_ActionMode", 0); z.Set("Skald_LifeOn", false);
                }
                z.SetOwner(0L);
                Logger.LogInfo((recall ? "recalled " : "called ") + name + " from " + at.ToString("F0") + " to " + pos.ToString("F0"));
            }
        }

        static void Note(long peer, string msg, Vector3 at, string name, int kind) { ZRoutedRpc.instance.InvokeRoutedRPC(peer, "Skald_Note", msg, at, name, kind); }
    }
}
