using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace Rensatec.LanmeNex {
    /// <summary>
    /// Word-wraps long game messages. Breaks at spaces, at most MaxChars characters a line and
    /// MaxLines lines; anything past that is cut and marked with " ...".
    /// </summary>
    internal static class MsgWrap {
        internal const int MaxChars = 50;
        internal const int MaxLines = 6;

        internal static string Wrap(string text) {
            // Null and empty text come back unchanged, so callers can pass either.
            if (string.IsNullOrEmpty(text)) return text;
            List<string> lines = new List<string>();
            // Removing CR first makes CRLF input split into the same paragraphs as plain LF.
            foreach (string paragraph in text.Replace("\r", "").Split('\n')) {
                string cur = "";
                foreach (string raw in paragraph.Split(' ')) {
                    string word = raw;
                    // Runs of spaces give empty pieces, which are skipped, so several spaces
                    // collapse to one.
                    if (word.Length == 0) continue;
                    // A word over MaxChars is cut into MaxChars-sized pieces, each on its own
                    // line. A 120-char word gives lines of 50 and 50, and the last 20 chars go on
                    // as an ordinary word.
                    while (word.Length > MaxChars) {            // an over-long word alone
                        if (cur.Length > 0) { lines.Add(cur); cur = ""; }
                        lines.Add(word.Substring(0, MaxChars));
                        word = word.Substring(MaxChars);
                    }
                    if (cur.Length == 0) cur = word;            // first word on the line
                    else if (cur.Length + 1 + word.Length <= MaxChars) cur = cur + " " + word;
                    else {                                      // does not fit: new line
                        lines.Add(cur); cur = word;
                    }
                }
                // Each paragraph's last line is always added, even when empty, so blank lines in
                // the input stay as blank lines.
                lines.Add(cur);
            }
            if (lines.Count > MaxLines) {
                lines.RemoveRange(MaxLines, lines.Count - MaxLines);
                lines[MaxLines - 1] = lines[MaxLines - 1] + " ...";   // mark the cut
            }
            return string.Join("\n", lines.ToArray());
        }
    }

    [BepInPlugin("rensatec.obleno.companions", "LanmeNex", "0.3.23")]
    public class CompanionsPlugin : BaseUnityPlugin {
        internal const string Version = "0.3.23";
        internal const float PutMax = 40f;

        internal static CompanionsPlugin Instance;
        internal static ManualLogSource Log;
        internal static readonly System.Globalization.CultureInfo IC = System.Globalization.CultureInfo.InvariantCulture;

        // which keyboard key opens the pet wheel (a letter or F1-F12)
        internal static ConfigEntry<string> WheelKey;
        // controller button that opens the wheel, pressed while WheelPadModifier is held;
        // A picks, B closes.
        internal static ConfigEntry<string> WheelPadButton;
        // the controller button held first, then WheelPadButton. Empty = no modifier.
        internal static ConfigEntry<string> WheelPadModifier;

        private Harmony harmony;
        void Awake() {
            Instance = this;
            Log = Logger;
            WheelKey = Config.Bind("Controls", "WheelKey", "H",
                "Keyboard key to PRESS to open / close the pet command wheel (a letter or F1-F12); pick with the mouse. Not G - that is Valheim's own wheel.");
            // G is the game's own wheel; move a saved G off it.
            if ((WheelKey.Value ?? "").Trim().ToUpperInvariant() == "G") WheelKey.Value = "H";
            WheelPadButton = Config.Bind("Controls", "WheelPadButton", "buttonNorth",
                "Controller button that OPENS the wheel, pressed WHILE the modifier is held (Unity input path: buttonNorth = Y on Xbox / triangle on PlayStation). Then: right stick or d-pad left/right to move, A to pick, B to close. Do not use A or B (they pick / close) or a d-pad direction (LT + d-pad is the game's zoom).");
            { string p = (WheelPadButton.Value ?? "").Trim().ToLowerInvariant();   // d-pad down or A is replaced by Y
              // Only these two saved values are replaced. Any other A, B or d-pad value stays as
              // it is.
              if (p == "dpad/down" || p == "buttonsouth") WheelPadButton.Value = "buttonNorth"; }
            WheelPadModifier = Config.Bind("Controls", "WheelPadModifier", "leftTrigger",
                "Controller button to HOLD first (default LT). The wheel opens with LT + Y. Empty = the button alone (not recommended - Y alone is the inventory).");
            // If patching throws, the error is logged and the wheel and map pins are not added.
            // Update still runs Server.Tick.
            try {
                harmony = new Harmony("rensatec.obleno.companions");
                harmony.PatchAll(typeof(CompanionsPlugin).Assembly);
                gameObject.AddComponent<Wheel>();     // the pet command wheel
                gameObject.AddComponent<MapPins>();   // map pins for your own pets
                Log.LogInfo("LanmeNex " + Version + " loaded - pets: " + string.Join(", ", Species)
                    + "; max " + MaxFollowers + " following per player; knock-out " + KnockoutSeconds + " s.");
            } catch (Exception e) {
                Log.LogError("LanmeNex failed to start: " + e);
            }
        }

        void Update() {
            // A tick exception is reported through ErrOnce and goes no further, so the next frame
            // ticks again.
            try { Server.Tick(); }
            catch (Exception e) { Server.ErrOnce("server tick", e); }
        }

        // ---- species / claim rules ------------------------------------------------------------
        internal static readonly string[] Species = { "Wolf", "Boar", "Asksvin" };
        internal static readonly string[] HareFood = { "Carrot", "Blueberries", "Raspberry", "Cloudberry" };
        internal const int MaxFollowers = 2;   // pets following at once, per player
        internal const int MaxOwned = 6;       // pets on one player's books, following or not
        internal const int FoodSlots = 3;
        internal const float FoodTimeFactor = 2;
        internal const float PlayerBaseHealth = 25;
        internal const float FoodRegenSeconds = 10;
        internal const int MaxDowns = 3;
        internal const long DownForgiveMs = 3600000;

        // prefab-name hash -> SpeciesKind
        private static readonly Dictionary<int, int> speciesCache = new Dictionary<int, int>();
        // userId -> pets owned
        internal static readonly Dictionary<long, int> Owned = new Dictionary<long, int>();

        // ---- ZDO keys -------------------------------------------------------------------------
        internal const string K_Owner = "mhc_owner";          // long userId
        internal const string K_OwnerName = "mhc_ownername";  // string display name of owner
        internal const string K_Mode = "mhc_mode";            // int: 0 Attack, 1 Defend, 2 Passive
        internal const string K_Follow = "mhc_follow";        // long userId (0 = sitting still)
        internal const string K_Food = "mhc_food";            // string "<prefab>:<seconds>,..." up to 3
        internal const string K_FoodHp = "mhc_foodhp";        // float health bonus
        internal const string K_FoodRg = "mhc_foodrg";        // float stamina-regen bonus
        internal const string K_FoodEnd = "mhc_foodend";      // long t: whole meal expires here
        internal const string K_FoodLen = "mhc_foodlen";      // float s: the meal's total length, for the wheel bar
        internal const string K_BaseHp = "mhc_basehp";        // float: the pet's own max health WITHOUT any food
        internal const string K_Home = "mhc_home";            // Vector3
        internal const string K_HasHome = "mhc_hashome";      // bool
        internal const string K_Down = "mhc_down";            // float: > 0 means down, value = wake-up time
        internal const string K_DownMs = "mhc_downms";        // long ms: when it went down
        internal const string K_Butcher = "mhc_butcher";      // int: butcher clicks so far
        internal const string K_Offer = "mhc_offer";          // long: userId of player offering a claim
        internal const string K_OfferName = "mhc_offername";  // string: display name of that player
        internal const string K_Distract = "mhc_distractms";  // long: don't gather again before this
        internal const string K_TameCount = "mhc_tamecount";  // int: bare carrots spent so far
        internal const string K_Released = "mhc_released";    // bool: was tamed, owner let it go - claimable
        internal const string K_ButcherHits = "mhc_butcherhits"; // int: confirm hits so far
        internal const string K_ButcherMs = "mhc_butcherms";     // long: window start
        internal const string K_Downs = "mhc_downs";            // int: knockouts this pet has taken
        internal const string K_DownsMs = "mhc_downsms";        // long: last knockout
        internal const string K_Xp = "mhc_xp";                  // int: 0-3
        internal const string K_NatHp = "mhc_nathp";            // float: its natural max health
        internal const string K_Warned = "mhc_warned";          // bool
        internal const string K_DownBy = "mhc_downby";          // who finished it off
        internal const string K_DownByMs = "mhc_downbyms";      // and when
        internal const string K_Put = "mhc_put";                // 0 free / 1 being carried / 2 on a post; + the two below
        internal const string K_PutPos = "mhc_putpos";          // Vector3: where it is carried to
        internal const string K_PutR = "mhc_putr";              // float: stop within this of the post

        // ---- tempo (seconds) ------------------------------------------------------------------
        internal const float KnockoutSeconds = 90;  // how long a knocked-out pet stays down
        internal const float ReturnSeconds = 90;     // back at your side after a wake-up
        internal const float WakeHealthPct = 0.30f; // wakes at 30% of max health
        internal const float LeashMeters = 30;      // teleport if farther than this
        internal const float LostMeters = 50;       // "your pet is lost" and a map pin
        internal const float StuckMeters = 12;      // relocate if it closes less than this...
        internal const float StuckSeconds = 8;      // ...over this long while trying to reach you
        internal const float CommandRadius = 40;    // Stop/Follow/Find apply to pets within this of you
        internal const string HarePrefab = "Hare";
        internal const float DistractSeconds = 10;  // the hare breaks off a gather for this long...
        internal const float DistractCooldown = 60; // ...and will not do it again for this long after
        internal const float DistractRadius = 15;   // a pickable inside this breaks it off
        internal const float HareSpeed = 1.5f;
        internal const int HareTameCarrots = 3;     // bare, unbuffed carrots to claim one

        internal const int ModeAttack = 0;
        internal const int ModeDefend = 1;
        internal const int ModePassive = 2;

        // Knockouts still counted against a pet: one is forgiven for every DownForgiveMs since
        // the last. 0 if it was never downed.
        internal static int Downs(ZDO pet) {
            if (pet == null) return 0;
            int raw = pet.GetInt(K_Downs, 0);
            if (raw <= 0) return 0;
            long since = NowMs() - pet.GetLong(K_DownsMs, 0);
            // Integer division rounds down. With 3 downs and the last one 2.5 h ago: 9,000,000 /
            // 3,600,000 = 2 forgiven, so 1 is left. With no stored time (0), the elapsed span is
            // huge and the result is 0.
            return Mathf.Max(0, raw - (int)(since / DownForgiveMs));
        }

        // ---- helpers --------------------------------------------------------------------------

        // 1 = one of Species by its exact prefab name, 2 = a "<species>_" variant of one,
        // 3 = the hare, 0 = anything else. Cached by the prefab name's hash.
        internal static int SpeciesKind(GameObject go) {
            if (go == null) return 0;
            string name = Utils.GetPrefabName(go);
            // The cache key is the name's stable hash, the same key SpeciesKindByPrefab looks up
            // with a prefab hash, so both share entries.
            int key = name.GetStableHashCode();
            int cached;
            if (speciesCache.TryGetValue(key, out cached)) return cached;
            int kind = 0;
            // The hare is checked before Species, so it is always kind 3.
            if (name == HarePrefab) { speciesCache[key] = 3; return 3; }
            foreach (string s in Species) {
                // An exact name match wins over the prefix test. The prefix needs the underscore,
                // so a name that only starts with a species word, without "_", stays 0.
                if (name == s) { kind = 1; break; }
                if (name.StartsWith(s + "_", StringComparison.Ordinal)) { kind = 2; break; }
            }
            // Misses (kind 0) are cached too, so non-pets do not repeat the string work each call.
            speciesCache[key] = kind;
            return kind;
        }

        // SpeciesKind by prefab hash: from the cache when it is there, else from the prefab.
        internal static int SpeciesKindByPrefab(int prefabHash) {
            int cached;
            if (speciesCache.TryGetValue(prefabHash, out cached)) return cached;
            // Before ZNetScene exists, or for an unknown hash, this returns 0 and caches nothing.
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabHash) : null;
            return go != null ? SpeciesKind(go) : 0;
        }

        internal static bool IsPet(Character c, out ZDO z) {
            z = null;
            if (c == null || c.IsPlayer()) return false;
            int kind = SpeciesKind(c.gameObject);
            if (kind == 0) return false;
            if (kind != 3 && !c.IsTamed()) return false;   // a hare never is tamed; the bare check would reject it
            ZNetView nv = c.GetComponent<ZNetView>();
            // Without a valid ZNetView there is no ZDO to read the owner from.
            if (nv == null || !nv.IsValid()) return false;
            z = nv.GetZDO();
            // Only a nonzero K_Owner makes a pet. A tamed animal of a listed species without an
            // owner stored is not one.
            return z != null && z.GetLong(K_Owner, 0) != 0;
        }

        internal static bool IsDown(ZDO z) { return z != null && z.GetFloat(K_Down, 0f) > 0f; }

        // An unowned animal that was let go, or a species variant.
        internal static bool Claimable(Character c, ZDO z) {
            // An owned animal is never claimable, whatever its other flags.
            if (c == null || z == null || z.GetLong(K_Owner, 0) != 0) return false;
            if (z.GetBool(K_Released, false)) return true;
            // "_" variants are claimable without being released. Exact-name species and the hare
            // need K_Released.
            return SpeciesKind(c.gameObject) == 2;
        }

        // Tamed, or one of the pets.
        internal static bool IsFriendlyTame(Character c) {
            if (c == null || c.IsPlayer()) return false;
            // Any tamed creature counts here, not only the species in this class.
            if (c.IsTamed()) return true;
            ZDO z;
            return IsPet(c, out z);
        }

        // One of Species by its exact prefab name, or the hare.
        internal static bool IsFollower(GameObject go) {
            int k = SpeciesKind(go);
            // "_" variants (kind 2) are not followers.
            return k == 1 || k == 3;
        }

        internal static bool IsHare(GameObject go) { return SpeciesKind(go) == 3; }

        /// <summary>
        /// Wall-clock UTC milliseconds. Stored ZDO times (K_DownsMs, K_DownMs and others) are
        /// compared against this.
        /// </summary>
        internal static long NowMs() { return DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond; }

        // The wheel's key as a hint shows it: the controller buttons when a controller is the
        // active input, the configured keyboard key otherwise.
        internal static string WheelHint() {
            bool pad = false;
            // If the gamepad check throws, the hint falls back to the keyboard key.
            try { pad = ZInput.IsGamepadActive(); } catch { }
            string label;
            if (pad) {
                string mod = ButtonName(WheelPadModifier.Value);
                string btn = ButtonName(WheelPadButton.Value);
                label = mod.Length > 0 ? mod + " + " + btn : btn;    // "LT + Y", or just "Y"
            } else {
                // A null key shows as "H", the default.
                label = (WheelKey.Value ?? "H").Trim().ToUpperInvariant();
            }
            return "[<color=yellow><b>" + label + "</b></color>]";
        }

        // A controller button as a player reads it, from its Unity input path.
        internal static string ButtonName(string path) {
            switch ((path ?? "").Trim().ToLowerInvariant()) {
                case "": return "";
                case "lefttrigger": return "LT";
                case "righttrigger": return "RT";
                case "leftshoulder": return "LB";
                case "rightshoulder": return "RB";
                case "buttonnorth": return "Y";
                case "buttonsouth": return "A";
                case "buttoneast": return "B";
                case "buttonwest": return "X";
                case "leftstickbutton": return "L3";
                case "rightstickbutton": return "R3";
                // Null has already matched the "" case, so path is non-null here.
                default: return path.Trim();     // an unfamiliar path - show it rather than blanking the hint
            }
        }

        // A message on a player's screen: the local player directly, anyone else through the
        // routed ShowMessage RPC.
        internal static void Tell(Player p, string text) {
            // Any failure is swallowed and the message is simply not shown.
            try {
                if (p == null) return;
                // The local player is shown the message directly rather than through the routed
                // RPC.
                if (p == Player.m_localPlayer) { Say(text); return; }
                if (ZRoutedRpc.instance != null)
                    ZRoutedRpc.instance.InvokeRoutedRPC(p.GetZDOID().UserID, "ShowMessage", 2, MsgWrap.Wrap(text));
            } catch { }
        }

        /// <summary>
        /// This is 0 with no local player, the same value K_Owner and K_Follow use for "no owner"
        /// and "sitting still".
        /// </summary>
        internal static long LocalId() { return Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L; }
        internal static Player PlayerById(long id) {
            // 0 is never a player.
            if (id == 0) return null;
            foreach (Player p in Player.GetAllPlayers()) if (p != null && p.GetPlayerID() == id) return p;
            return null;
        }

        internal static void Say(string text) {
            try {
                if (Player.m_localPlayer != null)
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, MsgWrap.Wrap(text));
            } catch { }
        }

        // The pet's name: its Tameable text if it has one, else the localized creature name.
        internal static string PetName(Character c) {
            try {
                Tameable tb = c.GetComponent<Tameable>();
                string n = tb != null ? tb.GetText() : "";
                if (!string.IsNullOrEmpty(n)) return n;
            } catch { }
            // Reached when there is no Tameable, its text is empty, or reading it threw.
            return Localization.instance == null ? c.m_name : Localization.instance.Localize(c.m_name);
        }

        // Every pet of the local player, following or not. radius <= 0 = all.
        internal static List<Character> MyPets(bool followingOnly, float radius) {
            List<Character> list = new List<Character>();
            Player me = Player.m_localPlayer;
            if (me == null) return list;
            long id = me.GetPlayerID();
            foreach (Character ch in Character.GetAllCharacters()) {
                ZDO z;
                if (IsPet(ch, out z) && z.GetLong(K_Owner, 0) == id) {
                    // "Following" means K_Follow holds this player's id. A pet following nobody
                    // (0) is left out.
                    if (!followingOnly || z.GetLong(K_Follow, 0) == id) {
                        // The distance test runs only for pets that passed the owner and follow
                        // tests. radius <= 0 skips it.
                        if (radius > 0 && Vector3.Distance(ch.transform.position, me.transform.position) > radius) continue;
                        list.Add(ch);
                    }
                }
            }
            return list;
        }

        // Every loaded pet, of any owner (an offered pet still belongs to the giver).
        internal static List<Character> MyPets() {
            List<Character> list = new List<Character>();
            foreach (Character ch in Character.GetAllCharacters()) {
                ZDO z;
                if (IsPet(ch, out z)) list.Add(ch);
            }
            return list;
        }

        internal static int FollowerCount(long id) {
            int n = 0;
            foreach (Character ch in Character.GetAllCharacters()) {
                ZDO z;
                // This counts only pets that are currently loaded as characters.
                if (IsPet(ch, out z) && z.GetLong(K_Follow, 0) == id) n++;
            }
            return n;
        }

        internal static int OwnedCount(long id) {
            int n;
            // A player with no entry owns 0.
            return Owned.TryGetValue(id, out n) ? n : 0;
        }

        /// <summary>
        /// Id 0 is never full.
        /// </summary>
        internal static bool PensFull(long id) { return id != 0 && OwnedCount(id) >= MaxOwned; }

        internal static string PensFullText() {
            return "Your pens are full (" + MaxOwned + " pets). Release one first.";
        }
    }
}
