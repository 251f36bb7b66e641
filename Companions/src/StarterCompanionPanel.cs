/*
 * Draws an IMGUI window that names and spawns the local player's companion. ShowPanel creates at
 * most one, tracked by the static Instance. The Create button checks the name and any existing
 * companion, spawns the body beside the player, and writes her name, owner and follow mode into
 * its ZDO. It then marks and saves the profile and closes the window.
 */
using UnityEngine;

namespace Companions
{
    /// <summary>
    /// The companion window: with no companion in this world, J opens it; you name her and she stands
    /// beside you, yours, following. The world then remembers her in your save.
    /// </summary>
    internal sealed class StarterCompanionPanel : MonoBehaviour
    {
        internal static StarterCompanionPanel Instance;
        /// <summary>Set when J opened it (not the server's late answer).</summary>
        internal static bool OpenedByHotkey;

        private string _name = "";
        private string _msg = "";
        private GUIStyle _h, _t;

        internal static void ShowPanel()
        {
            // Instance being non-null means a window is already open, so a second call does
            // nothing.
            if (Instance != null || Player.m_localPlayer == null) return;
            // Nothing opens while this server has not allowed companions; an unknown answer opens it later.
            if (!SkaldGate.Check("starter")) return;
            Instance = new GameObject("Skald_StarterPanel").AddComponent<StarterCompanionPanel>();
            CompanionsPlugin.Log.LogInfo("[NewCompanion] companion window opened" + (OpenedByHotkey ? " (J)" : ""));
        }

        private void Close()
        {
            // Instance is cleared before the object goes, so ShowPanel can open a new window
            // later; the hotkey flag resets for the next opening.
            Instance = null;
            OpenedByHotkey = false;
            Destroy(gameObject);
        }

        private void Update()
        {
            if (Player.m_localPlayer == null || SkaldUi.EscapePressed()) Close();
        }

        private void Create(Player p)
        {
            string name = (_name ?? "").Trim();
            // Trimmed, so a name of only spaces counts as empty; the window stays open and shows
            // the message.
            if (name.Length == 0) { _msg = "Give your companion a name first."; return; }
            if (SkaldCall.LoadedOwn(p) != null) { _msg = "You already have a companion here."; return; }
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(SkaldRecall.Prefabs[0]) : null;
            if (prefab == null) { _msg = "The companion body is missing (see the log)."; CompanionsPlugin.Log.LogError("[NewCompanion] prefab " + SkaldRecall.Prefabs[0] + " not registered"); return; }
            // Two meters in front of the player and half a meter up, turned to face the player.
            Vector3 at = p.transform.position + p.transform.forward * 2f + Vector3.up * 0.5f;
            GameObject go = Instantiate(prefab, at, Quaternion.LookRotation(-p.transform.forward));
            // Values set on this ZDO are kept with the object in the world save, so they outlive
            // the session.
            ZDO z = go.GetComponent<ZNetView>().GetZDO();
            z.Set(CompanionSetup.NameHash, name);
            z.Set(CompanionSetup.OwnerHash, p.GetPlayerID().ToString());
            z.Set(CompanionSetup.GraveOwnerNameHash, p.GetPlayerName());   // her owner's name, for whoever she turns away
            z.Set(CompanionSetup.FollowHash, true);
            z.Set(CompanionSetup.ActionModeHash, CompanionActionMode.Follow);
            z.Set("Skald_DataVersion", SkaldTrace.DataVersion);   // new data: nothing for SkaldTrace.Migrate to reset
            go.GetComponent<Character>().m_name = name;
            go.GetComponent<CompanionSetup>().ApplyFollowMode(CompanionActionMode.Follow, true);
            SkaldNewCompanion.MarkHasCompanion(name);
            // Saves the profile right away so the mark set just above is kept even if the game
            // ends before its next save.
            Game.instance?.SavePlayerProfile(false, false);
            CompanionsPlugin.Log.LogInfo("[NewCompanion] \"" + name + "\" created for " + p.GetPlayerName() + " at " + at.ToString("F0"));
            p.Message(MessageHud.MessageType.Center, SkaldWrap.Wrap(name + " joins you.\nTap J = HELP, hold J = Ops panel, hold E looking at " + name + " = the companion wheel."));
            CompanionTalk.Bark(go, "follow");
            Close();
        }

        private void OnGUI()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            // Styles are built once, on the first OnGUI, because GUI.skin can only be read inside
            // OnGUI.
            if (_h == null)
            {
                _h = new GUIStyle(GUI.skin.label) { fontSize = 20, fontStyle = FontStyle.Bold };
                _h.normal.textColor = new Color(1f, 0.85f, 0.40f);
                _t = new GUIStyle(GUI.skin.label) { fontSize = 16, wordWrap = true };
            }
            GUI.depth = -900;
            // A 520 by 300 box centered on screen: on 1920 by 1080, its corner is at 700, 390.
            Rect r = new Rect((Screen.width - 520f) / 2f, (Screen.height - 300f) / 2f, 520f, 300f);
            GUI.Box(r, "");
            GUI.Label(new Rect(r.x + 16f, r.y + 10f, r.width - 32f, 28f), "A new companion", _h);
            GUI.Label(new Rect(r.x + 16f, r.y + 44f, r.width - 32f, 50f), "A companion follows you, fights beside you and learns from you. Name your companion:", _t);
            _name = GUI.TextField(new Rect(r.x + 16f, r.y + 100f, r.width - 32f, 30f), _name, 24);
            // Create runs inside OnGUI during the click; on success it closes and destroys this
            // window.
            if (GUI.Button(new Rect(r.x + 16f, r.y + 150f, r.width - 32f, 36f), "Create companion")) Create(p);
            if (GUI.Button(new Rect(r.x + 16f, r.y + 194f, r.width - 32f, 36f), "Cancel")) Close();
            if (_msg.Length > 0) GUI.Label(new Rect(r.x + 16f, r.y + 240f, r.width - 32f, 40f), _msg, _t);
        }
    }
}
