/*
 * Checks the bands shown on an aimed log: how many there are, where they sit and what light colour
 * they use. It also checks that a blocking collider hides them, that they move after their
 * lifetime, and which changes to the player clear them. Each test builds its scene through the
 * SceneTest helpers, steps time with Host.Frames and reads band positions from Host.Bands; a
 * setting changed through Set goes back after the test.
 */
using System.Linq;
using TreeWeakSpots;
using UnityEngine;
using Xunit;

public class BandTests : SceneTest
{
    [Fact]
    public void AimedLogShowsSpacedBandsInReachAndInTheSetColour()
    {
        Set(Plugin.SpotColor, SpotColorOption.Blue);
        Player player = Host.MakePlayer(Host.Axe());
        AimAtLog(player);

        Vector3[] bands = Host.Bands();
        Assert.Equal(Plugin.SpotCount.Value, bands.Length);
        // Every band lies within MaxDistance of the player's eye point.
        Assert.All(bands, b => Assert.True(Vector3.Distance(b, player.GetEyePoint()) <= Plugin.MaxDistance.Value));
        // Spacing is measured on x only, between each band and every other band at a different
        // position.
        Assert.All(bands, b => Assert.All(bands.Where(o => !o.Equals(b)), o => Assert.True(Mathf.Abs(o.x - b.x) >= Plugin.MinSpacing.Value)));
        // Every Light in the scene must carry the colour the test pairs with the Blue option.
        Assert.All(Object.FindObjectsOfType<Light>(), l => Assert.Equal(new Color(0.35f, 0.75f, 1f), l.color));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("Heightmap")]
    [InlineData("WearNTear")]
    [InlineData("MineRock5")]
    public void CameraRayAimsAtTheLogUnlessSomethingIsInTheWay(string blocker)
    {
        // The ray starts inside the player's own body collider, which must not block.
        Player player = Host.MakePlayer(Host.Axe());
        Host.MakeLog(new Vector3(0f, 1.6f, 2f));
        if (blocker != null)
        {
            var wall = new GameObject(blocker);
            // The wall stands at z = 1, at the same height and between the origin and the log at z
            // = 2.
            wall.transform.position = new Vector3(0f, 1.6f, 1f);
            wall.AddComponent<BoxCollider>();
            if (blocker == "Heightmap") wall.AddComponent<Heightmap>();
            else if (blocker == "WearNTear") wall.AddComponent<WearNTear>();
            else wall.AddComponent<MineRock5>();
        }

        // No hover object is set here, so both checks depend on the ray alone; any of the three
        // wall types turns both false.
        Assert.Equal(blocker == null, WeakSpotManager.AimingAtLog(player));
        Assert.Equal(blocker == null, WeakSpotManager.CanUseSledgeSwing(player));
        Host.Frames(1f);
        Assert.Equal(blocker == null ? Plugin.SpotCount.Value : 0, Host.Bands().Length);
    }

    [Fact]
    public void BandsMoveAfterTheirLifetime()
    {
        Set(Plugin.SpotLifetime, 2f);
        AimAtLog(Host.MakePlayer(Host.Axe()));
        Vector3[] first = Host.Bands();

        // Placed 0.3 s apart, each band lives 1.7 to 2.3 s and comes back 0.4 s after it fades:
        // by 3.6 s from the first placement each has moved once, and none has faded again.
        Host.Frames(2.6f);
        Vector3[] now = Host.Bands();
        Assert.Equal(first.Length, now.Length);
        Assert.Empty(now.Intersect(first));
    }

    [Theory]
    [InlineData("walk away", true)]
    [InlineData("look away", true)]
    [InlineData("shield", true)]
    [InlineData("two-handed with shield", false)]
    [InlineData("put away", true)]
    [InlineData("disabled", true)]
    [InlineData("chopped", true)]
    public void BandsClear(string change, bool cleared)
    {
        Player player = Host.MakePlayer(Host.Axe());
        TreeLog log = AimAtLog(player);
        ItemDrop.ItemData shield = Host.Item("Shield", Skills.SkillType.Axes, ItemDrop.ItemData.ItemType.Shield);
        // Every case but chopped drops the hover object that AimAtLog set; the chopped case keeps
        // the log hovered while it is felled.
        if (change != "chopped") player.m_hovering = null;

        // The log is at z = 2, so z = -12.4 leaves it 14.4 m away; the later move to z = -14 makes
        // it 16 m, past 15 m.
        if (change == "walk away") player.transform.position = new Vector3(0f, 0f, -12.4f);
        else if (change == "look away") player.transform.rotation = Quaternion.FromToRotation(Vector3.forward, Vector3.right);
        else if (change == "shield") player.EquipItem(shield, true);
        else if (change == "two-handed with shield")
        {
            player.EquipItem(Host.Item("Battleaxe", Skills.SkillType.Axes, ItemDrop.ItemData.ItemType.TwoHandedWeapon), false);
            player.EquipItem(shield, true);
        }
        else if (change == "put away") player.EquipItem(null, false);
        else if (change == "disabled") Set(Plugin.Enabled, false);
        else
        {
            // With 10 health, one plain swing of 10 damage away from the bands fells the log.
            log.m_health = 10f;
            Host.Swing(player, log, Host.Away(log));
        }

        // Within 15 m, and before ActiveDuration, the bands stay.
        Host.Frames(1f);
        if (change == "walk away")
        {
            Assert.NotEmpty(Host.Bands());
            player.transform.position = new Vector3(0f, 0f, -14f);
        }
        if (change == "look away")
        {
            Assert.NotEmpty(Host.Bands());
            // Turning away clears the bands only once ActiveDuration has passed.
            Host.Frames(Plugin.ActiveDuration.Value);
        }
        Host.Frames(0.2f);
        Assert.Equal(cleared, Host.Bands().Length == 0);
    }
}
