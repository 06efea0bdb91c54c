/*
 * Checks the damage-number type a crit shows for each CritNumberColor option, and that a later
 * plain hit shows Normal in every case.
 */
using System.Linq;
using TreeWeakSpots;
using UnityEngine;
using Xunit;

public class CritNumberTests : SceneTest
{
    [Theory]
    [InlineData(CritNumberColorOption.Yellow, DamageText.TextType.Weak)]
    [InlineData(CritNumberColorOption.Red, DamageText.TextType.Resistant)]
    [InlineData(CritNumberColorOption.Normal, DamageText.TextType.Normal)]
    public void CritNumberTakesTheSetColourAndAPlainHitDoesNot(CritNumberColorOption option, DamageText.TextType shown)
    {
        Set(Plugin.CritNumberColor, option);
        DamageText numbers = new GameObject("DamageText").AddComponent<DamageText>();
        Player player = Host.MakePlayer(Host.Axe());
        TreeLog log = AimAtLog(player);

        Host.Swing(player, log, Host.Bands()[0]);
        Assert.Equal((shown, 20f), (numbers.m_shown.Last().type, numbers.m_shown.Last().dmg));

        // 1.6 s is past the 1.55 s after which CritTests finds no recent hit or crit, so the next
        // swing is plain.
        Host.Frames(1.6f);
        Host.Swing(player, log, Host.Away(log));
        Assert.Equal((DamageText.TextType.Normal, 10f), (numbers.m_shown.Last().type, numbers.m_shown.Last().dmg));
    }
}
