/*
 * Tags tame creatures that are not pets with an owner stored on their networked ZDO, and uses
 * Harmony patches to assign, show, hand down and enforce that owner. The plugin class sorts
 * prefabs into kinds 0, 1 and 2 with a cache, and every patch returns early for kind 0. Taming
 * gives ownership to the closest player within 30 units, and interacting claims a released or
 * young unowned tame. Growing up passes the young stage's owner or released flag to the grown
 * creature found beside it. Damage from any player other than the owner is refused with a notice,
 * and all notices are wrapped by MsgWrap first.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Rensatec.Obleno.TameTags
{
    // ---------- text wrapping for long messages ------
    // Wrap at 50 chars, keep any '\n', drop empty words, cap at 6 lines.
    internal static class MsgWrap
    {
        /// <summary>
        /// MaxLines caps the total across all paragraphs, not each paragraph.
        /// </summary>
        internal const int MaxChars = 50, MaxLines = 6;

        internal static string Wrap(string text)
        {
            // Null or empty input is returned unchanged.
            if (string.IsNullOrEmpty(text)) return text;
            List<string> lines = new List<string>();
            // Carriage returns are removed so "\r\n" splits the same as "\n", and each paragraph
            // always starts a fresh line.
            foreach (string para in text.Replace("\r", "").Split('\n'))
            {
                string cur = "";
                foreach (string raw in para.Split(' '))
                {
                    string w = raw;
                    // Runs of spaces yield empty pieces, which are skipped so they never add
                    // double spaces.
                    if (w.Length == 0) continue;
                    // An overlong word flushes the current line, then goes out in 50-char chunks;
                    // a 120-char word gives two full lines and a 20-char rest that is placed like
                    // a normal word.
                    while (w.Length > MaxChars)
                    {
                        if (cur.Length > 0) { lines.Add(cur); cur = ""; }
                        lines.Add(w.Substring(0, MaxChars));
                        w = w.Substring(MaxChars);
                    }
                    // The +1 counts the joining space: a 45-char line takes a 4-char word (50),
                    // but a 5-char word starts a new line.
                    if (cur.Length == 0) cur = w; else if (cur.Length + 1 + w.Length <= MaxChars) cur = cur + " " + w;
                    else { lines.Add(cur); cur = w; }
                }
                // The last line is flushed even when empty, so a blank input line stays a blank
                // output line.
                lines.Add(cur);
            }
            if (lines.Count > MaxLines)
            {
                // With 8 lines, 2 are dropped and the sixth gets " ..." appended, which can push
                // it past 50 chars.
                lines.RemoveRange(MaxLines, lines.Count - MaxLines);
                lines[MaxLines - 1] = lines[MaxLines - 1] + " ...";
            }
            return string.Join("\n", lines.ToArray());
        }
    }

    // Owner tags and protection for tames that are not pets (Lox, hens, ...).
    // Hare, Wolf, Boar and Asksvin count as pets and are left alone.
    [BepInPlugin("rensatec.obleno.tametags", "LorveTro", Version)]
    public class TameTagsPlugin : BaseUnityPlugin
    {
        internal const string Version = "0.1.0";
        /// <summary>
        /// ZDO keys holding the owner's player id, the owner's display name, and the released flag.
        /// </summary>
        internal const string K_Owner = "mtt_owner", K_OwnerName = "mtt_ownername", K_Released = "mtt_released";
        internal static ManualLogSource Log;
        private Harmony harmony;
        /// <summary>
        /// Each entry matches an exact name or a name starting with it plus "_".
        /// </summary>
        private static readonly string[] PetSpecies = { "Wolf", "Boar", "Asksvin" };

        private void Awake()
        {
            Log = Logger;
            harmony = new Harmony("rensatec.obleno.tametags");
            // Applies every [HarmonyPatch] class in this assembly, including the P_ classes below.
            harmony.PatchAll(typeof(TameTagsPlugin).Assembly);
            Log.LogInfo("LorveTro " + Version + " loaded - owner tags + protection for Lox, " +
                "hens and other non-pet tames; newborns unowned.");
        }

        private void OnDestroy()
        {
            // Unpatch errors are swallowed so shutdown carries on.
            try { if (harmony != null) harmony.UnpatchSelf(); } catch { }
        }

        private void Update()
        {
            // Called every frame; errors go to Server.ErrOnce under the key "tick" instead of
            // escaping Update.
            try { Server.Tick(); } catch (Exception e) { Server.ErrOnce("tick", e); }
        }

        /// <summary>
        /// Shared by Kind and KindByPrefab, keyed by a name hash; nothing here removes entries, so
        /// a prefab's kind is worked out once.
        /// </summary>
        private static Dictionary<int, int> kindCache = new Dictionary<int, int>();

        // 0 = not ours (pets and non-creatures), 1 = tame, 2 = young stage of a tame
        // (claimable while unowned).
        internal static int Kind(GameObject go)
        {
            if (go == null) return 0;
            string n = Utils.GetPrefabName(go);
            // The key is the stable hash of the name from Utils.GetPrefabName.
            int h = n.GetStableHashCode();
            int k;
            if (kindCache.TryGetValue(h, out k)) return k;
            k = KindOf(n, go);
            kindCache[h] = k;
            return k;
        }

        // Kind by prefab hash - cached on the name hash.
        internal static int KindByPrefab(int hash)
        {
            int k;
            if (kindCache.TryGetValue(hash, out k)) return k;
            // On a miss the prefab is looked up in ZNetScene; if the scene or prefab is absent, 0
            // is returned uncached so a later call can retry.
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(hash) : null;
            if (go == null) return 0;
            k = KindOf(go.name, go);
            kindCache[hash] = k;
            return k;
        }

        private static int KindOf(string n, GameObject go)
        {
            // Pets and objects without a Character are kind 0.
            if (IsPetName(n) || go.GetComponent<Character>() == null) return 0;
            Growup grow = go.GetComponent<Growup>();
            // A Growup with a grown prefab marks a young stage; it is kind 2 only when the grown
            // form is a tameable non-pet, even if the young stage has no Tameable itself.
            if (grow != null && grow.m_grownPrefab != null)
            {   // younger stage of a tame - kind follows the grown stage
                if (IsPetName(grow.m_grownPrefab.name) || grow.m_grownPrefab.GetComponent<Tameable>() == null)
                    return 0;
                return 2;
            }
            if (go.GetComponent<Tameable>() == null) return 0;
            return 1;
        }

        private static bool IsPetName(string n)
        {
            // Hare is matched only exactly, so unlike the species list, "Hare_x" is not a pet.
            if (n == "Hare") return true;
            foreach (string s in PetSpecies)
                if (n == s || n.StartsWith(s + "_", StringComparison.Ordinal)) return true;
            return false;
        }

        // Released tames and unowned young stages are claimable by anyone.
        internal static bool Claimable(Character c, ZDO z)
        {
            // Untamed or already owned creatures are never claimable.
            if (c == null || z == null || !c.IsTamed() || z.GetLong(K_Owner, 0L) != 0L) return false;
            return z.GetBool(K_Released, false) || Kind(c.gameObject) == 2;
        }

        internal static string NameOf(Character c)
        {
            try
            {
                Tameable t = c.GetComponent<Tameable>();
                // A custom name from Tameable.GetText wins; otherwise the localized m_name, or
                // "tame" if that throws.
                string tn = t != null ? t.GetText() : "";
                if (!string.IsNullOrEmpty(tn)) return tn;
            }
            catch { }
            try { return Localization.instance != null ? Localization.instance.Localize(c.m_name) : c.m_name; }
            catch { return "tame"; }
        }

        internal static void Say(string text)
        {
            try
            {
                // Shows only on this client; does nothing where there is no local player.
                if (Player.m_localPlayer != null)
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, MsgWrap.Wrap(text));
            }
            catch { }
        }

        // Notice for any player: the local one via the HUD, others via the ShowMessage RPC.
        internal static void Tell(Player p, string text)
        {
            try
            {
                if (p == null) return;
                if (p == Player.m_localPlayer) { Say(text); return; }
                // The message goes to the UserID from the player's ZDOID, with the center message
                // type and wrapped text as arguments.
                if (ZRoutedRpc.instance != null)
                    ZRoutedRpc.instance.InvokeRoutedRPC(p.GetZDOID().UserID, "ShowMessage",
                        (int)MessageHud.MessageType.Center, MsgWrap.Wrap(text));
            }
            catch { }
        }

        internal static void SetOwner(ZDO z, long id, string name)
        {
            // Setting an owner also clears the released flag, so a claimed tame stops being
            // claimable; a null name is stored as "".
            z.Set(K_Owner, id);
            z.Set(K_OwnerName, name ?? "");
            z.Set(K_Released, false);
            Server.Report(z);
        }
    }

    // ---------- a new tame gets the closest player as owner ----------
    [HarmonyPatch]
    internal static class P_Tame
    {
        static MethodBase TargetMethod()
        {
            // DeclaredMethod finds only a Tame declared on Tameable itself.
            return AccessTools.DeclaredMethod(typeof(Tameable), "Tame");
        }

        static bool Prepare()
        {
            // Returning false makes Harmony skip this patch instead of failing to patch.
            bool ok = TargetMethod() != null;
            if (!ok && TameTagsPlugin.Log != null)
                TameTagsPlugin.Log.LogError("LorveTro: Tameable.Tame not found - new tames " +
                    "get no owner (Valheim changed).");
            return ok;
        }

        static void Postfix(Tameable __instance)
        {
            try
            {
                if (TameTagsPlugin.Kind(__instance.gameObject) == 0) return;
                ZNetView view = __instance.GetComponent<ZNetView>();
                // Only the client owning the ZDO writes the owner keys.
                if (view == null || !view.IsValid() || !view.IsOwner()) return;
                ZDO z = view.GetZDO();
                // An existing owner is kept.
                if (z.GetLong(TameTagsPlugin.K_Owner, 0L) != 0L) return;   // already owned
                // With no player within 30 units the tame stays unowned.
                Player p = Player.GetClosestPlayer(__instance.transform.position, 30f);
                if (p == null) return;
                TameTagsPlugin.SetOwner(z, p.GetPlayerID(), p.GetPlayerName());
                Character ch = __instance.GetComponent<Character>();
                // The notice shows only when the new owner is the local player.
                if (p == Player.m_localPlayer && ch != null)
                    TameTagsPlugin.Say(TameTagsPlugin.NameOf(ch) + " is tamed - it is yours.");
            }
            catch (Exception e) { Server.ErrOnce("Tameable.Tame", e); }
        }
    }

    // ---------- hover text shows the owner ----------
    [HarmonyPatch(typeof(Tameable), "GetHoverText")]
    internal static class P_Hover
    {
        static void Postfix(Tameable __instance, ref string __result)
        {
            try
            {
                Character c = __instance.GetComponent<Character>();
                // Appends one of three lines: the owner's name, a claim prompt, or an unowned
                // note.
                if (c == null || !c.IsTamed() || TameTagsPlugin.Kind(c.gameObject) == 0) return;
                ZNetView v = c.GetComponent<ZNetView>();
                if (v == null || !v.IsValid()) return;
                ZDO z = v.GetZDO();
                long owner = z.GetLong(TameTagsPlugin.K_Owner, 0L);
                if (owner != 0L)
                    __result += "\nOwner: <color=yellow>" + z.GetString(TameTagsPlugin.K_OwnerName, "?") + "</color>";
                else if (TameTagsPlugin.Claimable(c, z))
                    __result += "\n<color=yellow>No owner</color> - [E] claim it";
                else
                    __result += "\n<color=yellow>No owner yet</color> (tamed before ownership) - an admin can assign it";
            }
            catch { }
        }
    }

    // ---------- claim released and young unowned tames ----------
    [HarmonyPatch(typeof(Tameable), "Interact")]
    internal static class P_Interact
    {
        static bool Prefix(Tameable __instance, Humanoid user, bool hold, bool alt, ref bool __result)
        {
            try
            {
                Player p = user as Player;
                // Non-players and hold or alternate interactions fall through to the normal
                // Interact.
                if (p == null || hold || alt) return true;
                Character c = __instance.GetComponent<Character>();
                if (c == null || TameTagsPlugin.Kind(c.gameObject) == 0) return true;
                ZNetView v = c.GetComponent<ZNetView>();
                if (v == null || !v.IsValid()) return true;
                ZDO z = v.GetZDO();
                if (!TameTagsPlugin.Claimable(c, z)) return true;
                // ZDO ownership is taken before writing the owner keys.
                if (!v.IsOwner()) v.ClaimOwnership();
                TameTagsPlugin.SetOwner(z, p.GetPlayerID(), p.GetPlayerName());
                TameTagsPlugin.Say(TameTagsPlugin.NameOf(c) + " is now yours.");
                // Setting __result and returning false skips the original Interact.
                __result = true;
                return false;   // claiming consumes E
            }
            catch (Exception e) { Server.ErrOnce("Tameable.Interact", e); return true; }
        }
    }

    // ---------- grown tames get the owner of their younger stage ----------
    [HarmonyPatch(typeof(Growup), "GrowUpdate")]
    internal static class P_GrowUp
    {
        /// <summary>
        /// Runs before GrowUpdate may replace the young creature, so its owner is read while its
        /// ZDO is still valid.
        /// </summary>
        static void Prefix(Growup __instance, out object __state)
        {   // __state: the young stage's owner (KeyValuePair), the string "released", or null
            __state = null;
            try
            {
                Character c = __instance.GetComponent<Character>();
                if (c == null || !c.IsTamed() || TameTagsPlugin.Kind(c.gameObject) != 2) return;
                ZNetView v = c.GetComponent<ZNetView>();
                if (v == null || !v.IsValid()) return;
                ZDO z = v.GetZDO();
                long own = z.GetLong(TameTagsPlugin.K_Owner, 0L);
                // An owner of 0 records "released", so an unowned young stage gives a released,
                // claimable grown form.
                __state = own != 0L ? new KeyValuePair<long, string>(own, z.GetString(TameTagsPlugin.K_OwnerName, ""))
                                    : "released";
            }
            catch { }
        }

        /// <summary>
        /// Growth is inferred from the young stage's ZNetView no longer being valid after the call;
        /// if it is still valid nothing happened.
        /// </summary>
        static void Postfix(Growup __instance, object __state)
        {
            // Only when the young one really grew up: the original then gave up its ZDO.
            if (__state == null || __instance == null || __instance.GetComponent<ZNetView>().IsValid()) return;
            try
            {   // the grown stage is spawned as an unowned tame beside the young one
                Vector3 pos = __instance.transform.position;
                // Every tamed kind-1 creature within 2 units whose ZDO is owned here and has no
                // owner or released flag gets the recorded state, so more than one can match.
                foreach (Character c in Character.GetAllCharacters())
                {
                    if (c == null || !c.IsTamed() || TameTagsPlugin.Kind(c.gameObject) != 1 ||
                        Vector3.Distance(c.transform.position, pos) > 2f) continue;
                    ZNetView v = c.GetComponent<ZNetView>();
                    if (v == null || !v.IsValid() || !v.IsOwner()) continue;
                    ZDO z = v.GetZDO();
                    if (z.GetLong(TameTagsPlugin.K_Owner, 0L) != 0L || z.GetBool(TameTagsPlugin.K_Released, false)) continue;
                    // The owner pair arrives boxed; the type test tells it apart from the
                    // "released" string.
                    if (__state is KeyValuePair<long, string>)
                    {
                        KeyValuePair<long, string> kv = (KeyValuePair<long, string>)__state;
                        TameTagsPlugin.SetOwner(z, kv.Key, kv.Value);
                    }
                    else
                    {
                        // Marks the grown form released while leaving the owner at 0, which makes
                        // it claimable.
                        z.Set(TameTagsPlugin.K_Released, true);
                        Server.Report(z);
                    }
                }
            }
            catch (Exception e) { Server.ErrOnce("GrowUpdate", e); }
        }
    }

    // ---------- owned tames can't be hurt by other players ----------
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class P_Damage
    {
        static bool Prefix(Character __instance, HitData hit)
        {
            try
            {
                // Untamed creatures, pets and non-creatures take damage normally.
                if (hit == null || __instance == null || !__instance.IsTamed() ||
                    TameTagsPlugin.Kind(__instance.gameObject) == 0) return true;
                ZNetView v = __instance.GetComponent<ZNetView>();
                if (v == null || !v.IsValid()) return true;
                ZDO z = v.GetZDO();
                long owner = z.GetLong(TameTagsPlugin.K_Owner, 0L);
                // Unowned tames take damage normally.
                if (owner == 0L) return true;
                Player attacker = hit.GetAttacker() as Player;
                // Hits from non-players and from the owner pass through.
                if (attacker == null || attacker.GetPlayerID() == owner) return true;
                // The attacker is told whose tame it is, with "someone" if no name was stored.
                TameTagsPlugin.Tell(attacker, "This is " + z.GetString(TameTagsPlugin.K_OwnerName, "someone") +
                    "'s " + TameTagsPlugin.NameOf(__instance) + ".");
                return false;   // tame hits refused; other creatures unaffected
            }
            catch (Exception e) { Server.ErrOnce("RPC_Damage", e); return true; }
        }
    }
}
