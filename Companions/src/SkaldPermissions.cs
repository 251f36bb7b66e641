using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Companions
{
    // Per-player permissions. "Everyone" row (Id 0) turns on the same flags the old allow-others
    // toggle granted, nothing more until you add specific players.
    internal sealed class SkaldPermEntry
    {
        /// <summary>
        /// Id 0 is the Everyone row; any other Id is a player ID.
        /// </summary>
        public long Id; public string Name; public SkaldPerm Flags;
    }

    internal static class SkaldPerms
    {
        // Stored as "id|name|flags;id|name|flags;..." in one ZDO string.
        internal static readonly int PermsHash = "Skald_Perms".GetStableHashCode();

        /// <summary>
        /// An empty or missing string gives an empty list. Entries with fewer than three fields, or
        /// a non-numeric id or flags, are skipped; fields past the third are ignored. The legacy
        /// bool adds Everyone with Inventory only, appended last and only when no Id 0 row was
        /// stored.
        /// </summary>
        internal static List<SkaldPermEntry> Read(ZDO z)
        {
            var list = new List<SkaldPermEntry>();
            if (z == null) return list;
            string s = z.GetString(PermsHash, "");
            foreach (var part in s.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var seg = part.Split('|');
                if (seg.Length < 3) continue;
                if (!long.TryParse(seg[0], out long id)) continue;
                if (!int.TryParse(seg[2], out int fl)) continue;
                list.Add(new SkaldPermEntry { Id = id, Name = seg[1], Flags = (SkaldPerm)fl });
            }
            // Back-compat: old "allow others" bool becomes the Everyone row.
            if (z.GetBool(CompanionSetup.AllowOthersHash, false))
                if (!list.Exists(e => e.Id == 0))
                    list.Add(new SkaldPermEntry { Id = 0, Name = "Everyone", Flags = SkaldPerm.Inventory });
            return list;
        }

        internal static void Write(ZDO z, List<SkaldPermEntry> list)
        {
            if (z == null) return;
            var sb = new StringBuilder();
            foreach (var e in list)
            {
                // Players without flags are dropped, but the Everyone row is always written, even
                // with no flags.
                if (e.Flags == SkaldPerm.None && e.Id != 0) continue;
                // Removing '|' and ';' keeps a name from splitting a field or an entry.
                string nm = (e.Name ?? "").Replace("|", "").Replace(";", "");
                sb.Append(e.Id).Append('|').Append(nm).Append('|').Append((int)e.Flags).Append(';');
            }
            z.Set(PermsHash, sb.ToString());
            // Retire the old single flag so one place decides.
            z.Set(CompanionSetup.AllowOthersHash, false);
        }

        internal static bool IsOwner(ZDO z, Player p)
        {
            // A null ZDO or player is never the owner, but an empty owner string makes anyone the
            // owner.
            if (z == null || p == null) return false;
            string o = z.GetString(CompanionSetup.OwnerHash, "");
            if (o.Length == 0) return true;   // no owner yet = claim elsewhere
            return o == p.GetPlayerID().ToString();
        }

        // Permission mask for this player on THIS Skald. Owner always has everything.
        internal static SkaldPerm For(ZDO z, Player p)
        {
            if (IsOwner(z, p)) return SkaldPerm.Inventory | SkaldPerm.Grave | SkaldPerm.Commands | SkaldPerm.Talk;
            SkaldPerm mask = SkaldPerm.None;
            long id = p.GetPlayerID();
            // Everyone's flags and the player's own row are combined: Everyone with Inventory plus
            // a row with Talk gives inventory+talk.
            foreach (var e in Read(z))
                if (e.Id == 0 || e.Id == id) mask |= e.Flags;
            return mask;
        }

        // Grave access lives on the GRAVE's own ZDO, not the Skald's. Same tiers: the owner of the
        // corpse gets everyone else locked out, and only whoever it has granted gets in.
        internal static SkaldPerm ForGrave(ZDO grave, Player p)
        {
            if (grave == null || p == null) return SkaldPerm.None;
            string o = grave.GetString(SkaldGraves.GraveOwnerHash, "");
            // An unowned grave, or the grave's owner, gets Inventory, Grave and Commands but never
            // Talk.
            if (o.Length == 0 || o == p.GetPlayerID().ToString())
                return SkaldPerm.Inventory | SkaldPerm.Grave | SkaldPerm.Commands;
            SkaldPerm mask = SkaldPerm.None;
            long id = p.GetPlayerID();
            foreach (var e in Read(grave))
                if (e.Id == 0 || e.Id == id) mask |= e.Flags;
            return mask;
        }

        internal static string OwnerName(ZDO z)
        {
            // A null ZDO also falls back to "their owner".
            string n = z?.GetString(SkaldGraves.GraveOwnerNameHash, "") ?? "";
            return n.Length > 0 ? n : "their owner";
        }

        internal static string Describe(SkaldPerm f)
        {
            if (f == SkaldPerm.None) return "none";
            var parts = new List<string>();
            if ((f & SkaldPerm.Inventory) != 0) parts.Add("inventory");
            if ((f & SkaldPerm.Grave) != 0) parts.Add("grave");
            if ((f & SkaldPerm.Commands) != 0) parts.Add("commands");
            if ((f & SkaldPerm.Talk) != 0) parts.Add("talk");
            // The order is fixed, so Talk | Inventory always reads "inventory+talk".
            return string.Join("+", parts);
        }
    }
}
