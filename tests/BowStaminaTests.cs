/*
 * Checks the bow draw stamina rules through the game loop: the drain by skill and at full draw,
 * the vanilla value with Enabled off, rules sent by a server replacing the client's own, and the
 * debug log with the stand-aside after an error. Each test equips a bow with a base drain of 20
 * and reads GetDrawStaminaDrain, so each expected value is 20 times the fraction left after the
 * cut.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Stubs;
using Xunit;

// 001 RendaTix: bow draw stamina.
public class BowStaminaTests
{
    const string Guid = "rensatec.obleno.bowstamina";

    static Player Archer(float bowsSkill, ItemDrop.ItemData bow)
    {
        var p = World.Start();
        p.GetSkills().GetSkill(Skills.SkillType.Bows).m_level = bowsSkill;
        p.EquipItem(bow);
        return p;
    }

    [Fact]
    public void DrainFallsWithSkillAndHalvesAgainAtFullDraw()
    {
        var bow = World.Bow("BowFineWood", 20f);
        var p = Archer(50f, bow);
        // skill 50: flat 0.15 + 0.65 x 0.5 = 0.475 off
        Assert.Equal(20f * 0.525f, bow.GetDrawStaminaDrain(), 3);
        p.GetSkills().GetSkill(Skills.SkillType.Bows).m_level = 100f;
        // At skill 100 the same sum gives 0.15 + 0.65 = 0.8 off, leaving 20 x 0.2 = 4.
        Assert.Equal(20f * 0.2f, bow.GetDrawStaminaDrain(), 3);

        // Holding the draw: 4/s while drawing, then 4 x 0.5 x 0.5 once fully drawn (the game halves it too).
        Inputs.Hold(KeyCode.Mouse0);
        float s0 = p.GetStamina();
        Engine.Run(0.5f);
        // Half a second at 4 per second is 2 stamina, compared to one decimal place.
        Assert.Equal(2f, s0 - p.GetStamina(), 1);
        Engine.Run(0.7f);
        Assert.True(p.GetAttackDrawPercentage() >= 1f);
        float s1 = p.GetStamina();
        Engine.Run(1f);
        Inputs.Release(KeyCode.Mouse0);
        Assert.Equal(1f, s1 - p.GetStamina(), 1);
    }

    [Fact]
    public void DisabledGivesVanilla()
    {
        var enabled = World.Config(Guid).Bind("Bow Stamina", "Enabled", true);
        var bow = World.Bow("BowFineWood", 20f);
        Archer(100f, bow);
        try
        {
            enabled.Value = false;
            // With the setting off at skill 100 the drain is 20 x 0.67 = 13.4; the finally turns
            // the setting back on so later tests run with the rules active.
            Assert.Equal(20f * (1f - 0.33f), bow.GetDrawStaminaDrain(), 3);
        }
        finally { enabled.Value = true; }
    }

    [Fact]
    public void ServerRulesReachAJoinedClientAndReplaceItsOwn()
    {
        int port = World.StartServer(new Dictionary<string, string>
        {
            { "BepInEx/config/" + Guid + ".cfg", "[Bow Stamina]\nBowMultipliers = BowHuntsman:0.8\nMaxTotalCut = 0.5\n" }
        });
        var p = World.Start("127.0.0.1:" + port);
        p.GetSkills().GetSkill(Skills.SkillType.Bows).m_level = 100f;
        var bow = World.Bow("BowHuntsman", 20f);
        p.EquipItem(bow);
        Assert.True(Engine.RunUntil(() => World.Log("Bow stamina rules from the server").Length > 0, 20f, true));
        // the cap 0.5 takes the cut below the local 0.8, the per-bow 0.8 applies: 20 x 0.8 x 0.5
        Assert.Equal(8f, bow.GetDrawStaminaDrain(), 3);
        // the server's cap replaces the client's own 0.9 for every bow: 20 x 0.5
        Assert.Equal(10f, World.Bow("BowFineWood", 20f).GetDrawStaminaDrain(), 3);
    }

    [Fact]
    public void DebugLogLinesAboutOnceASecondAndTheFirstErrorStandsItAside()
    {
        var debug = World.Config(Guid).Bind("Debug", "DebugLog", false);
        var bow = World.Bow("BowFineWood", 20f);
        var p = Archer(0f, bow);
        debug.Value = true;
        try
        {
            Inputs.Hold(KeyCode.Mouse0);
            Engine.Run(3f);
            // Three seconds of drawing with about one line a second gives three or four lines,
            // depending on where the first line falls.
            Assert.InRange(World.Log("Bow BowFineWood skill 0 | vanilla drain").Length, 3, 4);

            Inputs.Release(KeyCode.Mouse0);
            // the first error inside the rules makes the plugin stand aside: one error line, vanilla from then on
            var h = new HarmonyLib.Harmony("test.fault");
            h.Patch(typeof(Player).GetMethod("GetAttackDrawPercentage"), prefix: new HarmonyLib.HarmonyMethod(typeof(BowStaminaTests).GetMethod(nameof(Fault), BindingFlags.Static | BindingFlags.NonPublic)));
            try
            {
                // The prefix throws inside GetAttackDrawPercentage, so the rules fail and the full
                // base drain of 20 comes back, which at skill 0 is also the vanilla value.
                Assert.Equal(20f, bow.GetDrawStaminaDrain(), 3);
                h.UnpatchAll("test.fault");
                // It is still 20 after the patch is gone: once stood aside the plugin stays out,
                // and the single log line shows the error was reported only once.
                Assert.Equal(20f, bow.GetDrawStaminaDrain(), 3);
                Assert.Single(World.Log("RendaTix stood aside after an error"));
            }
            finally { h.UnpatchAll("test.fault"); typeof(Rensatec.Obleno.BowStamina.BowStaminaPlugin).GetField("Broken", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, false); }
        }
        finally { Inputs.Release(KeyCode.Mouse0); debug.Value = false; }
    }

    static bool Fault() { throw new System.InvalidOperationException("fault"); }
}
