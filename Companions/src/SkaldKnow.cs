/*
 * Tracks which materials, crafting stations (with the highest level seen) and recipes a companion
 * knows, plus a short dated list of its newest discoveries. Get loads four pipe-separated strings
 * from the companion's ZDO through SkaldNetStore into a cache keyed by ZDO id, and every change
 * sets Data.Dirty so Save writes all four strings back. Tick runs at most every 3 seconds for the
 * local player's companion. It adds the items the companion carries, materials the owner newly
 * discovers while within 20 units, and stations within 20 units, and it rechecks recipes only when
 * something new appeared. Recipes unlocks each enabled recipe whose materials and station level
 * are known, and TeachAll copies the owner's whole known lists in one step.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
namespace Companions
{
    /// <summary>Shared knowledge: what you have seen/passed to your companion, stored on the companion's ZDO.</summary>
    internal static class SkaldKnow
    {
        /// <summary>
        /// Keys of the four stored strings; entries are joined with '|', and stations are stored as
        /// "name:level".
        /// </summary>
        internal const string MatKey = "Skald_KnownMat", StaKey="Skald_KnownSta", RecKey="Skald_KnownRec", NewKey="Skald_KnownNew";
        /// <summary>
        /// Mat and Rec hold name tokens, Sta maps station name to the highest level seen, New lists
        /// entries newest first, and Dirty tells Save there is something to write.
        /// </summary>
        internal sealed class Data { public HashSet<string> Mat = new HashSet<string>(); public HashSet<string> Rec = new HashSet<string>();
            public Dictionary<string,int> Sta = new Dictionary<string,int>(); public List<string> New = new List<string>(); public bool Dirty; }
        /// <summary>
        /// Get returns the cached object without rereading the ZDO, so later edits all go through
        /// this one shared instance.
        /// </summary>
        private static readonly Dictionary<ZDOID, Data> _cache = new Dictionary<ZDOID, Data>();
        /// <summary>
        /// The owner's known materials as of the previous Tick; it is null until the first pass, so
        /// that pass only records a baseline.
        /// </summary>
        private static HashSet<string> _ownerSeen;

        internal static Data Get(ZDO z)
        {
            if(_cache.TryGetValue(z.m_uid, out var d)) return d;
            d = new Data();
            // Splitting an empty stored string yields one empty entry, which the length check
            // skips.
            foreach(string s in SkaldNetStore.Get(z, MatKey).Split('|')) if(s.Length>0) d.Mat.Add(s);
            foreach(string s in SkaldNetStore.Get(z, RecKey).Split('|')) if(s.Length>0) d.Rec.Add(s);
            foreach(string s in SkaldNetStore.Get(z, StaKey).Split('|'))
            { int c=s.LastIndexOf(':'); if(c>0 && int.TryParse(s.Substring(c+1), out int l)) d.Sta[s.Substring(0,c)] = l; }
            foreach(string s in SkaldNetStore.Get(z, NewKey).Split('|')) if(s.Length>0) d.New.Add(s);
            _cache[z.m_uid] = d; return d;
        }
        private static void Save(ZDO z, Data d)
        {
            // Dirty is cleared before writing, and nothing is written when nothing changed.
            if(!d.Dirty) return; d.Dirty=false;
            SkaldNetStore.Set(z, MatKey, string.Join("|", d.Mat));
            SkaldNetStore.Set(z, RecKey, string.Join("|", d.Rec));
            // Stations are written as "name:level" so that Get can parse them back.
            var st=new List<string>(); foreach(var kv in d.Sta) st.Add(kv.Key+":"+kv.Value);
            SkaldNetStore.Set(z, StaKey, string.Join("|", st));
            SkaldNetStore.Set(z, NewKey, string.Join("|", d.New));
        }

        internal static string Localize(string token) { return Localization.instance==null ? token.Replace("$item_","").Replace("$piece_","") : Localization.instance.Localize(token); }
        /// <summary>
        /// '|' in the text becomes '/' so an entry cannot split the stored string; with 11 entries
        /// the oldest is removed to keep ScrollCap.
        /// </summary>
        private static void Newest(Data d, string text) { d.New.Insert(0, DateTime.Now.ToString("MMM d HH:mm")+" - "+text.Replace("|","/")); if(d.New.Count>ScrollCap) d.New.RemoveRange(ScrollCap, d.New.Count-ScrollCap); }

        private static float _next;
        internal static void Tick()
        {
            // Throttle: the rest of the method runs at most once every 3 seconds of game time.
            if(Time.time < _next) return; _next = Time.time+3f;
            Player me = Player.m_localPlayer;
            if(me==null || !SkaldLearn.MyCompanion(out CompanionSetup c, out ZDO z)) return;
            Data d = Get(z);
            Vector3 p = c.transform.position; bool matNew=false, staNew=false;
            Inventory inv = c.GetComponent<Humanoid>()?.GetInventory();
            // HashSet.Add returns false for names already known, so only new materials flag a
            // change.
            if(inv!=null) foreach(ItemDrop.ItemData it in inv.GetAllItems()) if(it!=null && d.Mat.Add(it.m_shared.m_name)) { matNew=true; d.Dirty=true; }
            HashSet<string> ownerKnown = Traverse.Create(me).Field("m_knownMaterial").GetValue<HashSet<string>>();   // new finds only - the known list is huge
            if(ownerKnown!=null)
            {
                bool near = Vector3.Distance(me.transform.position, p)<20f;   // only when we are together
                // Only names missing from the last snapshot count as new finds; because the
                // snapshot is refreshed even when the two are apart, finds made far away are never
                // credited later.
                if(_ownerSeen!=null && near) foreach(string mn in ownerKnown)
                    if(!_ownerSeen.Contains(mn) && d.Mat.Add(mn)) { matNew=true; d.Dirty=true; Newest(d, "saw you find "+Localize(mn)); }
                _ownerSeen = new HashSet<string>(ownerKnown);
            }
            foreach(CraftingStation s in SkaldCache.All<CraftingStation>(5f))
            {
                if(s==null || Vector3.Distance(s.transform.position, p)>20f) continue;
                // The level stays 1 if GetLevel throws.
                int level=1; try { level = s.GetLevel(true); } catch(Exception) {}
                // A station is recorded when it is first seen or seen at a higher level; a lower
                // level never replaces the stored one.
                if(!d.Sta.TryGetValue(s.m_name, out int have) || level>have) { d.Sta[s.m_name]=level; staNew=true; d.Dirty=true; Newest(d, "saw a "+Localize(s.m_name)+(level>1?" (level "+level+")":"")); }
            }
            if(matNew | staNew) Recipes(z, d, true);     // a new material or station can unlock things
            // Saving after Recipes writes any newly unlocked recipes in the same pass.
            Save(z, d);
            SkaldSoul.BackupTick(z);
        }

        /// Entries kept in the newest list.
        private const int ScrollCap = 10;

        /// <summary>Adds every enabled recipe whose materials and station are known. Returns how many were new.</summary>
        internal static int Recipes(ZDO z, Data d, bool tell)
        {
            if(ObjectDB.instance==null) return 0;
            int n=0;
            foreach(Recipe r in ObjectDB.instance.m_recipes)
            {
                if(r==null || !r.m_enabled || r.m_item==null) continue;
                string tok = r.m_item.m_itemData.m_shared.m_name;
                // Rec holds product names, so several recipes for the same item count once and n
                // counts only new products.
                if(d.Rec.Contains(tok) || !CanKnow(d, r)) continue;
                d.Rec.Add(tok); d.Dirty=true; ++n;
                if(!tell) continue;
                string where = r.m_craftingStation!=null ? Localize(r.m_craftingStation.m_name) : "by hand";
                string line = "I learned how to make "+Localize(tok)+" ("+where+").";
                Newest(d, "learned "+Localize(tok)+" ("+where+")");
                if(n<=5) SkaldMemory.Add(z, "learned", line);
                CompanionsPlugin.Log.LogInfo("[Know] "+line);
            }
            if(n>5 && tell) SkaldMemory.Add(z, "learned", "I learned "+n+" new recipes at once.");
            if(n>0 && tell && ZNetScene.instance!=null)
            { ZNetView nv = ZNetScene.instance.FindInstance(z); CompanionTalk.Bark(nv!=null ? nv.gameObject : null, "recipe"); }
            return n;
        }

        private static bool CanKnow(Data d, Recipe r)
        {
            if(r.m_resources!=null) foreach(Piece.Requirement q in r.m_resources)
                if(q!=null && q.m_resItem!=null && q.m_amount>0 && !d.Mat.Contains(q.m_resItem.m_itemData.m_shared.m_name)) return false;
            if(r.m_craftingStation==null) return true;
            // The minimum level has a floor of 1: a minimum of 0 needs level 1, and a minimum of 3
            // with level 2 known fails.
            return d.Sta.TryGetValue(r.m_craftingStation.m_name, out int lvl) && lvl>=Math.Max(1, r.m_minStationLevel);
        }

        internal static int TotalRecipes()
        {
            int n=0;
            // This counts recipes, while Rec counts distinct product names, using the same filter
            // as Recipes.
            if(ObjectDB.instance!=null) foreach(Recipe r in ObjectDB.instance.m_recipes) if(r!=null && r.m_enabled && r.m_item!=null) ++n;
            return n;
        }

        /// <summary>The owner hands over all known materials and stations at once.</summary>
        internal static string TeachAll(ZDO z, Player me)
        {
            Data d = Get(z);
            // Counts taken before teaching so the message can report how many were added.
            int mat0=d.Mat.Count, sta0=d.Sta.Count;
            HashSet<string> known = Traverse.Create(me).Field("m_knownMaterial").GetValue<HashSet<string>>();
            if(known!=null) foreach(string m in known) if(d.Mat.Add(m)) d.Dirty=true;
            Dictionary<string,int> stations = Traverse.Create(me).Field("m_knownStations").GetValue<Dictionary<string,int>>();
            if(stations!=null) foreach(var kv in stations)
                if(!d.Sta.TryGetValue(kv.Key, out int have) || kv.Value>have) { d.Sta[kv.Key]=kv.Value; d.Dirty=true; }
            // With tell false there are no per-recipe log entries, memory lines or bark; the
            // single message below replaces them.
            int rec = Recipes(z, d, false);
            string msg = string.Format("{0} taught me what they know: {1} materials, {2} stations, {3} recipes.", me.GetPlayerName(), d.Mat.Count-mat0, d.Sta.Count-sta0, rec);
            // Dirty is set again so that this entry is saved even when nothing new was learned.
            Newest(d, "you taught me "+rec+" recipes"); d.Dirty=true;
            SkaldMemory.Add(z, "learned", msg);
            Save(z, d);
            CompanionsPlugin.Log.LogInfo("[Know] "+msg);
            return msg;
        }

        internal static string Summary(ZDO z)
        {
            Data d = Get(z);
            var sb = new System.Text.StringBuilder();
            sb.Append(string.Format("You know {0} materials and {1} of {2} recipes", d.Mat.Count, d.Rec.Count, TotalRecipes()));
            int i=0;
            // Up to five newest entries; the first one opens the parenthesis and the rest are
            // joined with "; ".
            foreach(string n in d.New) { if(i++>=5) break; sb.Append(i==1 ? " (newest: " : "; ").Append(n); }
            if(i>0) sb.Append(")");
            sb.Append(". Only say you can make something if it is in what you know.");
            return sb.ToString();
        }

        /// <summary>
        /// Matches the product name token that Recipes stores.
        /// </summary>
        internal static bool Knows(ZDO z, string token) { return Get(z).Rec.Contains(token); }
    }
}
