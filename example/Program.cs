using System;
using System.Linq;
using UnityEngine;

// Loads the plug-in as the mod loader does, builds a scene with the player aiming a one-handed axe
// at a log, plays frames until the bands show, then swings once on a band and once away from them.
Host.LoadPlugin();
Player player = Host.MakePlayer(Host.Axe());
TreeLog log = Host.MakeLog(new Vector3(0f, 1.6f, 2f));
player.m_hovering = log.gameObject;

Host.Frames(1f);
Vector3[] bands = Host.Bands();
Console.WriteLine("Bands along the log (x, m): " + string.Join(", ", bands.Select(b => b.x.ToString("0.00"))));

float taken = Host.Swing(player, log, bands[0]);
Console.WriteLine("Swing on the band at x = " + bands[0].x.ToString("0.00") + ": chop 10, log took " + taken.ToString("0.0")
    + (taken > 10f ? " (crit)" : " (no crit)"));

// The struck band comes back elsewhere half a second later.
Host.Frames(0.6f);
Console.WriteLine("Bands now (x, m): " + string.Join(", ", Host.Bands().Select(b => b.x.ToString("0.00"))));
Vector3 away = Host.Away(log);
taken = Host.Swing(player, log, away);
Console.WriteLine("Swing away from the bands at x = " + away.x.ToString("0.00") + ": chop 10, log took " + taken.ToString("0.0")
    + (taken > 10f ? " (crit)" : " (no crit)"));
