using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HotPotato.Tests;

// The plugin's statics and patches exist once a process, so the plugin is loaded once, as the
// example loads it: menu and plugin through the loader, GameNetworkManager.Start, the host, and the
// round in orbit. Each test starts from a clean round with default settings.
public abstract class RoundTest
{
    internal static readonly string LoadLog, LoadedConfig;
    internal static StartOfRound Round;

    static RoundTest()
    {
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "hotpotato-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Paths.ConfigPath);
        var file = Path.Combine(Paths.ConfigPath, "zenlebex.lethalcompany.hotpotato.cfg");
        File.WriteAllText(file, "[Spawning (host)]\nSpawn rate = 50\n\n[Fuse (host)]\nFuse cap seconds = 40\n");
        LoadLog = Log(() =>
        {
            Chainloader.Load(typeof(ModMenu.MenuPlugin), typeof(Plugin));
            new GameNetworkManager().Start();
        });
        LoadedConfig = File.ReadAllText(file);
        StartHost();
    }

    internal static void StartHost()
    {
        Nm.Port = 0;
        Nm.StartHost();
        Round = new StartOfRound();
        Round.Start();
    }

    protected RoundTest()
    {
        foreach (var e in Settings.Values.OfType<ConfigEntryBase>())
            e.BoxedValue = e.GetType().GetProperty("DefaultValue").GetValue(e);
        foreach (var o in Nm.SpawnManager.SpawnedObjects.Values.ToList()) o.Despawn(true);
        foreach (var p in Round.allPlayerScripts)
        {
            p.health = 100;
            p.isPlayerDead = false;
            Array.Clear(p.ItemSlots);
            p.Teleport(new Vector3(p.playerClientId * 1.5f - 2f, 0, 0), 0);
        }
        Round.inShipPhase = true;
        Loop.Frame(0.02f);
    }

    internal static Dictionary<FieldInfo, object> Settings =>
        typeof(Plugin).GetFields(BindingFlags.Static | BindingFlags.NonPublic).ToDictionary(f => f, f => f.GetValue(null));

    internal static NetworkManager Nm => NetworkManager.Singleton;
    internal static PlayerControllerB P(int i) => Round.allPlayerScripts[i];
    internal static void Set<T>(ConfigEntry<T> e, T v) => e.Value = v;

    internal static void Frames(float seconds)
    {
        for (float t = 0; t < seconds - 1e-4f; t += 0.02f) Loop.Frame(0.02f);
    }

    // Runs frames in real time until the other peer's frames have done their part.
    internal static void Until(Func<bool> done, float seconds = 5f)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!done() && DateTime.Now < end)
        {
            Loop.Frame(0.02f);
            System.Threading.Thread.Sleep(5);
        }
    }

    internal static string Log(Action a)
    {
        var old = Console.Out;
        var w = new StringWriter();
        Console.SetOut(w);
        try { a(); }
        finally { Console.SetOut(old); }
        return w.ToString();
    }

    internal static List<T> Spawned<T>() =>
        Nm.SpawnManager.SpawnedObjects.Values.Select(o => o.GetComponent<T>()).Where(c => c != null).ToList();

    // One on the floor, spawned as the game spawns scrap from the registered item, worth 100.
    internal static PotatoItem Spawn(Vector3 at)
    {
        var p = StartOfRound.SpawnPrefab(Registry.Item.spawnPrefab, at).GetComponent<PotatoItem>();
        p.SetScrapValue(100);
        Loop.Frame(0.02f);
        return p;
    }

    // One armed in player i's hand.
    internal static PotatoItem Held(int i)
    {
        var p = Spawn(P(i).transform.position);
        P(i).GrabItem(p);
        Frames(0.04f);
        return p;
    }

    internal static void Pass(PotatoItem p, int to)
    {
        p.playerHeldBy.DiscardHeldObject();
        P(to).GrabItem(p);
        Frames(0.04f);
    }

    internal static void Landed() => Round.inShipPhase = false;

    internal static void Blow(PotatoItem p)
    {
        p.Remaining = 0.01f;
        Frames(0.1f);
    }

    internal static void Send(Stream s, string name, Action<FastBufferWriter> write)
    {
        var w = new FastBufferWriter(256, Unity.Collections.Allocator.Temp, 4096);
        write(w);
        NetworkWire.Write(s, name, 0, w.ToArray());
    }

    // Reads the other peer's frames until one of that name.
    internal static FastBufferReader Next(Stream s, string name)
    {
        while (true)
        {
            var f = NetworkWire.Read(s).Value;
            if (f.Name == name) return new FastBufferReader(f.Body);
        }
    }
}
