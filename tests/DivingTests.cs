using System.Linq;
using Rensatec.PelroRen;
using Stubs;
using UnityEngine;
using Xunit;

// 004 SyneTra: diving, with breath from 003's swim bar.
public class DivingTests
{
    static string DepthLabel() { return Gui.Texts().FirstOrDefault(t => t.StartsWith("DEPTH") || t.StartsWith("OUT OF AIR")); }
    // How far below its native swim depth (1.4 m) the player floats.
    static void Dived(float metres, Player p) { Assert.InRange(10f - 1.4f - p.transform.position.y, metres - 0.1f, metres + 0.1f); }

    [Fact]
    public void CrouchDivesToTheSkillsDepthJumpRisesAndWeightOrAMenuForceTheAscent()
    {
        var p = SwimTests.Swimmer(50f);
        Assert.Null(DepthLabel());

        // Crouch: 1.5 m a second, down to 4 + 4 x 0.5 = 6 m.
        Inputs.Hold(KeyCode.LeftControl);
        Engine.Run(2f);
        Dived(3f, p);
        Engine.Run(4f);
        Dived(6f, p);
        Assert.Equal("DEPTH  5.7 m   (max 6 m)", DepthLabel());

        // Let go: it drifts up 0.6 m a second; jump rises 2.5 m a second.
        Inputs.Release(KeyCode.LeftControl);
        Engine.Run(1f);
        Dived(5.4f, p);
        Inputs.Hold(KeyCode.Space);
        Engine.Run(1f);
        Inputs.Release(KeyCode.Space);
        Dived(2.9f, p);

        // Over-encumbered, crouching still rises at 3 m a second.
        var stone = new ItemDrop.ItemData();
        stone.m_shared.m_weight = 50f;
        stone.m_stack = 8;
        p.GetInventory().AddItem(stone);
        Inputs.Hold(KeyCode.LeftControl);
        Engine.Run(0.5f);
        Dived(1.4f, p);
        p.GetInventory().RemoveItem(stone);
        Engine.Run(1f);
        Dived(2.9f, p);

        // So does it with the menu open.
        Inputs.Tap(KeyCode.Escape);
        Engine.Run(2f);
        Dived(0f, p);
        Assert.Null(DepthLabel());
    }

    [Fact]
    public void BreathComesFromTheSwimBarThenStaminaThenHealth()
    {
        var p = SwimTests.Swimmer(0f);
        Inputs.Hold(KeyCode.LeftControl);
        Engine.Run(10f);
        // Down 4 m for 10 s; breath, 5 a second once the head went under, came out of the swim bar alone.
        Assert.Equal("DEPTH  3.7 m   (max 4 m)", DepthLabel());
        Assert.InRange(SwimApi.GetBar(), 50f, 55f);
        Assert.Equal(p.GetMaxStamina(), p.GetStamina());
        Assert.NotNull(SwimTests.Hud());

        // Then from stamina; with both empty: OUT OF AIR, drowning damage (5% of health a second) and up it goes.
        Assert.True(Engine.RunUntil(() => p.GetStamina() < p.GetMaxStamina(), 20f));
        Assert.Equal(0f, SwimApi.GetBar());
        float health = p.GetHealth();
        Assert.True(Engine.RunUntil(() => DepthLabel() == "OUT OF AIR - SURFACE!", 20f));
        Inputs.Release(KeyCode.LeftControl);
        Engine.Run(2.5f);
        Assert.True(health - p.GetHealth() >= 5f);
        Dived(0f, p);
    }
}
