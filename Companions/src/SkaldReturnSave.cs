/*
 * Stores a companion's respawn data as one pipe-separated string of 21 fields under a per-world
 * key in the player's custom data, and restores it later. Save writes the record, Clear removes
 * it, and Tick runs a check once per entry into a world. Tick waits 20 s, then stops if nothing is
 * kept, a respawn is already pending, or the companion is loaded. Otherwise it asks the server
 * once and waits 25 s; if no answer has come after the ask, it queues the respawn, reduced by the
 * real time passed since the save.
 */
using System;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace Companions
{
    /// <summary>
    /// Keeps a companion's respawn data in the player's own save, per world. After entering
    /// a world, if the companion is neither loaded, nor already waiting to respawn, nor
    /// known to the server, the kept data is queued as a respawn with the time remaining.
    /// </summary>
    internal static class SkaldReturnSave
    {
        /// <summary>
        /// Time of the next check; a negative value means no more checks until the world key
        /// changes.
        /// </summary>
        private static float _checkAt = -1f;
        /// <summary>
        /// When the server was asked during this entry; negative means not asked yet.
        /// </summary>
        private static float _askedAt = -1f;
        /// <summary>
        /// Key of the world last seen; a different key restarts the wait.
        /// </summary>
        private static string _world = "";

        /// <summary>
        /// Null when there is no network instance, and every caller then does nothing.
        /// </summary>
        private static string Key()
        {
            return ZNet.instance != null ? "Skald_Return_" + ZNet.instance.GetWorldUID() : null;
        }

        /// <summary>
        /// Base64 keeps a '|' or newline in a name from breaking the field split; null is stored as
        /// empty.
        /// </summary>
        private static string Encode(string s)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(s ?? ""));
        }

        /// <summary>
        /// Malformed base64 gives "" instead of throwing, so one bad text field does not stop the
        /// restore.
        /// </summary>
        private static string Decode(string s)
        {
            try
            {
                return Encoding.UTF8.GetString(Convert.FromBase64String(s));
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// "R" with the invariant culture writes a value that reads back exactly, with '.' as the
        /// decimal point in any locale.
        /// </summary>
        private static string FormatFloat(float f)
        {
            return f.ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Unparsable text reads as 0.
        /// </summary>
        private static float ParseFloat(string s)
        {
            float v;
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0f;
        }

        /// <summary>At despawn: write who you will be back as, in your save.</summary>
        internal static void Save(CompanionManager.RespawnData d)
        {
            try
            {
                var p = Player.m_localPlayer;
                var key = Key();
                // Only a companion owned by the local player is kept; any other owner's data is
                // ignored.
                if (p == null || key == null || d.OwnerId != p.GetPlayerID().ToString())
                {
                    return;
                }

                // The order of these fields is the record format that Tick reads back by index: 14
                // is the timer and 20 is the save time in UTC ticks.
                var f = new[]
                {
                    Encode(d.PrefabName), Encode(d.Name), Encode(d.AppearanceSerialized), Encode(d.OwnerId),
                    d.ActionMode.ToString(), d.ActionModeSchema.ToString(),
                    d.Follow ? "1" : "0", d.StayHome ? "1" : "0", d.AutoPickup ? "1" : "0",
                    d.Wander ? "1" : "0", d.IsCommandable ? "1" : "0", d.FormationSlot.ToString(),
                    d.TombstoneId.ToString(), Encode(d.SkillsSerialized), FormatFloat(d.Timer),
                    d.HasHomePos ? "1" : "0", FormatFloat(d.HomePos.x), FormatFloat(d.HomePos.y), FormatFloat(d.HomePos.z),
                    Encode(d.Soul), DateTime.UtcNow.Ticks.ToString()
                };
                // Replaces any earlier record for this world.
                p.m_customData[key] = string.Join("|", f);
                CompanionsPlugin.Log.LogInfo("[Return] " + d.Name
                    + "'s return is kept in your save (survives logging out / an emptied grave)");
            }
            catch (Exception e)
            {
                CompanionsPlugin.Log.LogError("Anomaly Detected - [Return] could not keep her return in your save: " + e.Message);
            }
        }

        internal static void Clear(string why)
        {
            try
            {
                var p = Player.m_localPlayer;
                var key = Key();
                // Remove returns false when nothing was kept, so the log line appears only when
                // something was actually cleared.
                if (p != null && key != null && p.m_customData.Remove(key))
                {
                    CompanionsPlugin.Log.LogInfo("[Return] kept return cleared (" + why + ")");
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>Checks, some time after entering a world, whether a kept return has to be
        /// restored.</summary>
        internal static void Tick()
        {
            try
            {
                var p = Player.m_localPlayer;
                var key = Key();
                if (p == null || key == null)
                {
                    _checkAt = -1f;
                    _world = "";
                    return;
                }

                // Each entry into a world starts its own 20 s wait.
                var world = key;
                if (world != _world)
                {
                    _world = world;
                    _checkAt = Time.time + 20f;
                    // A new entry must ask the server again.
                    _askedAt = -1f;
                }

                if (_checkAt < 0f || Time.time < _checkAt)
                {
                    return;
                }

                // Nothing kept: no more checks until the next entry into a world.
                if (!p.m_customData.TryGetValue(key, out var v))
                {
                    _checkAt = -1f;
                    return;
                }

                float pending;
                // A respawn is already queued, so queueing a second one is avoided.
                if (CompanionManager.PendingFor(p.GetPlayerID().ToString(), out pending))
                {
                    _checkAt = -1f;
                    return;
                }

                if (SkaldCall.LoadedOwn(p) != null)
                {
                    Clear("she is here");
                    _checkAt = -1f;
                    return;
                }

                // Ask the server once, then wait 25 s for its answer.
                if (_askedAt < 0f)
                {
                    _askedAt = Time.time;
                    SkaldMetal.AskSoon();
                    _checkAt = Time.time + 25f;
                    return;
                }

                // A server answer that comes later than the ask means the companion still exists
                // there.
                if (SkaldMetal.LastHereAt > _askedAt)
                {
                    Clear("the server knows where she is");
                    _checkAt = -1f;
                    return;
                }

                var f = v.Split('|');
                // A short record can't be decoded; clearing it stops the same failure on every
                // later entry.
                if (f.Length < 21)
                {
                    Clear("unreadable");
                    _checkAt = -1f;
                    return;
                }

                // A bad number makes int.Parse or long.Parse throw; the outer catch then stops
                // checking and keeps the record.
                var d = new CompanionManager.RespawnData
                {
                    PrefabName = Decode(f[0]),
                    Name = Decode(f[1]),
                    AppearanceSerialized = Decode(f[2]),
                    OwnerId = Decode(f[3]),
                    ActionMode = int.Parse(f[4]),
                    ActionModeSchema = int.Parse(f[5]),
                    Follow = f[6] == "1",
                    StayHome = f[7] == "1",
                    AutoPickup = f[8] == "1",
                    Wander = f[9] == "1",
                    IsCommandable = f[10] == "1",
                    FormationSlot = int.Parse(f[11]),
                    TombstoneId = long.Parse(f[12]),
                    SkillsSerialized = Decode(f[13]),
                    HasHomePos = f[15] == "1",
                    HomePos = new Vector3(ParseFloat(f[16]), ParseFloat(f[17]), ParseFloat(f[18])),
                    Soul = Decode(f[19])
                };
                // Real seconds since the save, taken from the stored UTC ticks.
                var elapsed = (DateTime.UtcNow - new DateTime(long.Parse(f[20]), DateTimeKind.Utc)).TotalSeconds;
                // Example: a saved timer of 300 s with 120 s passed gives 180 s; after 600 s it
                // would be -300, so it is raised to 5 s.
                d.Timer = Mathf.Max(5f, ParseFloat(f[14]) - (float)elapsed);
                // Checks stop before queueing, so this entry queues the respawn at most once; the
                // record is kept.
                _checkAt = -1f;

                CompanionsPlugin.Log.LogWarning("[Return] " + d.Name
                    + " was lost while you were away (not here, not on the server) - she comes back in "
                    + d.Timer.ToString("F0") + " s");
                CompanionManager.QueueRespawn(d);
                p.Message(MessageHud.MessageType.Center,
                    SkaldWrap.Wrap(d.Name + " is coming back in " + Mathf.CeilToInt(d.Timer) + " s."));
            }
            catch (Exception e)
            {
                // Any failure ends checking until the next entry into a world.
                _checkAt = -1f;
                CompanionsPlugin.Log.LogError("Anomaly Detected - [Return] restore failed: " + e.Message);
            }
        }
    }
}
