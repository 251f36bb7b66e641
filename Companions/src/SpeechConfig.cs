/*
 * Holds the companions' spoken lines as one string array per situation, loaded once and shared
 * through a lazily built static instance. Loading first tries a JSON file named after the game's
 * selected language under Translations/speech, then speech.json beside the plugin assembly. If
 * neither yields a current file, built-in defaults are used and written to speech.json. A file
 * whose Version is below CurrentVersion is moved into an _old folder and skipped, so newer default
 * lines can replace it.
 */
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Companions
{
    [System.Serializable]
    public class SpeechConfig
    {
        /// <summary>
        /// Each array is the pool of lines for one situation. JsonUtility matches fields to JSON
        /// keys by name, so renaming a field changes the key that speech.json and translation files
        /// must use.
        /// </summary>
        public string[] Action;
        public string[] Gather;
        public string[] Forage;
        public string[] Combat;
        public string[] Follow;
        public string[] Hungry;
        public string[] Repair;
        public string[] Overweight;
        public string[] Smelt;
        public string[] Idle;
        public string[] Hunt;
        public string[] Farm;
        public string[] Fish;
        public string[] Cook;
        public string[] Dungeon;
        public string[] Called;
        public string[] Recipe;
        public string[] Revived;
        public string[] Winded;

        /// <summary>
        /// Read from the file and compared with CurrentVersion in TryLoadFrom. A file without this
        /// key deserializes to the int default 0, so it counts as outdated.
        /// </summary>
        public int Version;
        /// <summary>
        /// Raising this makes every existing file with a lower Version get moved to _old on the
        /// next load, so the new defaults are written to speech.json.
        /// </summary>
        internal const int CurrentVersion = 2;
        private static SpeechConfig _instance;
        /// <summary>
        /// Load always leaves _instance set, either from a file or from Defaults, so after the
        /// first access this getter only returns the cached object.
        /// </summary>
        public static SpeechConfig Instance { get { if (_instance == null) Load(); return _instance; } }

        /// <summary>
        /// Clearing first forces Load to read the files again instead of keeping the cached
        /// instance. Callers holding the old object keep seeing the old lines.
        /// </summary>
        public static void Reload() { _instance = null; Load(); }

        public static void Load()
        {
            // Every path below is relative to the folder holding the plugin assembly, so the JSON
            // files sit next to the DLL.
            string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            // pick the lines in the player's own game language - vanilla gives us the language name,
            // any language may be dropped into Translations/speech/<name>.json and will be used instead
            string lang = "English";
            // Any exception from the localization lookup is swallowed, and "English" is kept.
            try { if (Localization.instance != null) lang = Localization.instance.GetSelectedLanguage(); } catch { }
            // A current language file wins outright, and speech.json is not read at all.
            if (TryLoadFrom(Path.Combine(dir, "Translations", "speech", lang + ".json"))) return;

            string path = Path.Combine(dir, "speech.json");
            // This is reached when the language file is missing, unparsable or outdated. An
            // outdated language file has already been moved to _old and is not rewritten here.
            if (TryLoadFrom(path)) return;

            // Defaults are written only to speech.json, never to the language path. If speech.json
            // existed but failed to parse, or could not be moved, WriteAllText overwrites it.
            _instance = Defaults();
            try
            {
                // Pretty-printed JSON gives users a readable file to edit. Because Defaults stamps
                // CurrentVersion, this file passes the version check on the next load.
                File.WriteAllText(path, JsonUtility.ToJson(_instance, true));
                CompanionsPlugin.Log.LogInfo("[Speech] Created default " + path);
            }
            catch (System.Exception ex)
            {
                // A write failure is only logged. _instance is already set, so the defaults still
                // apply for this session.
                CompanionsPlugin.Log.LogWarning("[Speech] Failed to write defaults to " + path + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Returns true only when the file parsed, is not null and is current, and in that case it
        /// also sets _instance. Every false return leaves _instance unchanged, so Load falls
        /// through to the next source.
        /// </summary>
        private static bool TryLoadFrom(string path)
        {
            if (!File.Exists(path)) return false;
            try
            {
                // A read or parse exception jumps to the outer catch, which logs and returns false
                // without moving the file.
                var loaded = JsonUtility.FromJson<SpeechConfig>(File.ReadAllText(path));
                // old lines are put on one side, so that fresh ones can take their place
                if (loaded == null || loaded.Version < CurrentVersion)
                {
                    try
                    {
                        // The _old folder is created beside the file it holds, so language files
                        // and speech.json each get their own _old.
                        string oldDir = Path.Combine(Path.GetDirectoryName(path), "_old");
                        Directory.CreateDirectory(oldDir);
                        // For speech.json at version 1, the new name is _old/speech_v1_ followed
                        // by a timestamp and .json. A null parse result is labelled v0. The
                        // seconds-level timestamp keeps repeated moves from colliding unless two
                        // happen within the same second.
                        File.Move(path, Path.Combine(oldDir, Path.GetFileNameWithoutExtension(path) + "_v" + (loaded != null ? loaded.Version : 0) + "_" + System.DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".json"));
                        CompanionsPlugin.Log.LogInfo("[Speech] " + path + " was version " + (loaded != null ? loaded.Version : 0) + " - moved to _old, new lines v" + CurrentVersion + " written");
                    }
                    catch (System.Exception rename) { CompanionsPlugin.Log.LogWarning("[Speech] could not move the old " + path + ": " + rename.Message); }
                    // Outdated files are never used, even when the move succeeded, so the caller
                    // goes on to the next source.
                    return false;
                }
                _instance = loaded;
                CompanionsPlugin.Log.LogInfo("[Speech] Loaded " + path);
                return true;
            }
            catch (System.Exception ex)
            {
                CompanionsPlugin.Log.LogWarning("[Speech] Failed to parse " + path + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Builds the fallback lines in code. Used only when no current file could be loaded.
        /// </summary>
        private static SpeechConfig Defaults()
        {
            var c = new SpeechConfig();
            // Stamping the version here is what lets the written speech.json be accepted by
            // TryLoadFrom next time instead of being moved away.
            c.Version = CurrentVersion;
            // The array sizes differ from situation to situation, and nothing here requires a
            // fixed count. New lines can be added to any array without other changes.
            c.Action = new string[] {
                "By your word.", "It is done as you say.", "Aye, I'm on it.",
                "Your will, my hands.", "Consider it carved in stone.", "Spoken and heard.",
                "Right away, friend.", "As the runes are cast.", "Leave it with me.",
                "Gladly.", "No sooner said.", "I hear you, loud as Gjallarhorn.",
                "Your word is my road.", "On my oath.", "Off I go.", "Understood."
            };
            c.Gather = new string[] {
                "Good timber here.", "Timber falls!", "This stone will build a hall.",
                "Copper sings in this rock.", "The veins run deep here.",
                "Swing, haul, repeat. A skald's life.", "Our stores grow fat.",
                "Another log for the pile.", "The axe knows its work today.",
                "Heavy, but honest.", "The land gives to those who sweat.",
                "More for the hoard.", "Mind your head, it's coming down!",
                "Tin, I think. Or wishful thinking.", "Strong arms, full chests.",
                "Yggdrasil forgive me, I need this wood."
            };
            c.Forage = new string[] {
                "Raspberries, sweet as mead.", "Mushrooms hide in the shade.",
                "Blueberries! The Black Forest's gift.", "Thistle glows here, watch your step.",
                "Dandelions for the pot.", "The meadow is kind today.",
                "Freya's garden, untended but generous.", "A full basket is a happy belly.",
                "Careful, some of these bite back.", "Cloudberries, cold and bright.",
                "Foraging is hunting for patient folk.", "Small finds, big stew.",
                "The forest floor is rich.", "Seeds for the farm too."
            };
            // Translation files replace these arrays whole. A translated file only needs the same
            // keys and a current Version.
            c.Combat = new string[] {
                "For Odin!", "Stand your ground!", "To me! To me!", "Your skull is my cup!",
                "The Valkyries are watching!", "Feel the bite of iron!", "Back to Niflheim with you!",
                "Shields up!", "Another for the sagas!", "Not today, beast!",
                "I've got your flank!", "Strike true!", "Hold the line!", "Down you go!",
                "Is that all the Ashlands could send?", "By Thor's hammer!",
                "They break! Press them!", "Watch the big one!"
            };
            c.Follow = new string[] {
                "Lead on, I'm with you.", "Your shadow, ever loyal.", "The road is long; the company good.",
                "Wherever you walk, I walk.", "Eyes open, the wilds are hungry.", "I've got your back.",
                "A fine day for a long walk.", "Which saga are we writing today?",
                "Onward.", "Keep your pace, I'll keep mine.", "Stay close in the mist.",
                "I'll watch behind us.", "Where to next, friend?", "Every step a verse."
            };
            c.Hungry = new string[] {
                "My belly growls louder than a troll.", "Hunger dulls the blade.",
                "A bite to eat? Anything at all?", "Even a raw neck tail sounds good.",
                "I'm fighting on an empty stomach.", "Food would put fire back in my arms.",
                "Feed the skald, hear the song.", "My stomach is as empty as Ginnungagap.",
                "Some meat, some mead, and I'm whole again.", "I can't swing on hunger forever.",
                "Cooked boar would mend my spirit.", "Weak with hunger, friend."
            };
            c.Repair = new string[] {
                "My gear is falling apart.", "A workbench would save this blade.",
                "This edge has gone dull.", "My armour hangs by a thread.",
                "One more hit and this breaks.", "The smith in me weeps.",
                "Time for some mending.", "Cracks everywhere, friend.",
                "Even Mjolnir needed care.", "I'd fight better with whole gear."
            };
            c.Overweight = new string[] {
                "Too heavy! My knees are crying.", "I carry half of Midgard here.",
                "Lighten my load, please.", "Not even a lox could haul this.",
                "I'm slower than a troll in mud.", "Let's drop some at a chest.",
                "My pack is fit to burst.", "I can barely walk with this."
            };
            c.Smelt = new string[] {
                "The furnace roars.", "Coal in, metal out.", "Hot work, good work.",
                "Bellows singing their song.", "Ingots for the hoard.", "Dwarf-work, this.",
                "The fire hungers.", "Keeping the smelter fed.", "Bronze today, glory tomorrow.",
                "Molten and beautiful."
            };
            c.Idle = new string[] {
                "The wind carries old songs.", "A fine place to rest.", "Skål!", "Quiet... for now.",
                "I could use a horn of mead.", "The sagas don't write themselves.",
                "Somewhere, a troll is plotting.", "This hall feels like home.",
                "The fire crackles kindly.", "A moment of peace. Rare, these days.",
                "What's our next adventure?", "I'm here when you need me.",
                "Odin's ravens are watching.", "Not a bad spot at all.",
                "The mist is thick tonight.", "Rest now, fight later."
            };
            c.Hunt = new string[] {
                "Tracks. Fresh ones.", "Quiet now... stalking.", "Meat for the pot.", "Steady... steady...",
                "Deer ahead.", "Boar! Supper runs fast.", "One clean shot.", "Patience feeds the hunter.",
                "The wild provides.", "Got the scent.", "Eikthyr would approve.", "The hunt is on!"
            };
            c.Farm = new string[] {
                "Good soil here.", "Seeds in, hopes up.", "Tending the rows.", "Carrots coming along nicely.",
                "Turnips, the hero we deserve.", "Freya bless this field.", "Patience grows the best crops.",
                "Another row planted.", "The harvest will be fine.", "Farm work is honest work."
            };
            c.Fish = new string[] {
                "Line in the water.", "Patience, patience...", "Something's nibbling!", "The fish are biting.",
                "Come on, take it.", "A fine catch!", "The sea gives, the sea takes.", "Quiet water, full basket.",
                "Fresh fish for supper.", "Got one!"
            };
            c.Cook = new string[] {
                "Something smells wonderful.", "Watch the meat, don't burn it!", "The cauldron bubbles.",
                "A hot meal fixes most things.", "Stirring the pot.", "Food for weary heroes.",
                "Almost ready.", "This recipe never fails.", "A feast in the making.", "Turn it now, or it's charcoal."
            };
            c.Dungeon = new string[] {
                "Stay close, it's dark in here.", "Torches up.", "Smells like old bones.",
                "Something is breathing down here.", "Into the deep we go.", "Mind the traps.",
                "Draugr dust everywhere.", "Watch the corners.", "I'll guard the way out.",
                "Treasure, or doom. Maybe both."
            };
            c.Called = new string[] {
                "I heard you!", "Here I am!", "Coming, coming!", "You called?",
                "Back at your side.", "I came as fast as I could.", "Ready when you are.", "At your side again."
            };
            c.Recipe = new string[] {
                "I've learned something new!", "Now I know how to make that.", "Another craft for my hands.",
                "The runes make sense now.", "Show me again sometime, I'll remember.", "My knowledge grows.",
                "I could make that now.", "Good teaching, friend."
            };
            c.Revived = new string[] {
                "Back from the mists.", "Hel didn't want me.", "I live! Let's go.", "That hurt. I'm back.",
                "The Valkyries sent me back.", "Not dead yet.", "Where were we?", "Let's not do that again."
            };
            // The last situation pool. A new situation needs a new public field, a default array
            // here and a matching key in any existing JSON file.
            c.Winded = new string[] {
                "Need... a breath...", "Out of wind, give me a moment.", "My lungs are on fire.",
                "Stamina's gone, hold on.", "Catching my breath.", "Slow down, I'm spent."
            };
            // The returned object is fully filled: every field declared above gets a non-empty
            // array, plus Version.
            return c;
        }
    }
}
