// Stand-in for Valheim's player controller: each frame the local player's pad buttons, read through ZInput, become
// its controls (block, sit); mods that read their own keys poll them too.
using UnityEngine;

public partial class Player
{
    bool m_sitting;

    public bool IsSitting() { return m_sitting; }

    void UpdateControls()
    {
        Hunter_Legacy.OffhandAttack.Update(this);
        if (ZInput.GetButtonDown("JoySit")) m_sitting = !m_sitting;
        bool block = ZInput.GetButton("Block") || ZInput.GetButton("JoyBlock");
        bool blockDown = ZInput.GetButtonDown("Block") || ZInput.GetButtonDown("JoyBlock");
        SetControls(Vector3.zero, false, false, false, false, blockDown, block, false, false, false, false);
    }

    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false)
    {
        m_blocking = block || blockHold;
    }
}
