using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Rensatec.LanmeNex {
    // Terminal: list the installed Obleno mods (GUID prefix rensatec.obleno.).
    [HarmonyPatch(typeof(Terminal), "InitTerminal")]
    internal static class P_Terminal_Init {
        static void Postfix() {
            try {
                new Terminal.ConsoleCommand("obleno", "list the Obleno mods you have installed, with their versions",
                    delegate(Terminal.ConsoleEventArgs args) {
                        int n = 0;
                        foreach (KeyValuePair<string, PluginInfo> kv in BepInEx.Bootstrap.Chainloader.PluginInfos) {
                            PluginInfo pi = kv.Value;
                            if (pi != null && pi.Metadata != null && pi.Metadata.Name != null
                                && pi.Metadata.GUID.StartsWith("rensatec.obleno.", StringComparison.Ordinal)) {
                                args.Context.AddString(pi.Metadata.Name + "  " + pi.Metadata.Version);
                                n++;
                            }
                        }
                        if (n == 0) args.Context.AddString("No Obleno mods found.");
                    });
                // TEST COMMAND: spawn a ready-made companion - already tamed and owned by you, so you can
                // try the wheel, stay/follow, food and the knock-out without carrot-taming one first.
                new Terminal.ConsoleCommand("mhcpet", "[Wolf|Boar|Asksvin|Hare] [count] - TEST: spawn a pet that is already tamed and owned by you",
                    delegate(Terminal.ConsoleEventArgs args) {
                        Player me = Player.m_localPlayer;
                        if (me == null || ZNetScene.instance == null) return;
                        string what = args.Args.Length > 1 ? args.Args[1] : "Wolf";
                        int count = 1;
                        // A failed parse sets count to 0, which the clamp below then raises to 1.
                        if (args.Args.Length > 2) Int32.TryParse(args.Args[2], out count);
                        count = Mathf.Clamp(count, 1, 4);
                        GameObject prefab = ZNetScene.instance.GetPrefab(what);
                        if (prefab == null || CompanionsPlugin.SpeciesKind(prefab) == 0) {
                            args.Context.AddString("mhcpet: use Wolf, Boar, Asksvin or Hare");
                            return;
                        }
                        // The cap is 6 pets per player. With 4 owned, room is 2, and a request for
                        // 4 is cut to 2.
                        int room = CompanionsPlugin.MaxOwned - CompanionsPlugin.OwnedCount(me.GetPlayerID());
                        if (room <= 0) {
                            args.Context.AddString("mhcpet: " + CompanionsPlugin.PensFullText());
                            CompanionsPlugin.Say(CompanionsPlugin.PensFullText());
                            return;
                        }
                        if (count > room) { count = room; args.Context.AddString("mhcpet: only room for " + room + " more (cap " + CompanionsPlugin.MaxOwned + ")."); }
                        // count them before the coroutines mark themselves owned, so the loop cannot overshoot
                        CompanionsPlugin.Owned[me.GetPlayerID()] = CompanionsPlugin.OwnedCount(me.GetPlayerID()) + count;
                        for (int i = 0; i < count; i++) {
                            // The pets are spaced along the player's facing direction, starting 3
                            // m out and 1.5 m apart. With the maximum of 4, they land at 3, 4.5, 6
                            // and 7.5 m, each 1 m up.
                            Vector3 pos = me.transform.position + me.transform.forward * (3f + i * 1.5f) + Vector3.up;
                            GameObject go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
                            CompanionsPlugin.Instance.StartCoroutine(TestPet.Finish(go, me));
                        }
                        args.Context.AddString("mhcpet: spawned " + count + " " + what + " - tamed and yours.");
                    }, true);
            } catch (Exception e) { Server.ErrOnce("test command", e); }
        }
    }

    // Pets sent back to their owner: the pet's state is packed into a sheet, and the owner's game
    // rebuilds the pet next to the player, claims ownership and applies the sheet.
    internal static class Return {
        static readonly System.Reflection.MethodInfo mTame = AccessTools.DeclaredMethod(typeof(Tameable), "Tame");
        static readonly System.Reflection.MethodInfo mSetLevel = AccessTools.Method(typeof(Character), "SetLevel", new Type[] { typeof(int) });

        // Sheet field lists - Snapshot and SpawnBack below read and write in matching orders.
        static string[] StringKeys() {
            List<string> s = new List<string> { "mhc_ownername" };
            for (int i = 0; i < CompanionsPlugin.FoodSlots; i++) s.Add("mhc_food" + i);
            return s.ToArray();
        }
        static string[] IntKeys() { return new string[] { "mhc_mode", "mhc_downs" }; }
        static string[] LongKeys() {
            List<string> lst = new List<string> { "mhc_owner", "mhc_follow", "mhc_downsms" };
            for (int i = 0; i < CompanionsPlugin.FoodSlots; i++) lst.Add("mhc_foodend" + i);
            return lst.ToArray();
        }
        static string[] FloatKeys() {
            List<string> lst = new List<string> { "mhc_basehp" };
            for (int i = 0; i < CompanionsPlugin.FoodSlots; i++) { lst.Add("mhc_foodhp" + i); lst.Add("mhc_foodrg" + i); lst.Add("mhc_foodlen" + i); }
            return lst.ToArray();
        }

        // Pack a pet's state into a sheet, while the ZDO is still here.
        internal static ZPackage Snapshot(Character ch, ZDO z) {
            ZPackage p = new ZPackage();
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(z.GetPrefab()) : null;
            // This throws instead of returning a sheet whose first field could not name a prefab
            // to rebuild.
            if (prefab == null) throw new Exception("pet prefab not found");
            p.Write(prefab.name);                                                   // which pet
            p.Write(ch.GetLevel());
            p.Write(z.GetString(ZDOVars.s_tamedName, ""));                          // the pet's name
            foreach (string key in StringKeys()) p.Write(z.GetString(key, ""));
            foreach (string key in IntKeys()) p.Write(z.GetInt(key, 0));
            foreach (string key in LongKeys()) p.Write(z.GetLong(key, 0L));
            foreach (string key in FloatKeys()) p.Write(z.GetFloat(key, 0f));
            p.Write(z.GetBool("mhc_hashome", false));
            p.Write(z.GetVec3("mhc_home", Vector3.zero));
            // progress, natural health, levelup warnings and the knock-out attribution ride along too
            p.Write(z.GetFloat("mhc_xp", 0f));
            p.Write(z.GetFloat("mhc_nathp", 0f));
            p.Write(z.GetString("mhc_warned", ""));
            p.Write(z.GetString("mhc_downby", ""));
            p.Write(z.GetLong("mhc_downbyms", 0L));
            return p;
        }

        // Destroy a pet's object one frame later, if this client owns it.
        internal static System.Collections.IEnumerator DestroySoon(ZNetView v) {
            // This waits one frame, then checks validity and ownership again, so only a
            // still-valid object owned by this client is destroyed.
            yield return null;
            try {
                if (v == null || !v.IsValid() || !v.IsOwner() || ZNetScene.instance == null) yield break;
                ZNetScene.instance.Destroy(v.gameObject);
            } catch (Exception e) { Server.ErrOnce("knock-out remove", e); }
        }

        // CLIENT - the owner's game gets its pet back.
        internal static void RPC_Return(long sender, ZPackage pkg) {
            if (CompanionsPlugin.Instance == null) return;
            CompanionsPlugin.Instance.StartCoroutine(SpawnBack(pkg));
        }

        internal static System.Collections.IEnumerator SpawnBack(ZPackage pkg) {
            // If the player or the scene isn't ready yet, wait a bit before reconstructing (up to a minute).
            float waited = 0f;
            // This polls once a second for up to 60 tries. If no local player appears by then, the
            // pet is not rebuilt.
            while ((Player.m_localPlayer == null || ZNetScene.instance == null) && waited < 60f) { waited += 1f; yield return new WaitForSeconds(1f); }
            Player me = Player.m_localPlayer;
            if (me == null) {
                CompanionsPlugin.Log.LogError("LanmeNex: a pet could not come back (no player) - data kept in companions_returned.log on the server.");
                yield break;
            }
            string prefabName = pkg.ReadString();            // which pet
            int lvl = pkg.ReadInt();
            string name = pkg.ReadString();
            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null) { CompanionsPlugin.Log.LogError("LanmeNex: pet prefab '" + prefabName + "' not found - it could not come back."); yield break; }
            Vector3 pos = me.transform.position + me.transform.forward * 2f + Vector3.up * 0.5f;
            GameObject go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
            Character ch = go.GetComponent<Character>();
            // The level is set straight after Instantiate and before the wait. A level of 1 or
            // less leaves the spawned level untouched, and a failed reflection call is ignored.
            try { if (ch != null && lvl > 1 && mSetLevel != null) mSetLevel.Invoke(ch, new object[] { lvl }); } catch { }
            // The object gets half a second before its ZNetView is used. If it is gone or not yet
            // valid by then, the sheet is dropped and nothing is restored.
            yield return new WaitForSeconds(0.5f);
            if (go == null) yield break;
            ZNetView nv = go.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) yield break;
            // This client claims the ZDO before writing the sheet into it.
            if (!nv.IsOwner()) nv.ClaimOwnership();
            ZDO z = nv.GetZDO();
            try {
                Tameable tb = go.GetComponent<Tameable>();
                // Tame runs before the sheet is applied, so whatever the Tame postfix stamps
                // (owner, owner name, home) is then overwritten by the sheet's own values.
                if (tb != null && mTame != null) mTame.Invoke(tb, null);
                if (name.Length > 0) z.Set(ZDOVars.s_tamedName, name);                 // the pet's name persists
                // Apply the sheet in the same fixed order Snapshot wrote it.
                foreach (string key in StringKeys()) z.Set(key, pkg.ReadString());
                foreach (string key in IntKeys()) z.Set(key, pkg.ReadInt());
                foreach (string key in LongKeys()) z.Set(key, pkg.ReadLong());
                foreach (string key in FloatKeys()) z.Set(key, pkg.ReadSingle());
                z.Set("mhc_hashome", pkg.ReadBool());
                z.Set("mhc_home", pkg.ReadVector3());
                // Any knock-out time carried in the pet's state is cleared; only the knock-out
                // count in mhc_downs travels with the sheet.
                z.Set("mhc_down", 0f);                                                 // arrives healthy, never knocked out
                // Progress, natural health and the knock-out attribution (last fields, guarded).
                try {
                    z.Set("mhc_xp", pkg.ReadSingle());
                    // A natural health of 0 is not written, so the spawned object's own value
                    // stays.
                    float nh = pkg.ReadSingle(); if (nh > 0f) z.Set("mhc_nathp", nh);
                    z.Set("mhc_warned", pkg.ReadString());
                    z.Set("mhc_downby", pkg.ReadString());
                    z.Set("mhc_downbyms", pkg.ReadLong());
                } catch { }
                Server.Report(z);
            } catch (Exception e) { Server.ErrOnce("pet return restore", e); }
            // Health is refilled after a further 1.5 s, once the restored level and sheet are in
            // place.
            yield return new WaitForSeconds(1.5f);
            try { if (ch != null) ch.SetHealth(ch.GetMaxHealth()); } catch { }
            CompanionsPlugin.Say((ch != null ? CompanionsPlugin.PetName(ch) : "Your pet") + " is back - healed and ready.");
        }
    }

    // Finishes a test spawn: tames it and stamps the player as owner, with its home where it stands.
    internal static class TestPet {
        static readonly System.Reflection.MethodInfo mTame = AccessTools.DeclaredMethod(typeof(Tameable), "Tame");

        internal static System.Collections.IEnumerator Finish(GameObject go, Player me) {
            yield return new WaitForSeconds(0.5f);
            if (go == null || me == null) yield break;
            ZNetView nv = go.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) yield break;
            if (!nv.IsOwner()) nv.ClaimOwnership();
            ZDO z = nv.GetZDO();
            Tameable tb = go.GetComponent<Tameable>();
            // Owned before Tame, so the Tame postfix leaves it alone: mhcpet has already counted
            // it in the pens.
            z.Set("mhc_owner", me.GetPlayerID());
            if (tb != null && mTame != null) {
                try { mTame.Invoke(tb, null); } catch { }
            }
            z.Set("mhc_owner", me.GetPlayerID());
            z.Set("mhc_ownername", me.GetPlayerName());
            z.Set("mhc_home", go.transform.position);
            z.Set("mhc_hashome", true);
            if (CompanionsPlugin.IsHare(go)) z.Set("mhc_mode", CompanionsPlugin.ModePassive);
            Server.Report(z);
        }
    }

    // Every companion species gets a pet brain.
    [HarmonyPatch(typeof(Tameable), "Awake")]
    internal static class P_Tameable_Awake {
        static void Postfix(Tameable __instance) {
            try {
                // Kind 0 means the animal is not a companion species; those get no pet brain.
                if (CompanionsPlugin.SpeciesKind(__instance.gameObject) == 0) return;
                if (__instance.GetComponent<PetBrain>() == null) __instance.gameObject.AddComponent<PetBrain>();
            } catch (Exception e) { Server.ErrOnce("Tameable.Awake", e); }
        }
    }

    // Hares have no Tameable, so they get the pet brain and their own touch handler here.
    [HarmonyPatch(typeof(Character), "Awake")]
    internal static class P_Character_Awake {
        static void Postfix(Character __instance) {
            try {
                // The GetComponent checks keep a second Awake from adding duplicate components.
                if (!CompanionsPlugin.IsHare(__instance.gameObject)) return;
                if (__instance.GetComponent<PetBrain>() == null) __instance.gameObject.AddComponent<PetBrain>();
                if (__instance.GetComponent<HareTouch>() == null) __instance.gameObject.AddComponent<HareTouch>();
            } catch (Exception e) { Server.ErrOnce("Character.Awake", e); }
        }
    }

    // A tamed Hare is a Character and not a Tameable, so its companion touch lives here.
    // Someone else's Hare says whose it is; a knocked-out one gets first aid; otherwise a tap
    // toggles Follow/Stay. IsPet rejects untamed animals, so a wild Hare is left alone.
    public class HareTouch : MonoBehaviour, Interactable {
        public bool Interact(Humanoid user, bool hold, bool alt) {
            try {
                Player me = user as Player;
                // Hold-use is not handled and is passed back as unhandled.
                if (me == null || hold) return false;
                Character ch = GetComponent<Character>();
                ZDO z;
                if (!CompanionsPlugin.IsPet(ch, out z)) return false;                   // wild Hare: no handle
                long mine = me.GetPlayerID();
                if (z.GetLong("mhc_owner", 0L) != mine) {
                    CompanionsPlugin.Say("This is " + z.GetString("mhc_ownername", "someone") + "'s " + CompanionsPlugin.PetName(ch) + ".");
                    return true;
                }
                if (CompanionsPlugin.IsDown(z)) {                                      // knocked out: tap to first-aid it
                    PetBrain b = GetComponent<PetBrain>();
                    ZNetView nv = GetComponent<ZNetView>();
                    // This client takes ownership before first aid, so the pet's state is changed
                    // by the owner.
                    if (b != null && nv != null) { if (!nv.IsOwner()) nv.ClaimOwnership(); b.FirstAid(); }
                    return true;
                }
                // This toggles: it sends 2 when the pet already follows this player and 1
                // otherwise.
                PetBrain.Send(ch, z.GetLong("mhc_follow", 0L) == mine ? PetBrain.C_Stay : PetBrain.C_Follow);
                return true;
            } catch (Exception e) { Server.ErrOnce("hare interact", e); return false; }
        }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    }

    // Hover text for Hares: how to tame an unowned one, the owner's controls, level, owner and state.
    [HarmonyPatch(typeof(Character), "GetHoverText")]
    internal static class P_Character_Hover {
        static void Postfix(Character __instance, ref string __result) {
            try {
                if (!CompanionsPlugin.IsHare(__instance.gameObject)) return;
                ZNetView nv = __instance.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) return;
                ZDO z = nv.GetZDO();
                long hareOwner = z.GetLong("mhc_owner", 0L);
                if (hareOwner == 0L) {     // unowned: show how it is claimed with the wheel
                    // It takes 3 carrots to tame, and the counter shows how many have been given
                    // so far.
                    __result = __result + "\nGive it " + CompanionsPlugin.HareTameCarrots + " carrots on your pet wheel " + CompanionsPlugin.WheelHint() + " to tame it (" + z.GetInt("mhc_tamecount", 0) + " so far)";
                    return;
                }
                if (hareOwner == CompanionsPlugin.LocalId()) {   // the owner reads how to use it
                    string useKey = "[<color=yellow><b>$KEY_Use</b></color>]";
                    try { if (Localization.instance != null) useKey = Localization.instance.Localize(useKey); } catch { }   // resolve the control-bind token, like vanilla's hover texts
                    __result = __result + "\n" + useKey + " Follow / Stay\n" + CompanionsPlugin.WheelHint() + " Pet commands";
                    int downs = CompanionsPlugin.Downs(z);
                    if (downs > 0) __result = __result + "\nKnock-outs: <color=#ff7060>" + downs + " / " + CompanionsPlugin.MaxDowns + "</color>";
                }
                // The level is derived from the stored XP and shown against a cap of 20.
                __result = __result + "\nLevel " + PetLevels.LevelOf(z.GetFloat("mhc_xp", 0f)) + " / " + PetLevels.MaxLevel;
                __result = __result + "\nOwner: <color=yellow>" + z.GetString("mhc_ownername", "?") + "</color>" + (CompanionsPlugin.IsDown(z) ? "\n<color=#ff6060>KNOCKED OUT</color>" : (z.GetLong("mhc_follow", 0L) != 0L ? "\nFollowing" : "\nStaying"));
            } catch { }
        }
    }

    // When an animal becomes tamed, stamp the closest player as owner and its home where it was tamed.
    // If that player's pens are full, it stays tame with no owner, to be claimed later.
    [HarmonyPatch]
    internal static class P_Tameable_Tame {
        static System.Reflection.MethodBase TargetMethod() { return AccessTools.DeclaredMethod(typeof(Tameable), "Tame"); }
        /// <summary>
        /// Returning false makes Harmony skip this patch when Tameable.Tame does not exist, instead
        /// of failing to patch.
        /// </summary>
        static bool Prepare() {
            bool ok = TargetMethod() != null;
            if (!ok && CompanionsPlugin.Log != null) CompanionsPlugin.Log.LogError("LanmeNex: Tameable.Tame not found - new tames get no owner (Valheim changed).");
            return ok;
        }
        static void Postfix(Tameable __instance) {
            try {
                if (CompanionsPlugin.SpeciesKind(__instance.gameObject) == 0) return;
                // Only the ZDO's owner stamps the tame, so one client records the owner.
                ZNetView nv = __instance.GetComponent<ZNetView>(); if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
                ZDO z = nv.GetZDO();
                if (z.GetLong("mhc_owner", 0L) != 0L) return;       // already owned - never convert on a second tame
                // The search radius is 30 m. With no player in range, the animal stays tame with
                // no owner and no released flag.
                Player p = Player.GetClosestPlayer(__instance.transform.position, 30f);
                if (p == null) return;
                if (CompanionsPlugin.PensFull(p.GetPlayerID())) {
                    // mhc_released marks a tame with no owner because the pens were full.
                    z.Set("mhc_released", true);
                    if (p == Player.m_localPlayer) CompanionsPlugin.Say(CompanionsPlugin.PensFullText() + " This one is tame with no owner - claim it with E later.");
                    Server.Report(z); return;
                }
                z.Set("mhc_owner", p.GetPlayerID());
                z.Set("mhc_ownername", p.GetPlayerName());
                z.Set("mhc_home", __instance.transform.position);
                z.Set("mhc_hashome", true);
                Server.Report(z);
            } catch (Exception e) { Server.ErrOnce("Tameable.Tame", e); }
        }
    }

    // Tap 'use' to toggle Follow/Stay; a tame animal with no owner can be claimed with a tap.
    [HarmonyPatch(typeof(Tameable), "Interact")]
    internal static class P_Tameable_Interact {
        /// <summary>
        /// Returning true runs vanilla Interact. Returning false skips it, and __result is what the
        /// game sees.
        /// </summary>
        static bool Prefix(Tameable __instance, Humanoid user, bool hold, bool alt, ref bool __result) {
            try {
                Character ch = __instance.GetComponent<Character>();
                ZDO pz;
                if (!CompanionsPlugin.IsPet(ch, out pz)) {
                    // A tame animal with no owner: a player with a spare slot can claim it with a tap.
                    Player up = user as Player;
                    if (up == null || hold || alt || ch == null || !ch.IsTamed() || CompanionsPlugin.SpeciesKind(ch.gameObject) == 0) return true;
                    ZNetView onv = ch.GetComponent<ZNetView>();
                    if (onv == null || !onv.IsValid() || !CompanionsPlugin.Claimable(ch, onv.GetZDO())) return true;    // not claimable: vanilla handling
                    if (CompanionsPlugin.PensFull(up.GetPlayerID())) { CompanionsPlugin.Say(CompanionsPlugin.PensFullText()); __result = true; return false; }
                    // Command 14 carries the claim through the pet brain.
                    PetBrain.Send(ch, PetBrain.C_Claim);
                    __result = true;
                    return false;
                }
                Player me = user as Player;
                if (me == null || hold) return true;
                long mine = me.GetPlayerID();
                long owner = pz.GetLong("mhc_owner", 0L);
                // __result is set here, so every return false below reports the tap as handled.
                __result = true;
                if (owner != mine) {
                    // someone else's companion: say who it belongs to
                    if (CompanionsPlugin.IsDown(pz)) { CompanionsPlugin.Say("This pet is knocked out."); return false; }
                    CompanionsPlugin.Say("This is " + pz.GetString("mhc_ownername", "someone") + "'s " + CompanionsPlugin.PetName(ch) + ".");
                    return false;
                }
                PetBrain b = ch.GetComponent<PetBrain>();
                if (CompanionsPlugin.IsDown(pz)) {                       // owned by me and knocked out: tap it = first aid
                    if (b != null) { ZNetView nv = ch.GetComponent<ZNetView>(); if (!nv.IsOwner()) nv.ClaimOwnership(); b.FirstAid(); }
                    return false;
                }
                if (alt) return true;                                    // alt 'use' goes to vanilla
                // Only species kind 1 can toggle Follow/Stay; every other companion kind just gets
                // this message.
                if (CompanionsPlugin.SpeciesKind(ch.gameObject) != 1) { CompanionsPlugin.Say("Young pets stay home until they grow up."); return false; }
                PetBrain.Send(ch, pz.GetLong("mhc_follow", 0L) == mine ? PetBrain.C_Stay : PetBrain.C_Follow);
                return false;
            } catch (Exception e) { Server.ErrOnce("Tameable.Interact", e); return true; }
        }
    }

    // Hover text for tame animals: claim hints for ones with no owner, and for companions the
    // owner's controls, food, knock-outs, level, owner, state and any pending offer.
    [HarmonyPatch(typeof(Tameable), "GetHoverText")]
    internal static class P_Tameable_Hover {
        static void Postfix(Tameable __instance, ref string __result) {
            try {
                Character ch = __instance.GetComponent<Character>();
                ZDO pz;
                if (!CompanionsPlugin.IsPet(ch, out pz)) {
                    // A tame animal of a companion species that is not a companion: say whether it can be claimed.
                    ZNetView onv = ch != null ? ch.GetComponent<ZNetView>() : null;
                    if (onv != null && onv.IsValid() && ch.IsTamed() && CompanionsPlugin.SpeciesKind(ch.gameObject) != 0) {
                        if (CompanionsPlugin.Claimable(ch, onv.GetZDO())) __result = __result + "\n<color=yellow>No owner</color> - [E] claim it";
                        else if (onv.GetZDO().GetLong("mhc_owner", 0L) == 0L)
                            __result = __result + "\n<color=yellow>No owner yet</color> (tamed before ownership) - an admin can assign it";
                    }
                    return;
                }
                // The LocalId check stops an unset local id of 0 from matching an ownerless pet.
                bool direct = pz.GetLong("mhc_owner", 0L) == CompanionsPlugin.LocalId() && CompanionsPlugin.LocalId() != 0L;
                if (direct) {
                    // vanilla puts "[E] Pet" on a Tameable even when it is already yours - show
                    // what a tap does instead
                    // localize before matching: in other languages vanilla's token is not plain "Pet"
                    try {
                        string pet = Localization.instance != null ? Localization.instance.Localize("$hud_pet") : "Pet";
                        // For "[E] Pet", i is the index of "] ". The text up to i+2 keeps "[E] ",
                        // then "Follow / Stay" takes the place of the localized word and the rest
                        // is appended unchanged.
                        int i = __result.IndexOf("] " + pet, StringComparison.Ordinal);
                        if (i >= 0) __result = __result.Substring(0, i + 2) + "Follow / Stay" + __result.Substring(i + 2 + pet.Length);
                    } catch { }
                }
                StringBuilder sb = new StringBuilder(__result);
                if (direct) sb.Append("\n").Append(CompanionsPlugin.WheelHint()).Append(" Pet commands");
                if (direct) {
                    int have = 0; long now = CompanionsPlugin.NowMs();
                    // A food slot counts only if it has a name and its end time is still ahead of
                    // now.
                    for (int i = 0; i < CompanionsPlugin.FoodSlots; i++) if (pz.GetString("mhc_food" + i, "").Length > 0 && pz.GetLong("mhc_foodend" + i, 0L) > now) have++;
                    sb.Append("\nFood: ").Append(have).Append(" / ").Append(CompanionsPlugin.FoodSlots).Append("   (Info on the wheel for details)");
                    int downs = CompanionsPlugin.Downs(pz);
                    if (downs > 0) sb.Append("\nKnock-outs: <color=#ff7060>").Append(downs).Append(" / ").Append(CompanionsPlugin.MaxDowns).Append("</color>");
                }
                sb.Append("\nLevel ").Append(PetLevels.LevelOf(pz.GetFloat("mhc_xp", 0f))).Append(" / ").Append(PetLevels.MaxLevel);
                sb.Append("\nOwner: <color=yellow>").Append(pz.GetString("mhc_ownername", "?")).Append("</color>");
                if (CompanionsPlugin.IsDown(pz)) {
                    // This is seconds left, found by subtracting the elapsed time from the
                    // knock-out length. With mhc_down 60 and a knock-out 45000 ms ago, 15 s are
                    // shown. With no timestamp, elapsed is 0, and the Max clamps negatives to 0.
                    float left = pz.GetFloat("mhc_down", 0f) - (CompanionsPlugin.NowMs() - pz.GetLong("mhc_downms", CompanionsPlugin.NowMs())) / 1000f;
                    sb.Append("\n<color=#ff6060>KNOCKED OUT</color> - wakes in ").Append(Mathf.Max(0, Mathf.CeilToInt(left))).Append(" s");
                } else if (pz.GetLong("mhc_follow", 0L) != 0L) {
                    sb.Append("\nFollowing (").Append(PetBrain.ModeName(pz.GetInt("mhc_mode", 0))).Append(")");
                } else sb.Append("\nStaying");
                // The LocalId check keeps an unset id of 0 from matching an empty offer.
                if (pz.GetLong("mhc_offer", 0L) == CompanionsPlugin.LocalId() && CompanionsPlugin.LocalId() != 0L) sb.Append("\n<color=yellow>Offered to you</color> - accept on your pet wheel");
                __result = sb.ToString();
            } catch { }
        }
    }

    // A knocked-out pet takes no damage. Hostile hits go through (and are remembered for the knock-out
    // message); the owner can put it down with a Butcher's Knife; all other damage is blocked.
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class P_RPC_Damage {
        static bool Prefix(Character __instance, HitData hit) {
            try {
                ZDO z;
                if (hit == null || !CompanionsPlugin.IsPet(__instance, out z)) return true;
                // Returning false skips the whole RPC_Damage, so no hit of any kind lands while
                // the pet is down.
                if (CompanionsPlugin.IsDown(z)) return false;                     // nothing hurts a knocked-out pet
                Character ach = hit.GetAttacker();
                // Hostile means a non-player, untamed attacker. Other players and tamed animals
                // never pass the switch below.
                bool strikerIsHostile = ach != null && !ach.IsPlayer() && !ach.IsTamed();
                switch (hit.m_hitType) {
                    // Only these hit types from a hostile attacker go through; anything else falls
                    // through to the owner-knife check or is blocked.
                    case HitData.HitType.Undefined: case HitData.HitType.EnemyHit: case HitData.HitType.Burning: case HitData.HitType.Freezing: case HitData.HitType.Poisoned:
                        if (strikerIsHostile) {
                            PetBrain br = __instance.GetComponent<PetBrain>();
                            if (br != null) br.LastHitBy = Utils.GetPrefabName(ach.gameObject);   // so the knock-out warning can name it
                            return true;
                        }
                        break;
                }
                Player attackerP = ach as Player;
                if (attackerP != null && attackerP.GetPlayerID() == z.GetLong("mhc_owner", 0L) && IsButcher(attackerP)) {
                    // Put down: the owner with a Butcher's Knife. Two hits with it warn, the third
                    // lets it go and the game kills it. The count lapses after 10s apart.
                    long bnow = CompanionsPlugin.NowMs();
                    int bhits = z.GetInt("mhc_butcherhits", 0);
                    // A gap of more than 10 s restarts the count. For example, hits at 0 s and 8 s
                    // make 2, and the next at 19 s counts as 1 again.
                    if (bnow - z.GetLong("mhc_butcherms", 0L) > 10000) bhits = 0;
                    bhits++;
                    z.Set("mhc_butcherhits", bhits);
                    z.Set("mhc_butcherms", bnow);
                    string bn = CompanionsPlugin.PetName(__instance);
                    if (bhits == 1) { CompanionsPlugin.Tell(attackerP, "Butcher Knife 1 / 3: two more hits will put " + bn + " down for good. Be sure."); return false; }
                    if (bhits == 2) { CompanionsPlugin.Tell(attackerP, "Butcher Knife 2 / 3: one more hit and " + bn + " is gone."); return false; }
                    // The mhc_butcher flag is what tells the death patch to let this pet die
                    // instead of being knocked out.
                    z.Set("mhc_butcher", true);
                    return true;
                }
                // Everything else is blocked, including the owner without a knife, other players
                // and tamed animals.
                return false;
            } catch (Exception e) { Server.ErrOnce("RPC_Damage", e); return true; }
        }
        // A knife hit that left the pet alive puts nothing down: a later death is a knock-out again.
        static void Postfix(Character __instance) {
            ZDO z;
            if (CompanionsPlugin.IsPet(__instance, out z) && z.GetBool("mhc_butcher", false) && !__instance.IsDead()) z.Set("mhc_butcher", false);
        }
        // Butcher's Knife - matched by its prefab, with the item name as a fallback.
        internal static bool IsButcher(Humanoid h) {
            try {
                ItemDrop.ItemData w = h.GetCurrentWeapon();
                if (w == null) return false;
                // The prefab name is checked first; the item name match below catches any weapon
                // whose name contains "butcher".
                if (w.m_dropPrefab != null && w.m_dropPrefab.name == "KnifeButcher") return true;
                return w.m_shared != null && w.m_shared.m_name != null && w.m_shared.m_name.IndexOf("butcher", StringComparison.OrdinalIgnoreCase) >= 0;
            } catch { return false; }
        }
    }

    // Death choke-point (Character.OnDeath and, where declared, Humanoid.OnDeath): a put-down pet
    // dies for good; a pet already knocked out the maximum number of times dies and is announced;
    // otherwise the pet is knocked out instead of dying.
    [HarmonyPatch]
    internal static class P_OnDeath {
        /// <summary>
        /// Humanoid.OnDeath is only yielded when Humanoid declares its own, so the same method is
        /// never patched twice.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods() {
            yield return AccessTools.DeclaredMethod(typeof(Character), "OnDeath");
            MethodBase hm = AccessTools.DeclaredMethod(typeof(Humanoid), "OnDeath");
            if (hm != null) yield return hm;
        }
        static bool Prefix(Character __instance) {
            try {
                ZDO z;
                if (!CompanionsPlugin.IsPet(__instance, out z)) return true;
                // The pet is forgotten before vanilla death runs.
                if (z.GetBool("mhc_butcher", false)) { Server.Forget(z); return true; }   // put down: let it go for good
                PetBrain b = __instance.GetComponent<PetBrain>();
                if (b == null) return true;
                // With 3 knock-outs already recorded, the next death is the fourth and is final,
                // unless the pet is down at that moment.
                if (!CompanionsPlugin.IsDown(z) && CompanionsPlugin.Downs(z) >= CompanionsPlugin.MaxDowns) {
                    CompanionsPlugin.Tell(CompanionsPlugin.PlayerById(z.GetLong("mhc_owner", 0L)), CompanionsPlugin.PetName(__instance) + " was knocked out " + 4 + " times and died.");
                    Server.Forget(z);   // gone for good
                    return true;
                }
                // The death is turned into a knock-out, and returning false skips vanilla's death.
                b.EnterDown();
                return false;
            } catch (Exception e) { Server.ErrOnce("OnDeath", e); return true; }
        }
    }
}
