/*
 * Checks the controller chord plugin against a stub game pad. Holding the left trigger and
 * pressing the west face button should fire a bound action and stop that button's own action, here
 * sitting down. WithWristCrossbow sets up a player with an offhand item that has a secondary
 * attack. The tests then read the log and the player's stamina, blocking and sitting state. The
 * first test rebinds the chord's config to "Button" mode and restores the defaults in a finally
 * block, so tests that run later still see the default "HunterOffhand" mode with ReleaseBlock on.
 */
using Stubs;
using Xunit;

// 008 RenviLix: controller chords.
public class ControllerBridgeTests
{
    const string Guid = "rensatec.obleno.controllerbridge";

    /// <summary>
    /// The item is a shield type whose drop prefab is the crossbow, so it fills the offhand slot
    /// and carries a 10-stamina secondary attack that the chord can trigger.
    /// </summary>
    static Player WithWristCrossbow()
    {
        var p = World.Start();
        var item = new ItemDrop.ItemData();
        item.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Shield;
        item.m_shared.m_secondaryAttack.m_attackStamina = 10f;
        item.m_dropPrefab = Engine.Prefab("WristCrossbow");
        p.EquipItem(item);
        return p;
    }

    [Fact]
    public void HoldAndPressFiresTheActionAndHoldsBackThePressButtonsOwnAction()
    {
        // Bind returns the shared entry for this section and key, so the changes below stay in
        // effect for other tests unless the finally block restores them.
        var mode = World.Config(Guid).Bind("Chord 1", "Mode", "HunterOffhand");
        var releaseBlock = World.Config(Guid).Bind("Chord 1", "ReleaseBlock", true);
        var p = WithWristCrossbow();
        mode.Value = "Button";
        releaseBlock.Value = false;
        try
        {
            // X alone sits down
            Pad.Hold("buttonWest"); Engine.Frame(); Pad.Release("buttonWest"); Engine.Frame();
            Assert.True(p.IsSitting());

            // LT + X: Hunter Legacy sees its action pressed; X does not stand the player up
            Pad.Hold("leftTrigger"); Engine.Frame();
            Pad.Hold("buttonWest"); Engine.Frame();
            Assert.Single(World.Log("Hunter Legacy: offhand attack with WristCrossbow"));
            // 40 is compared to one decimal place, and the item's secondary attack was given a
            // cost of 10 stamina.
            Assert.Equal(40f, p.GetStamina(), 1);
            // The player is still sitting, which shows the chord held back X's own action of
            // standing up.
            Assert.True(p.IsSitting());
        }
        finally { mode.Value = "HunterOffhand"; releaseBlock.Value = true; }
    }

    [Fact]
    public void ReleaseBlockDropsBlockThenStartsHunterLegacysOffhandAttack()
    {
        var p = WithWristCrossbow();
        // With the default ReleaseBlock mode, holding the trigger alone raises the block.
        Pad.Hold("leftTrigger"); Engine.Frame();
        Assert.True(p.IsBlocking());

        Pad.Hold("buttonWest"); Engine.Frame();
        Assert.False(p.IsBlocking());
        // At 0.06 s after the press the block has dropped but no attack has started yet, and by
        // about 0.16 s exactly one has.
        Engine.Run(0.06f);
        Assert.Empty(World.Log("Hunter Legacy: offhand attack"));
        Engine.Run(0.1f);
        Assert.Single(World.Log("Hunter Legacy: offhand attack with WristCrossbow"));
        Assert.False(p.IsBlocking());

        // With the trigger still held, the block comes back about 0.7 s later, and the attack
        // count stays at one, so the chord fired only once.
        Engine.Run(0.7f);
        Assert.True(p.IsBlocking());
        Assert.Single(World.Log("Hunter Legacy: offhand attack"));
    }

    [Fact]
    public void NoChordWhileAWindowIsOpen()
    {
        var p = WithWristCrossbow();
        // Tab opens the inventory window, and the check below shows the trigger still blocks as
        // usual while the chord stays silent.
        Inputs.Tap(UnityEngine.KeyCode.Tab);
        Pad.Hold("leftTrigger"); Engine.Frame();
        Pad.Hold("buttonWest"); Engine.Run(0.3f);
        Assert.True(InventoryGui.IsVisible());
        Assert.True(p.IsBlocking());
        Assert.Empty(World.Log("Hunter Legacy: offhand attack"));
    }
}
