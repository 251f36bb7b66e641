// Stand-in for Valheim's MessageHud: the messages shown to the player (also by the routed "ShowMessage"), printed where
// the host shows them.
using Stubs;
using UnityEngine;

public partial class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;

    private void Awake()
    {
        instance = this;
        if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.Register<int, string>("ShowMessage", RPC_ShowMessage);
    }

    private void RPC_ShowMessage(long sender, int type, string text) { ShowMessage((MessageType)type, text); }

    private void OnDestroy() { if (instance == this) instance = null; }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        // Amount and icon are ignored here, though the game shows them beside top-left messages.
        Inputs.Print("[" + type + "] " + text.Replace("\n", " "));
    }
}

public partial class Character
{
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }
}

public partial class Player
{
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (m_localPlayer == this && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }
}
