/*
 * Checks the loader's start: the manager is on the loaded object, CritSound defaults to All, the
 * SFX folder that the static setup deleted exists again, and a hit on a log is logged as accepted.
 */
using System.IO;
using TreeWeakSpots;
using UnityEngine;
using Xunit;

public class StartTests : SceneTest
{
    [Fact]
    public void LoaderStartCreatesTheManagerAndPatchesTheLogsDamage()
    {
        Assert.NotNull(Loaded.GetComponent<WeakSpotManager>());
        Assert.Equal(CritSoundOption.All, Plugin.CritSound.Value);
        Assert.True(Directory.Exists(SfxDir));

        Set(Plugin.DebugLog, true);
        Player player = Host.MakePlayer(Host.Axe());
        TreeLog log = Host.MakeLog(new Vector3(0f, 1.6f, 2f));
        Assert.Equal(10f, Host.Swing(player, log, log.transform.position));
        Assert.Contains("Hit on log Log: accepted", Log.ToString());
    }
}
