// Stand-in for Valheim's GameCamera: the view from the local player's eyes, looking where the player faces.
using UnityEngine;

public partial class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    void LateUpdate()
    {
        Player p = Player.m_localPlayer;
        if (p == null) return;
        transform.position = p.transform.position + Vector3.up * 1.6f;
        transform.rotation = p.transform.rotation;
    }
}
