// Stand-in for Valheim's Player teleport and spawn: TeleportTo starts a 2 s teleport, then the player stands there.
using UnityEngine;

public partial class Player
{
    bool m_teleporting;
    float m_teleportTimer;
    Vector3 m_teleportTargetPos;
    Quaternion m_teleportTargetRot;

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting()) return false;
        m_teleporting = true;
        m_teleportTimer = 0f;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        return true;
    }

    public bool IsTeleporting() { return m_teleporting; }

    /// <summary>Called by the game once the player is in the world (log-in, respawn).</summary>
    public void OnSpawned(bool spawnValkyrie) { }

    // Called from Update.
    void UpdateTeleport(float dt)
    {
        if (!m_teleporting) return;
        m_teleportTimer += dt;
        if (m_teleportTimer < 2f) return;
        transform.position = m_teleportTargetPos;
        transform.rotation = m_teleportTargetRot;
        m_teleporting = false;
    }
}
