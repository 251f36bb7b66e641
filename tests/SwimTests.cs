using System.Linq;
using Rensatec.PelroRen;
using Stubs;
using UnityEngine;
using Xunit;

// 003 PelroRen: the swim stamina bar.
public class SwimTests
{
    /// <summary>A player with this Swim skill, rested on the shore until the swim bar is full, then in open water
    /// (surface at 10 m, bed at -20 m).</summary>
    internal static Player Swimmer(float swimSkill, System.Action<Player> ashore = null)
    {
        var p = World.Start();
        p.GetSkills().GetSkill(Skills.SkillType.Swim).m_level = swimSkill;
        Assert.True(Engine.RunUntil(() => SwimApi.GetBar() >= SwimApi.GetMax(), 120f));
        Engine.Frame();
        ashore?.Invoke(p);
        Sea.Flood(10f, -20f);
        Engine.Frame();
        Assert.True(p.IsSwimming());
        return p;
    }

    /// <summary>The swim bar as the player reads it on the HUD: "SWIMMING STAMINA  bar / max  TIER", or null.</summary>
    internal static string Hud() { return Gui.Texts().FirstOrDefault(t => t.StartsWith("SWIMMING STAMINA")); }
    static int HudBar() { return int.Parse(Hud().Split(' ').Where(w => w != "").ElementAt(2)); }

    [Fact]
    public void StrokesDrawTheBarThenStaminaAndAnEmptyBarRestsBeforeItRefills()
    {
        var p = Swimmer(40f);
        Assert.Equal("SWIMMING STAMINA  160 / 160  FRESH", Hud());

        // Swim 0.4: 3.8 a second, from the bar alone.
        Inputs.Hold(KeyCode.W);
        Engine.Run(10f);
        Assert.InRange(HudBar(), 121, 123);
        Assert.Equal(p.GetMaxStamina(), p.GetStamina());
        Assert.True(p.transform.position.z > 19f);

        // Swimming on empties it: EXHAUSTED, and the strokes now come out of the player's stamina.
        Assert.True(Engine.RunUntil(() => HudBar() == 0, 60f));
        Assert.Single(World.Log("You are EXHAUSTED from swimming!"));
        Engine.Run(1f);
        Assert.EndsWith("0 / 160  EXHAUSTED", Hud());
        Assert.True(p.GetStamina() < p.GetMaxStamina());

        // Floating still: no refill during the 5 s rest, then a quarter of the lowest tier (6 x 0.3 x 0.25 a second).
        Inputs.Release(KeyCode.W);
        Engine.Run(4.5f);
        Assert.Equal(0, HudBar());
        Engine.Run(10f);
        Assert.InRange(HudBar(), 3, 5);

        // Out on a pier the bar refills at the full tier rate (6 x 0.3 a second) and hides 2 s later.
        p.transform.position = new Vector3(0f, 12f, 20f);
        Engine.Run(1f);
        Assert.False(p.IsSwimming());
        Engine.Run(5f);
        Assert.Null(Hud());
        Assert.InRange(SwimApi.GetBar(), 14f, 16f);
    }

    [Fact]
    public void WhileTheBarHoldsAnOutOfStaminaSwimmerDoesNotDrown()
    {
        var p = Swimmer(0f, tired => { tired.m_staminaRegen = 0f; tired.UseStamina(tired.GetMaxStamina()); });
        float health = p.GetHealth();
        Inputs.Hold(KeyCode.W);
        Engine.Run(5f);
        Assert.Equal(health, p.GetHealth());
        Assert.False(p.HaveStamina());

        SwimApi.Drain(SwimApi.GetBar());
        Engine.Run(3f);
        Assert.True(p.GetHealth() < health);
    }

    [Fact]
    public void OtherModsDrainShowAndSubmergeTheBar()
    {
        World.Start();
        Assert.True(Engine.RunUntil(() => SwimApi.GetBar() >= 100f, 120f));
        Engine.Frame();
        Assert.Equal(100f, SwimApi.GetMax());
        Assert.Null(Hud());

        // Drain takes what the bar has and returns the rest; Show puts the bar on screen for 2 s (refilling at
        // the WARM tier, 9 a second).
        Assert.Equal(0f, SwimApi.Drain(30f));
        Assert.Equal(70f, SwimApi.GetBar(), 3);
        SwimApi.Show();
        Engine.Frame();
        Assert.Equal("SWIMMING STAMINA  71 / 100  WARM", Hud());
        Engine.Run(2.5f);
        Assert.Null(Hud());

        // Floating with the head under the surface refills nothing.
        Sea.Flood(10f, -20f);
        SwimApi.SetSubmerged(true);
        float bar = SwimApi.GetBar();
        Engine.Run(2f);
        Assert.Equal(bar, SwimApi.GetBar());
        SwimApi.SetSubmerged(false);
        Engine.Run(2f);
        Assert.True(SwimApi.GetBar() > bar);
        Assert.Equal(25f, SwimApi.Drain(SwimApi.GetBar() + 25f), 3);
    }
}
