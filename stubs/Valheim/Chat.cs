// Stand-in for Valheim's chat: Chat (a Terminal), Talker.Type, UserInfo and Splatform's user ids. A line a player sends
// goes to everybody as the routed RPC "ChatMessage"; each arrival runs OnNewChatMessage, which logs and shows it.
using System.Collections.Generic;
using UnityEngine;

public partial class Chat : Terminal
{
    public static Chat instance;
    internal bool m_focused;
    /// <summary>The lines shown above speakers' heads (and NPC texts), newest last.</summary>
    public readonly List<string> m_worldTexts = new List<string>();
    static readonly Dictionary<string, string> s_names = new Dictionary<string, string>();

    protected override void Awake()
    {
        base.Awake();
        instance = this;
        if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.Register<Vector3, int, UserInfo, string>("ChatMessage", RPC_ChatMessage);
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public bool HasFocus() { return m_focused; }

    /// <summary>What the local player types into the chat: sent to everybody from above their head.</summary>
    public void SendText(Talker.Type type, string text)
    {
        Player p = Player.m_localPlayer;
        if (p == null || ZRoutedRpc.instance == null || string.IsNullOrEmpty(text)) return;
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "ChatMessage", p.transform.position + Vector3.up * 1.8f, (int)type, UserInfo.GetLocalUser(), text);
    }

    private void RPC_ChatMessage(long sender, Vector3 position, int type, UserInfo userInfo, string text)
    {
        OnNewChatMessage(null, sender, position, (Talker.Type)type, userInfo, text);
    }

    public void OnNewChatMessage(GameObject go, long senderID, Vector3 pos, Talker.Type type, UserInfo sender, string text)
    {
        if (sender == null) return;
        s_names[sender.UserId.ToString()] = sender.Name;
        if (type != Talker.Type.Ping) AddString(sender.UserId, text, type, false);
        AddInworldText(go, senderID, pos, type, sender, text);
    }

    public void AddInworldText(GameObject go, long senderID, Vector3 position, Talker.Type type, UserInfo user, string text)
    {
        // In this stub the line is only appended to m_worldTexts, and the position, type and
        // GameObject are ignored, unlike Valheim, which draws the text floating in the world above
        // the speaker.
        m_worldTexts.Add(user.GetDisplayName() + ": " + text);
    }

    /// <summary>A line an NPC (or a companion) says over its head.</summary>
    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
    {
        // In this stub offset, cullDistance, ttl, topic and large are ignored and the line stays
        // in m_worldTexts, unlike Valheim, which shows a floating NPC text that disappears after
        // ttl seconds.
        string who = talker != null ? (talker.GetComponent<Character>() != null ? talker.GetComponent<Character>().GetHoverName() : talker.name) : "";
        m_worldTexts.Add(who + ": " + text);
        Stubs.Inputs.Print("[Say] " + who + ": " + text);
    }

    internal static string NameOf(Splatform.PlatformUserID user)
    {
        string name;
        return s_names.TryGetValue(user.ToString(), out name) ? name : user.ToString();
    }
}

public partial class Terminal
{
    public void AddString(Splatform.PlatformUserID user, string text, Talker.Type type, bool timestamp = false)
    {
        AddString(Chat.NameOf(user), text, type, timestamp);
    }

    public void AddString(string user, string text, Talker.Type type, bool timestamp = false)
    {
        AddString((type == Talker.Type.Shout ? user.ToUpperInvariant() : user) + ": " + text);
    }
}

public partial class Talker : MonoBehaviour
{
    public enum Type { Whisper, Normal, Shout, Ping }
}

/// <summary>Who said a chat line: a display name and a platform id.</summary>
public partial class UserInfo
{
    public string Name = "";
    public Splatform.PlatformUserID UserId;

    public static UserInfo GetLocalUser()
    {
        string name = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : Stubs.NetConfig.PlayerName;
        return new UserInfo { Name = name, UserId = Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID };
    }

    public string GetDisplayName() { return Name; }

    public void Serialize(ZPackage pkg) { pkg.Write(Name); pkg.Write(UserId.ToString()); }
    public static UserInfo Deserialize(ZPackage pkg) { return new UserInfo { Name = pkg.ReadString(), UserId = new Splatform.PlatformUserID(pkg.ReadString()) }; }
}

namespace Splatform
{
    public partial struct PlatformUserID
    {
        readonly string m_id;
        public PlatformUserID(string id) { m_id = id; }
        public override string ToString() { return m_id ?? ""; }
    }

    public partial class PlatformUser
    {
        public PlatformUserID PlatformUserID;
    }

    public partial class DistributionPlatform
    {
        public PlatformUser LocalUser = new PlatformUser();
    }

    /// <summary>The local user's platform id: one per session of this process.</summary>
    public static partial class PlatformManager
    {
        static DistributionPlatform s_platform;
        public static DistributionPlatform DistributionPlatform
        {
            get
            {
                if (s_platform == null)
                {
                    s_platform = new DistributionPlatform();
                    s_platform.LocalUser.PlatformUserID = new PlatformUserID("Steam_" + ZDOMan.GetSessionID());
                }
                return s_platform;
            }
        }
    }
}
