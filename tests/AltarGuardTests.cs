/*
 * Checks that a boss stone can be used inside a ward that covers it, and that a ward is refused
 * where it would cover a boss stone. The first test proves the ward really covers the stone before
 * the player uses it. The second tries the same placement twice, first too close and then from 40
 * m back, and checks that only the second attempt leaves a ward, owned by the player.
 */
using HarmonyLib;
using Stubs;
using UnityEngine;
using Xunit;

// 005 ZentaZa: boss stones ignore wards, and no ward may cover a boss stone.
public class AltarGuardTests
{
    static GameObject Spawn(string prefab, Vector3 at) { return Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity); }

    [Fact]
    public void ABossStoneWorksInsideSomeoneElsesWard()
    {
        var p = World.Start();
        Spawn("guard_stone", new Vector3(0f, 0f, 6f)).GetComponent<Piece>().SetCreator(4242L);
        var stone = Spawn("BossStone_Eikthyr", new Vector3(0f, 0f, 2f));
        // CheckAccess returning false shows that the ward owned by 4242 covers the stone, so the
        // later activation cannot be explained by the stone lying outside it.
        Assert.False(PrivateArea.CheckAccess(stone.transform.position, 0f, false));

        Engine.Frame();
        Inputs.Tap(KeyCode.E);
        Engine.Run(3f);
        Assert.Equal("GP_Eikthyr", AccessTools.Field(typeof(Player), "m_guardianPower").GetValue(p));
        Assert.Empty(World.Log("$piece_noaccess"));
    }

    [Fact]
    public void AWardCannotBePlacedOverABossStone()
    {
        var p = World.Start();
        Spawn("BossStone_Eikthyr", new Vector3(0f, 0f, 30f));
        p.SetBuildPiece(ZNetScene.instance.GetPrefab("guard_stone").GetComponent<Piece>());
        Engine.Frame();
        // The placement status is read from the private field by reflection and compared by its
        // name, before any click is made.
        Assert.Equal("Invalid", AccessTools.Field(typeof(Player), "m_placementStatus").GetValue(p).ToString());
        Inputs.Tap(KeyCode.Mouse0);
        Assert.Single(World.Log("Too close to the boss stones"));
        Assert.Empty(Object.FindObjectsOfType<PrivateArea>());

        // 40 m further back the ward leaves the stone uncovered (radius 32 + 2 m).
        p.transform.position = new Vector3(0f, 0f, -40f);
        Inputs.Tap(KeyCode.Mouse0);
        Assert.Single(Object.FindObjectsOfType<PrivateArea>());
        Assert.True(Object.FindObjectOfType<PrivateArea>().GetComponent<Piece>().IsCreator());
    }
}
