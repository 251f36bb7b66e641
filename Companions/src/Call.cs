using System;
using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace Companions
{
    // Calls the player's own companion (J -> Come here). If she is loaded she is told to follow and,
    // when far away, warped to the player. Otherwise the server moves her to the player.
    internal static class SkaldCall
    {
        internal const string Rpc = "Skald_Call";

        internal static string StoredName()
        {
            try
            {
                Player me = Player.m_localPlayer;
                if (me == null || ZNet.instance == null) return "";
                string n;
                // The name is stored per world UID, so every world keeps its own companion name.
                return me.m_customData.TryGetValue("Skald_Companion_" + ZNet.instance.GetWorldUID(), out n) ? n : "";
            }
            catch (Exception) { return ""; }
        }

        // Her in the loaded range at all, even if she's asleep or wandering.
        internal static CompanionSetup LoadedOwn(Player p)
        {
            // The owner is compared as the decimal string of the player ID, the same form that is
            // stored in OwnerHash.
            string me = p.GetPlayerID().ToString();
            foreach (CompanionSetup s in CompanionSetup.AllCompanions)
            {
                // Null entries and companions without a ZDO are skipped.
                ZDO z = s != null ? s.GetComponent<ZNetView>()?.GetZDO() : null;
                if (z != null && z.GetString(CompanionSetup.OwnerHash, "") == me) return s;
            }
            return null;
        }

        internal static void Call(Player p, string why)
        {
            try
            {
                if (p == null) return;
                Vector3 myPos = p.transform.position;
                CompanionSetup comp = LoadedOwn(p);
                if (comp != null)                                   // loaded: bring her off wander/rest and to you
                {
                        ZNetView zv = comp.GetComponent<ZNetView>(); ZDO zz = zv.GetZDO();
                        // Ownership is claimed before the Set calls below, so the changes are
                        // written as owner.
                        if (!zv.IsOwner()) zv.ClaimOwnership();
                        string herName = zz.GetString(CompanionSetup.NameHash, "");
                        if (herName.Length == 0) herName = "Your companion";
                        SkaldLife.OwnerTookOver(comp, zz, "called (" + why + ")");
                        // Follow mode is set before the distance check, so even when the metal
                        // refusal below returns early she is already walking towards the player.
                        zz.Set(CompanionSetup.ActionModeHash, CompanionActionMode.Follow); comp.SetStayHome(false); comp.SetFollow(true);
                        comp.ApplyFollowMode(CompanionActionMode.Follow, false);
                        float dist = Vector3.Distance(comp.transform.position, myPos);
                        // More than 15 m away: items that can't travel by magic keep her walking,
                        // unless the player called anyway - then they are left in a pile.
                        if (dist > 15f)
                        {
                            System.Collections.Generic.List<ItemDrop.ItemData> blocked = SkaldMetal.BlockedItems(comp, false);
                            if (blocked.Count > 0 && !SkaldMetal.CallAnywayArmed)
                            {
                                SkaldMetal.Tell(herName + " carries " + SkaldMetal.Names(blocked) +
                                    " - that can't travel by magic, so " + herName + " is walking to you (" +
                                    SkaldMetal.Where(myPos, comp.transform.position) + ").\n" +
                                    "Tap J again within 10 s to call anyway: the metal stays where " + herName + " is, pinned on your map.", true);
                                return;
                            }
                            // Clearing RefusedAt after the pile is dropped means the consent is
                            // used once, and the next far call with blocked items asks again.
                            if (blocked.Count > 0) { SkaldMetal.DropPile(comp, blocked, herName); SkaldMetal.RefusedAt = -99f; }
                            PortalPatches.WarpCompanion(zz.m_uid, myPos);
                        }
                        CompanionsPlugin.Log.LogInfo($"[Call] {why}: {herName} was loaded {dist:F0} m away - following you now");
                        p.Message(MessageHud.MessageType.Center, SkaldWrap.Wrap(herName + " is coming."));
                        return;
                }
                // Not loaded: use the name stored on the player for this world.
                string nm = StoredName();
                if (nm.Length == 0) nm = "Your companion";
                float fall;
                if (CompanionManager.PendingFor(p.GetPlayerID().ToString(), out fall))
                {
                    CompanionsPlugin.Log.LogInfo($"[Call] {why}: {nm} has fallen - returns in {fall:F0} s (or hold E at her grave)");
                    // The delay is rounded up to whole minutes, e.g. 61 s shows as 2 min.
                    p.Message(MessageHud.MessageType.Center, SkaldWrap.Wrap(nm + " has fallen and comes back in " + Mathf.CeilToInt(fall / 60f) +
                        " min.\nOr go to the grave and HOLD E for 7 s to revive them now."));
                    return;
                }
                p.Message(MessageHud.MessageType.Center, SkaldWrap.Wrap("Calling " + nm + "..."));
                string myId = p.GetPlayerID().ToString();
                bool anyway = SkaldMetal.CallAnywayArmed;
                if (anyway) SkaldMetal.RefusedAt = -99f;         // consume the call-anyway consent
                if (ZNet.instance != null && ZNet.instance.IsServer())
                {
                    // When this PC is the server, the call runs directly and notes go to this PC's
                    // own session.
                    int moved = ServerCall(myId, myPos, why + " (this PC is the server)", anyway, ZDOMan.GetSessionID());
                    CompanionsPlugin.Log.LogInfo($"[Call] {why}: moved {moved} companion(s) here");
                }
                else
                {
                    ZNetPeer srv = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
                    // The RPC name carries the consent, so the server drops blocked items only
                    // when it receives "Skald_CallAnyway".
                    if (srv != null) ZRoutedRpc.instance.InvokeRoutedRPC(srv.m_uid, anyway ? "Skald_CallAnyway" : Rpc, myId, myPos);
                    CompanionsPlugin.Log.LogInfo($"[Call] {why}: asked the server to bring {nm} (needs QuareTecRecall 0.2.0+)");
                }
                // Check every second whether she has arrived, then set her to follow.
                if (CompanionsPlugin.Instance != null) CompanionsPlugin.Instance.StartCoroutine(WaitArrive(p, nm));
            }
            catch (Exception e) { CompanionsPlugin.Log.LogError($"[Call] calling her failed: {e.Message}"); }
        }

        private static IEnumerator WaitArrive(Player p, string name)
        {
            float t = 0f;
            float start = Time.time;
            while (t < 20f)
            {
                // Up to 20 checks one second apart. t counts the waits, not elapsed real time.
                yield return new WaitForSeconds(1f); t += 1f;
                if (p == null) yield break;
                // A RefusedAt stamped at or after this call's start ends the wait quietly, without
                // the "did not come" message. The -99 resets elsewhere keep a stale value from
                // ever matching.
                if (SkaldMetal.RefusedAt >= start) yield break;
                CompanionSetup comp = LoadedOwn(p);
                // The arrival radius is 40 m, wider than the 15 m warp threshold, so a companion
                // that walked close enough still counts as arrived.
                if (comp != null && Vector3.Distance(comp.transform.position, p.transform.position) < 40f)
                {
                    ZNetView zv = comp.GetComponent<ZNetView>();
                    if (!zv.IsOwner()) zv.ClaimOwnership();
                    comp.SetStayHome(false); comp.SetFollow(true);
                    comp.ApplyFollowMode(CompanionActionMode.Follow, false);
                    CompanionsPlugin.Log.LogInfo($"[Call] {name} arrived after {t:F0} s");
                    p.Message(MessageHud.MessageType.Center, SkaldWrap.Wrap(name + " is here."));
                    CompanionTalk.Bark(comp.gameObject, "called");
                    yield break;
                }
            }
            CompanionsPlugin.Log.LogWarning($"[Call] {name} did not arrive within 20 s");
            p.Message(MessageHud.MessageType.Center, SkaldWrap.Wrap(name + " did not come.\nHold J -> Find my companion to see where they are.\nIf they died and their grave is gone: Hold J -> Release / start over."));
        }

        // Runs on the server and works on companions anywhere in the world.
        internal static int ServerCall(string owner, Vector3 pos, string why, bool anyway = false, long notify = 0L)
        {
            int moved = 0;
            foreach (ZDO z in SkaldRecall.CompanionZdos())
            {
                // Items that can't travel by magic keep her where she is, unless called anyway.
                if (z.GetString(CompanionSetup.OwnerHash, "") != owner) continue;
                System.Collections.Generic.List<ItemDrop.ItemData> blk = SkaldMetal.BlockedItems(SkaldMetal.FromZdo(z), false);
                string nm = SkaldMetal.NameOf(z);
                // Without consent this companion is skipped, but the loop still moves the player's
                // other companions.
                if (blk.Count > 0 && !anyway)
                {
                    CompanionsPlugin.Log.LogInfo($"[Call] {why}: {nm} carries items that can't travel by magic - not moved");
                    if (notify != 0L) SkaldMetal.NoteTo(notify,
                        nm + " carries " + SkaldMetal.Names(blk) + " - that can't travel by magic. " + nm + " is " + SkaldMetal.Where(pos, z.GetPosition()) + ", pinned on your map.\n" +
                        "Go there, or tap J again within 10 s to call anyway: the metal stays there in a pile, pinned.",
                        z.GetPosition(), nm, 1);
                    continue;
                }
                Vector3 from = z.GetPosition();
                // The server takes the ZDO before editing position and flags, so these writes are
                // made as its owner.
                z.SetOwner(ZDOMan.GetSessionID());
                if (blk.Count > 0)
                {
                    // Call anyway: those items are left in a pile where she was.
                    int lifted = SkaldMetal.PileFromZdo(z, false, out Vector3 at);
                    CompanionsPlugin.Log.LogInfo($"[Call] {why}: call anyway - {nm} left {lifted} item(s) in a pile at {at:F0}");
                    if (notify != 0L) SkaldMetal.NoteTo(notify, nm + " left " + lifted + " item(s) that can't travel by magic in a pile " + SkaldMetal.Where(pos, at) + ", pinned on your map.", at, nm, 2);
                }
                // She is placed half a metre above the caller, e.g. a caller at y = 30 puts her at
                // y = 30.5.
                z.SetPosition(pos + Vector3.up * 0.5f);
                z.Set(CompanionSetup.FollowHash, true);
                z.Set(CompanionSetup.StayHomeHash, false);
                z.Set(CompanionSetup.ActionModeHash, CompanionActionMode.Follow);
                z.Set(SkaldLife.OnHash, false);
                z.Set(LifeStatusHash, "");
                z.SetOwner(0L);                                  // back to the server, like after a warp
                moved++;
                CompanionsPlugin.Log.LogInfo($"[Call] {why}: brought companion {z.m_uid} from {from:F0} to {pos:F0}");
            }
            return moved;
        }

        internal static void OnCall(long sender, string owner, Vector3 pos, bool anyway)
        {
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
                // The asker must be the player named in the call - a peer may not call somebody
                // else's companion.
                if (sender != ZDOMan.GetSessionID() && !SkaldRecall.SenderIs(sender, owner)) return;
                ServerCall(owner, pos, "request from peer " + sender, anyway, sender);
            }
            catch (Exception e) { CompanionsPlugin.Log.LogError($"[Call] server call failed: {e.Message}"); }
        }

        // "<name>, come here" - or with the @. This reads chat, which the player wrote themselves.
        internal static bool TryChat(Player me, string msg)
        {
            string nm = StoredName();
            if (nm.Length == 0) return false;
            string t = msg.Trim();
            // The +1 also skips the '@', e.g. "@Freya, come" becomes ", come", which the trim
            // below turns into "come".
            if (t.StartsWith("@" + nm, StringComparison.OrdinalIgnoreCase)) t = t.Substring(nm.Length + 1);
            else if (t.StartsWith(nm, StringComparison.OrdinalIgnoreCase)) t = t.Substring(nm.Length);
            else return false;
            t = t.TrimStart(',', ':', ' ', '!').ToLowerInvariant();
            if (!t.StartsWith("come") && !t.StartsWith("follow") && !t.StartsWith("please come") && !t.StartsWith("get over here") && !t.StartsWith("to me")) return false;
            if (SkaldGate.Check("call", true)) Call(me, "chat");
            // Returns true even when the gate refuses, so a matched line counts as handled either
            // way.
            return true;
        }

        private static readonly int LifeStatusHash = StringExtensionMethods.GetStableHashCode("Skald_LifeStatus");
    }

    // Protection: players cannot hurt a companion (except her partner in a duel), and monsters
    // cannot hurt her while her owner is more than 150 m away.
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class SkaldProtect
    {
        private static float _nextLog;
        // Runs before other prefixes; returning false skips the hit.
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Character __instance, HitData hit)
        {
            try
            {
                // Bad arguments and any exception let the hit through unchanged.
                if (__instance == null || hit == null) return true;
                CompanionSetup here = __instance.GetComponent<CompanionSetup>();
                if (here == null) return true;                         // not a companion: untouched
                Character attacker = hit.GetAttacker();
                // A player hit passes only during an active duel and only between the duel pair.
                if (attacker != null && attacker.IsPlayer() && SkaldDuel.Fighting && SkaldDuel.IsPair(attacker, __instance)) return true;  // the duel (arena or agreed mode)
                if (attacker != null && attacker.IsPlayer())           // any other player: blocked
                {
                    Log("[Protect] blocked a hit on her from player " + ((Player)attacker).GetPlayerName() + " (PvE only)");
                    return false;
                }
                // A monster. Allowed only while her owner is within 150 m.
                ZDO z = here.GetComponent<ZNetView>()?.GetZDO();
                string owner = z != null ? z.GetString(CompanionSetup.OwnerHash, "") : "";
                // A companion without a recorded owner takes monster hits as usual.
                if (owner.Length == 0) return true;                    // no owner known: leave as it was
                Vector3 at = here.transform.position;
                foreach (Player p in Player.GetAllPlayers())
                    if (p != null && p.GetPlayerID().ToString() == owner && Vector3.Distance(p.transform.position, at) < 150f) return true;
                Log("[Protect] blocked a hit on her from " + (attacker != null ? attacker.m_name.Replace("$enemy_", "") : "something") + " - her owner is away");
                return false;
            }
            catch (Exception) { return true; }                         // never let protection itself break anything
        }

        private static void Log(string s)
        {
            // At most one protection log line per 30 s. Messages in between are dropped, not
            // queued.
            if (Time.time < _nextLog) return;
            _nextLog = Time.time + 30f;
            CompanionsPlugin.Log.LogInfo(s);
        }
    }

    // A separate voice app writes what it hears to voice_inbox.jsonl in our folder; we read it
    // and pass her replies back through voice_outbox.jsonl.
    internal static class SkaldVoice
    {
        private static string _dir;
        private static long _offset = -1;                  // -1: not started reading yet
        private static bool _toldMissing;
        // File reads are throttled to about 3 per second.
        private static float _next;

        private static string Dir
        {
            // On failure the folder is "", and the Length == 0 checks then turn voice input and
            // output off.
            get { if (_dir == null) { try { _dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuareTec"); } catch (Exception) { _dir = ""; } } return _dir; }
        }

        internal static void Tick()
        {
            // Uses real time, so the 0.3 s read throttle keeps running when game time is scaled.
            if (Time.realtimeSinceStartup < _next) return;
            _next = Time.realtimeSinceStartup + 0.3f;
            Player me = Player.m_localPlayer;
            if (me == null || Dir.Length == 0) return;
            string inbox = System.IO.Path.Combine(Dir, "voice_inbox.jsonl");
            if (!System.IO.File.Exists(inbox)) { if (!_toldMissing) { _toldMissing = true; CompanionsPlugin.Log.LogInfo("[Voice] no voice inbox yet at " + inbox + " - start the voice app (it creates it)"); } return; }
            long size = new System.IO.FileInfo(inbox).Length;
            // Runs on first sight of the inbox and again when the file shrank below our offset,
            // meaning it was cut or replaced. Either way we jump to its current end, so commands
            // written before we started listening are never replayed.
            if (_offset < 0 || size < _offset) { _offset = size; CompanionsPlugin.Log.LogInfo("[Voice] voice inbox found - listening for the voice app"); return; }  // start from now, not from old lines
            if (size == _offset) return;
            string chunk;
            using (var fs = new System.IO.FileStream(inbox, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
            {
                fs.Seek(_offset, System.IO.SeekOrigin.Begin);
                byte[] buf = new byte[size - _offset];
                int n = fs.Read(buf, 0, buf.Length);
                // Only whole lines are taken: a line the voice app is still writing ends after the
                // last '\n' read.
                n = Array.LastIndexOf(buf, (byte)'\n', Math.Max(n - 1, 0)) + 1;
                chunk = System.Text.Encoding.UTF8.GetString(buf, 0, n);
                // Advance only by the bytes taken, not to size, so anything short of size (a line
                // still being written too) is picked up on a later tick.
                _offset += n;
            }
            foreach (string line in chunk.Split('\n'))
            {
                var m = TextRx.Match(line);
                if (!m.Success) continue;
                string text = System.Text.RegularExpressions.Regex.Unescape(m.Groups[1].Value).Trim();
                if (text.Length == 0) continue;
                Heard(me, text);
            }
        }

        private static void Heard(Player me, string text)
        {
            CompanionsPlugin.Log.LogInfo("[Voice] heard: \"" + text + "\"");
            me.Message(MessageHud.MessageType.TopLeft, SkaldWrap.Wrap("You (voice): " + text));
            CompanionSetup comp = SkaldCall.LoadedOwn(me);
            if (comp == null) CompanionsPlugin.Log.LogInfo("[Voice] your companion is not loaded near you - only \"come here\" can reach her from far away");
            else if (Vector3.Distance(comp.transform.position, me.transform.position) > 40f) CompanionsPlugin.Log.LogInfo("[Voice] she is more than 40 m away - she only hears you within 40 m");
            string name = comp != null ? (comp.GetComponent<ZNetView>()?.GetZDO()?.GetString(CompanionSetup.NameHash, "") ?? "") : SkaldCall.StoredName();
            if (name.Length == 0) name = "Companion";
            // The chat handler always gets a line starting with her name, e.g. "wait here" becomes
            // "Freya, wait here".
            string line2 = text.StartsWith(name, StringComparison.OrdinalIgnoreCase) && (text.Length == name.Length || !char.IsLetterOrDigit(text[name.Length])) ? text : name + ", " + text;
            // Pass it on as if the player had said it in chat.
            SkaldBrain.OnChatLine(ZDOMan.GetSessionID(), me.transform.position, Talker.Type.Normal,
                UserInfo.GetLocalUser(), line2);
        }

        // Her reply goes back to the voice app, which speaks it with her voice - only while the
        // voice app has signalled within the last minute that it is running.
        internal static void Spoke(string name, string reply)
        {
            try
            {
                if (Dir.Length == 0 || !System.IO.Directory.Exists(Dir)) return;
                string alive = System.IO.Path.Combine(Dir, "voice_app_alive.txt");
                // If the heartbeat file is older than 60 s the reply is dropped, not saved for
                // later.
                if (!System.IO.File.Exists(alive) || (DateTime.Now - System.IO.File.GetLastWriteTime(alive)).TotalSeconds > 60) return;  // voice app not there now
                System.IO.File.AppendAllText(System.IO.Path.Combine(Dir, "voice_outbox.jsonl"),
                    "{\"name\":\"" + JsonEscape(name) + "\",\"text\":\"" + JsonEscape(reply) + "\"}\n",
                    new System.Text.UTF8Encoding(false));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Backslashes are escaped first, so the backslashes added for quotes are not doubled.
        /// Newlines become spaces so each record stays on one line of the .jsonl file.
        /// </summary>
        private static string JsonEscape(string s) { return (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", " ").Replace("\r", ""); }

        /// <summary>
        /// Captures the "text" value, allowing escaped quotes inside it. Its escapes are undone by
        /// Regex.Unescape when the value is read.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex TextRx = new System.Text.RegularExpressions.Regex("\"text\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"", System.Text.RegularExpressions.RegexOptions.Compiled);
    }
}
