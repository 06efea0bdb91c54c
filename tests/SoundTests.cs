using System.IO;
using System.Linq;
using TreeWeakSpots;
using UnityEngine;
using UnityEngine.Audio;
using Xunit;

public class SoundTests : SceneTest
{
    private const string Tone = "TreeWeakSpots_Crit";

    private Player _player;
    private TreeLog _log;

    // A manager started now, as at the plug-in's start, with the SFX folder as it is, and a
    // fresh scene aimed at a log.
    private void Restart()
    {
        ClearScene();
        Object.Destroy(Loaded.GetComponent<WeakSpotManager>());
        Loaded.gameObject.AddComponent<WeakSpotManager>();
        _player = Host.MakePlayer(Host.Axe());
        _log = AimAtLog(_player);
    }

    // The clip a crit plays on the player, or null when it plays nothing.
    private AudioClip Crit(CritSoundOption option)
    {
        Set(Plugin.CritSound, option);
        // Lets the struck band come back, and keeps the log from being chopped through.
        Host.Frames(0.6f);
        _log.m_health = 100f;
        int before = _player.GetComponentsInChildren<AudioSource>().Sum(s => s.played.Count);
        Assert.Equal(20f, Host.Swing(_player, _log, Host.Bands()[0]));
        AudioSource source = _player.GetComponentsInChildren<AudioSource>().SingleOrDefault();
        return source == null || source.played.Count == before ? null : source.played.Last().clip;
    }

    [Fact]
    public void CritPlaysASoundFileOnThePlayerAtTheSetVolume()
    {
        Directory.CreateDirectory(SfxDir);
        File.WriteAllBytes(Path.Combine(SfxDir, "crack.wav"), new byte[44]);
        Set(Plugin.SoundVolume, 0.5f);
        Restart();

        Assert.Equal("crack", Crit(CritSoundOption.All).name);
        AudioSource source = _player.GetComponentsInChildren<AudioSource>().Single();
        Assert.Equal(0.5f, source.played.Last().volume);
        Assert.Equal(0f, source.spatialBlend);
        Assert.Equal("crack", Crit(CritSoundOption.File).name);
        Assert.Equal(Tone, Crit(CritSoundOption.Mod).name);
    }

    [Fact]
    public void EachSourceFallsBackInOrderAndNoneOrVolumeZeroIsSilent()
    {
        // A missing folder is created, and a file put there after the start is not read.
        if (Directory.Exists(SfxDir)) Directory.Delete(SfxDir, true);
        Restart();
        Assert.True(Directory.Exists(SfxDir));
        File.WriteAllBytes(Path.Combine(SfxDir, "crack.wav"), new byte[44]);
        Assert.Equal(Tone, Crit(CritSoundOption.All).name);

        // A file of another type is passed over; with no game clips each source gives the tone.
        File.Delete(Path.Combine(SfxDir, "crack.wav"));
        File.WriteAllText(Path.Combine(SfxDir, "notes.txt"), "not a sound");
        Restart();
        Assert.Equal(Tone, Crit(CritSoundOption.All).name);
        Assert.Equal(Tone, Crit(CritSoundOption.File).name);
        Assert.Equal(Tone, Crit(CritSoundOption.Game).name);

        // A creature's crit effect gives the game's clip, through its mixer group.
        ClearScene();
        var mixer = new AudioMixerGroup();
        var effect = new GameObject("sfx_greydwarf_crit");
        effect.AddComponent<ZSFX>().m_audioClips = new[] { AudioClip.Create("greydwarf_crit", 10, 1, 44100, false) };
        effect.AddComponent<AudioSource>().outputAudioMixerGroup = mixer;
        var creature = new GameObject("Greydwarf");
        creature.AddComponent<Character>().m_critHitEffects = new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = effect } } };
        new GameObject("_NetScene").AddComponent<ZNetScene>().m_prefabs.Add(creature);
        _player = Host.MakePlayer(Host.Axe());
        _log = AimAtLog(_player);
        Assert.Equal("greydwarf_crit", Crit(CritSoundOption.All).name);
        Assert.Same(mixer, _player.GetComponentsInChildren<AudioSource>().Single().outputAudioMixerGroup);
        Assert.Equal("greydwarf_crit", Crit(CritSoundOption.Game).name);
        Assert.Equal(Tone, Crit(CritSoundOption.File).name);

        Assert.Null(Crit(CritSoundOption.None));
        Set(Plugin.SoundVolume, 0f);
        Assert.Null(Crit(CritSoundOption.All));
    }
}
