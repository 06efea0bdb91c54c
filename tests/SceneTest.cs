using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using TreeWeakSpots;
using UnityEngine;
using Xunit;

// The plug-in is loaded once per process, as the loader does, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class SceneTest : IDisposable
{
    protected static readonly Plugin Loaded;
    protected static readonly string SfxDir = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "SFX");

    // What the plug-in logs during the test.
    protected readonly StringWriter Log = new StringWriter();
    private readonly TextWriter _console = Console.Out;
    private readonly List<Action> _restore = new List<Action>();

    static SceneTest()
    {
        // A folder left by an earlier run would be read at the start.
        if (Directory.Exists(SfxDir)) Directory.Delete(SfxDir, true);
        Loaded = Host.LoadPlugin();
    }

    protected SceneTest()
    {
        Console.SetOut(Log);
    }

    // Changes a setting for this test only.
    protected void Set<T>(ConfigEntry<T> entry, T value)
    {
        T old = entry.Value;
        _restore.Insert(0, () => entry.Value = old);
        entry.Value = value;
    }

    // A log 2 m ahead of the eye, aimed at through the hover object, then one second of frames
    // for the bands to show.
    protected static TreeLog AimAtLog(Player player)
    {
        TreeLog log = Host.MakeLog(new Vector3(0f, 1.6f, 2f));
        player.m_hovering = log.gameObject;
        Host.Frames(1f);
        return log;
    }

    // Removes the scene but the loader's object, and lets the crit and hit windows pass.
    protected static void ClearScene()
    {
        foreach (Transform t in UnityEngine.Object.FindObjectsOfType<Transform>())
            if (t.parent == null && t != Loaded.transform) UnityEngine.Object.Destroy(t.gameObject);
        Engine.Step(2f);
    }

    public void Dispose()
    {
        Console.SetOut(_console);
        foreach (Action restore in _restore) restore();
        ClearScene();
    }
}
