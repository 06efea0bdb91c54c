/*
 * Checks what a hit on a log does. A hit on a band crits, flashes a burst light, moves the band,
 * is remembered for a time and is logged. A first hit on a log that is not aimed at only picks it,
 * and hits in the crit's frame are multiplied. Hits that are not from the local player's axe alone
 * stay plain, with a logged reason. Flashes finds the burst lights by their name.
 */
using System.Linq;
using TreeWeakSpots;
using UnityEngine;
using Xunit;

public class CritTests : SceneTest
{
    private static GameObject[] Flashes()
    {
        return Object.FindObjectsOfType<Light>().Where(l => l.name == "TreeWeakSpots_Burst").Select(l => l.gameObject).ToArray();
    }

    [Fact]
    public void HitOnABandCritsFlashesAndMovesTheBand()
    {
        Set(Plugin.DebugLog, true);
        Player player = Host.MakePlayer(Host.Axe());
        TreeLog log = AimAtLog(player);
        Vector3 band = Host.Bands()[0];
        Assert.False(WeakSpotManager.IsRecentHit(band));

        Assert.Equal(10f * Plugin.CritMultiplier.Value, Host.Swing(player, log, band));
        Assert.Single(Flashes());
        Assert.Equal(new Color(1f, 0.78f, 0.25f), Flashes()[0].GetComponent<Light>().color);
        Assert.DoesNotContain(band, Host.Bands());
        Assert.True(WeakSpotManager.IsRecentHit(band) && WeakSpotManager.IsRecentCrit(band));
        // With DebugLog on, the hit is logged; the distance is 0.00 m because the swing lands
        // exactly on the band.
        Assert.Contains("Log Log: length 4.0 m, radius 0.30 m", Log.ToString());
        Assert.Contains("Distance from hit to nearest band = 0.00 m", Log.ToString());
        Assert.Contains("Crit: chop damage 10.0 → 20.0", Log.ToString());

        // The flash is gone within 0.45 s; after 1.1 s more, 1.55 s in all, the band is no longer
        // a recent hit or crit.
        Host.Frames(0.45f);
        Assert.Empty(Flashes());
        Host.Frames(1.1f);
        Assert.False(WeakSpotManager.IsRecentHit(band) || WeakSpotManager.IsRecentCrit(band));
    }

    [Fact]
    public void FirstHitOnANewLogOnlyPicksIt()
    {
        // Not aimed at: the hit is what picks the log.
        Player player = Host.MakePlayer(Host.Axe());
        // The log is at z = -2, on the opposite side from the z = 2 that AimAtLog uses.
        TreeLog log = Host.MakeLog(new Vector3(0f, 1.6f, -2f));
        Assert.Equal(10f, Host.Swing(player, log, log.transform.position));
        Host.Frames(1f);
        Assert.Equal(Plugin.SpotCount.Value, Host.Bands().Length);
        Assert.Equal(20f, Host.Swing(player, log, Host.Bands()[0]));
    }

    [Fact]
    public void FurtherHitsInTheCritFrameAreMultipliedAndLaterOnesAwayAreNot()
    {
        Player player = Host.MakePlayer(Host.Axe());
        TreeLog log = AimAtLog(player);
        Assert.Equal(20f, Host.Swing(player, log, Host.Bands()[0]));
        // A second swing away from the bands in the same frame still gets the crit's 20; 0.1 s
        // later it is back to 10.
        Assert.Equal(20f, Host.Swing(player, log, Host.Away(log)));
        Host.Frames(0.1f);
        Assert.Equal(10f, Host.Swing(player, log, Host.Away(log)));
    }

    [Theory]
    [InlineData("another character", "hit is not from the local player")]
    [InlineData("pickaxe skill", "tool is not an axe (Pickaxes)")]
    [InlineData("no axe", "not holding an axe")]
    [InlineData("shield", "off hand is busy (Shield)")]
    public void HitsThatAreNotTheLocalPlayersAxeAloneAreIgnored(string who, string reason)
    {
        Set(Plugin.DebugLog, true);
        Player player = Host.MakePlayer(Host.Axe());
        TreeLog log = AimAtLog(player);
        Vector3 band = Host.Bands()[0];
        Character attacker = player;
        Skills.SkillType skill = Skills.SkillType.WoodCutting;

        if (who == "another character") attacker = new GameObject("Greydwarf").AddComponent<Character>();
        else if (who == "pickaxe skill") skill = Skills.SkillType.Pickaxes;
        else if (who == "no axe") player.EquipItem(Host.Item("Pickaxe", Skills.SkillType.Pickaxes, ItemDrop.ItemData.ItemType.TwoHandedWeapon), false);
        else player.EquipItem(Host.Item("Shield", Skills.SkillType.Axes, ItemDrop.ItemData.ItemType.Shield), true);

        // Each case still deals the plain 10, with no flash and no recent hit.
        Assert.Equal(10f, Host.Swing(attacker, log, band, skill));
        Assert.Empty(Flashes());
        Assert.False(WeakSpotManager.IsRecentHit(band));
        Assert.Contains("Hit on log Log: ignored, " + reason, Log.ToString());
    }
}
