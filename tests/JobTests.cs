/*
 * Drives the Hot Potato mod through the surrounding game classes and checks what a player would
 * meet. It covers the settings and assets the mod loads and the scrap item it builds from the stun
 * grenade. It covers the spawn weights it parses and applies on each landing. It covers the fuse's
 * arming, pausing, handoffs, blast, throws, light and beeps, and the menu tab with its buttons.
 * Each test reads the result back from the item's state, from player health or from the log text
 * it captures. Two tests speak the wire format over TCP themselves: one as a second client of this
 * process's host, one as the host of a client started here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using BepInEx.Bootstrap;
using HarmonyLib;
using LethalLib.Modules;
using ModMenu;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using Xunit;

namespace HotPotato.Tests;

/// <summary>
/// Tests that never call Landed run in orbit, because StartOfRound starts with inShipPhase set; the
/// first pause check relies on that.
/// </summary>
public class JobTests : RoundTest
{
    [Fact]
    public void Load_BindsEverySettingLoadsTheAssetsAndLogs()
    {
        Assert.Contains("[Info   :Hot Potato] Hot Potato 0.1.0 loaded.", LoadLog);
        // Counts the config lines that hold " = " and don't start with #, so adding or dropping a
        // bound setting changes the 18.
        Assert.Equal(18, LoadedConfig.Split('\n').Count(l => !l.StartsWith("#") && l.Contains(" = ")));
        Assert.Contains("Fuse min seconds = 15", LoadedConfig);
        Assert.Contains("Fuse cap seconds = 40", LoadedConfig);
        Assert.Contains("Spawn rate = 10", LoadedConfig);
        Assert.NotNull(Registry.ModelAsset);
        Assert.NotNull(Registry.Icon);
        // Each clip must hold samples, not merely exist.
        Assert.All(new[] { Registry.Beep, Registry.Arm, Registry.Handoff, Registry.Explode }, c => Assert.True(c.length > 0));
    }

    [Fact]
    public void ItemBuilt_FromTheStunGrenadeAndRegistered()
    {
        // The raw range 188–325 comes from the mod itself, since the vanilla grenade prefab
        // carries only 20–40.
        Assert.Contains("item built from \"Stun grenade\" (value 188-325 raw, 12 vanilla rarities, 0 named moons)", LoadLog);
        Assert.Contains(Nm.NetworkConfig.Prefabs.Prefabs, p => p.Prefab == Registry.Prefab);
        var grenade = Nm.NetworkConfig.Prefabs.Prefabs.Select(p => p.Prefab.GetComponent<StunGrenadeItem>()).First(g => g != null);
        // Assert.Same requires the very curve, flash object and clip instances of the grenade
        // prefab, not copies; the grenade's own Item leaves isScrap false, so the true checked
        // below comes from the mod.
        Assert.Same(grenade.grenadeFallCurve, Registry.FallCurve);
        Assert.Same(grenade.stunGrenadeExplosion, Registry.FlashEffect);
        Assert.Same(grenade.explodeSFX, Registry.FlashBang);
        Assert.True(Registry.Item.isScrap);
    }

    [Fact]
    public void SpawnRarity_SkipsBadEntriesSplitsModdedMoonsAndKeepsTheLastRepeat()
    {
        // From this input, bad, X:-1, Y:abc, :3 and a:b:c are all dropped. titan matches
        // TitanLevel despite its case, and Vow:7 replaces Vow:30 because the later repeat wins.
        // Foo and Zed, which are not vanilla moons, go to the second dictionary, Zed even with
        // weight 0.
        Rarities.Parse("Vow:30, titan:10,Foo:5, bad, Vow:7, X:-1, Y:abc, :3, Zed:0, a:b:c", out var vanilla, out var custom);
        Assert.Equal(new Dictionary<Levels.LevelTypes, int> { [Levels.LevelTypes.VowLevel] = 7, [Levels.LevelTypes.TitanLevel] = 10 }, vanilla);
        Assert.Equal(new Dictionary<string, int> { ["Foo"] = 5, ["Zed"] = 0 }, custom);
    }

    [Fact]
    public void SpawnRate_ScalesTheWeightEachLandingWithoutCompounding()
    {
        Set(Plugin.SpawnMultiplier, 0.5f);
        // Land keeps one SelectableLevel per moon name, so the second Titan landing works on the
        // same spawnableScrap list, where a scaling that compounded would show.
        Round.Land("Titan");
        Round.Land("Titan");
        Assert.Equal(11, RoundManager.Instance.currentLevel.spawnableScrap.Single(s => s.spawnableItem == Registry.Item).rarity);
        // Foo is not in StartOfRound.Moons, so Land gives it a new level whose metal sheet weighs
        // 30 instead of 20.
        Round.Land("Foo");
        Assert.Equal(7, RoundManager.Instance.currentLevel.spawnableScrap.Single(s => s.spawnableItem == Registry.Item).rarity);
        // SpawnScrapInLevel keeps only entries with rarity above 0 in its pool, so once the
        // multiplier brings the core's weight to 0 no landing can draw one.
        Set(Plugin.SpawnMultiplier, 0f);
        int before = Spawned<PotatoItem>().Count;
        for (int i = 0; i < 5; i++) Round.Land("Titan");
        Assert.Equal(before, Spawned<PotatoItem>().Count);
    }

    [Fact]
    public void Fuse_FirstGrabArmsItAndItExplodesAtZero()
    {
        Landed();
        // The fuse must fall between these bounds, with 0.1 s of slack below the minimum.
        Set(Plugin.FuseMin, 2f);
        Set(Plugin.FuseMax, 3f);
        PotatoItem p = null;
        var log = Log(() => p = Held(0));
        Assert.True(p.Armed);
        Assert.InRange(p.Remaining, 1.9f, 3f);
        Assert.Contains("armed by Player 0", log);
        Assert.Contains("Sound: HotPotatoArm", log);
        // 3.1 s of frames is past the 3 s maximum, so the fuse runs out whatever value it drew.
        Assert.Contains("fuse ran out", Log(() => Frames(3.1f)));
        Assert.True(p.Gone);
    }

    [Fact]
    public void Fuse_MinAboveMaxAndUnderASecondAreGuarded()
    {
        Landed();
        // With min 8 above max 2 the fuse comes out near 2, so the maximum wins. With 0.2 and 0.5
        // it comes out near 1, a one-second floor.
        Set(Plugin.FuseMin, 8f);
        Set(Plugin.FuseMax, 2f);
        Assert.InRange(Held(0).Remaining, 1.9f, 2f);
        Set(Plugin.FuseMin, 0.2f);
        Set(Plugin.FuseMax, 0.5f);
        Assert.InRange(Held(1).Remaining, 0.9f, 1f);
    }

    [Fact]
    public void Handoff_AddsTimeUpToTheCapNeverShortensAndGrowsTheValueUpToItsCap()
    {
        Landed();
        // A 10 s fuse passed once ends near 12, the cap, and the value reaches 115. Setting
        // Remaining to 20, above the cap, shows a pass never cuts time down. The second pass stops
        // the value at 120.
        Set(Plugin.FuseMin, 10f);
        Set(Plugin.FuseMax, 10f);
        Set(Plugin.FuseCap, 12f);
        Set(Plugin.ValueCap, 1.2f);
        var p = Held(0);
        Assert.Contains("Sound: HotPotatoHandoff", Log(() => Pass(p, 1)));
        Assert.InRange(p.Remaining, 11.9f, 12f);
        Assert.Equal(115, p.scrapValue);
        p.Remaining = 20f;
        Pass(p, 0);
        Assert.InRange(p.Remaining, 19.9f, 20f);
        Assert.Equal(120, p.scrapValue);
        Assert.Equal(2, p.Handoffs);
    }

    [Fact]
    public void Handoff_ASecondPlayersGrabOverTheNetworkIsSentToClients()
    {
        Landed();
        var p = Held(0);
        // Player 0 lets go first, so the grab sent below finds the core lying free.
        P(0).DiscardHeldObject();
        Frames(0.5f);
        using var peer = new TcpClient("127.0.0.1", Nm.Port);
        var s = peer.GetStream();
        s.ReadTimeout = 5000;
        Until(() => Nm.ConnectedClientsIds.Count > 1);
        Next(s, "__id");
        var log = Log(() =>
        {
            // The payload matches the host's Game.Grab handler: the item's object id, then
            // grabbing player 1's id, eight bytes each. The host applies it through Take and
            // relays Game.Grab to every client except the sender.
            NetworkWire.Write(s, "Game.Grab", 1, BitConverter.GetBytes(p.NetworkObjectId).Concat(BitConverter.GetBytes(1UL)).ToArray());
            Until(() => p.Handoffs == 1);
        });
        Assert.Contains("handoff 1 to Player 1: $115", log);
        // Game.Values is a count followed by an object id and a value per item, as
        // SyncScrapValuesClientRpc writes it on the host.
        var r = Next(s, "Game.Values");
        r.ReadValueSafe(out int n);
        r.ReadValueSafe(out ulong id);
        r.ReadValueSafe(out int value);
        Assert.Equal((p.NetworkObjectId, 115), (id, value));
        // The State fields come in this order: object id, two flags, a float, handoffs, holder id,
        // events byte. Only the last three are checked, and of the events only the handoff bit.
        r = Next(s, "SelriTix.HotPotato.State");
        r.ReadValueSafe(out ulong _);
        r.ReadValueSafe(out bool _);
        r.ReadValueSafe(out bool _);
        r.ReadValueSafe(out float _);
        r.ReadValueSafe(out int handoffs);
        r.ReadValueSafe(out ulong holder);
        r.ReadValueSafe(out byte events);
        Assert.Equal((1, 1UL, Net.EvHandoff), (handoffs, holder, events & Net.EvHandoff));
    }

    [Fact]
    public void Pause_InOrbitInTheShipAndOnTheCounterOnly()
    {
        var p = Held(0);
        Assert.True(p.Paused);
        Landed();
        Frames(0.1f);
        Assert.False(p.Paused);
        // Players start at x = i × 1.5 − 2 (−2 to 2.5) with z 0, inside InShipRoom's ±5 square, so
        // the dropped core lies in the ship room.
        P(0).DiscardHeldObject();
        Frames(0.5f);
        Assert.True(p.Paused);
        P(0).GrabItem(p);
        // The counter stands at (0, 1, −10), outside the ±5 ship square, so the pause seen here
        // comes from the counter itself.
        P(0).DiscardHeldObject(true, Round.Counter.GetComponent<NetworkObject>(), Round.Counter.transform.position, false);
        Frames(0.5f);
        Assert.True(p.Paused);
        P(0).GrabItem(p);
        // At z 20 the core is out of the ship room and off the counter, so the fuse runs.
        P(0).Teleport(new Vector3(0, 0, 20), 0);
        P(0).DiscardHeldObject();
        Frames(0.5f);
        Assert.False(p.Paused);
        // With PauseInShip off, being in orbit no longer pauses the core either.
        Set(Plugin.PauseInShip, false);
        Round.inShipPhase = true;
        Frames(0.1f);
        Assert.False(p.Paused);
    }

    [Fact]
    public void Explosion_HurtsByFalloffHitsOwnedMonstersAndIsGoneEverywhere()
    {
        Landed();
        P(1).Teleport(new Vector3(0, 0, 20), 0);
        var p = Held(1);
        // The held core is at (0, 1.2, 20.5): the local player's chest 2.5 m off, one monster inside
        // half the radius and one outside it.
        P(0).Teleport(new Vector3(2.5f, 0.2f, 20.5f), 0);
        // Monster boxes are 1×2×1 and centred 1 m up, so these stand from x 1.5 to 2.5 and from
        // 3.5 to 4.5, on the core's z.
        Round.SpawnEnemy(2f, 20.5f);
        Round.SpawnEnemy(4f, 20.5f);
        var log = Log(() => Blow(p));
        Assert.Equal(66, P(0).health);
        Assert.Equal(new[] { 2, 4 }, Spawned<EnemyAI>().OrderBy(e => e.transform.position.x).Select(e => e.enemyHP));
        Assert.Contains("Sound: HotPotatoExplode", log);
        Assert.Null(P(1).ItemSlots[0]);
        // A destroyed Unity object converts to false, so this checks that the core was destroyed,
        // not just hidden.
        Assert.False(p);
        Assert.Empty(Spawned<PotatoItem>());
    }

    [Fact]
    public void Explosion_WallsBlockItAndOnlyCanKillKills()
    {
        Landed();
        // AddWall's 0.2 m minimum thickness makes this a box from x 59.9 to 60.1, z 18 to 23 and 3
        // m tall. It stands between the holder at x 58 and player 0 at x 61.5.
        Round.AddWall(60, 18, 60, 23);
        P(1).Teleport(new Vector3(58, 0, 20), 0);
        P(0).Teleport(new Vector3(61.5f, 0.2f, 20.5f), 0);
        Blow(Held(1));
        Assert.Equal(100, P(0).health);
        // A core blown in player 0's own hands at 10 health leaves 1 while Lethal is off; with
        // Lethal on, the same blast kills.
        P(0).health = 10;
        Blow(Held(0));
        Assert.Equal(1, P(0).health);
        Set(Plugin.Lethal, true);
        Blow(Held(0));
        Assert.True(P(0).isPlayerDead);
    }

    [Fact]
    public void Throw_LandsOnTheFloorWhereTheHolderLooksShortOfAWall()
    {
        Landed();
        // The core comes down 10 m along +x from x −40, at x −30.
        P(0).Teleport(new Vector3(-40, 0, 0), 90);
        var p = Held(0);
        p.ItemActivate(true, true);
        Frames(2f);
        Assert.False(p.isHeld);
        Assert.Equal(new Vector3(-30, 0.05f, 0).ToString(), p.transform.position.ToString());
        // With the 0.2 m minimum thickness this wall spans x −34.1 to −33.9, so the throw stops
        // 0.05 short of its near face at −34.1.
        Round.AddWall(-34, -2, -34, 2);
        P(0).GrabItem(p);
        p.ItemActivate(true, true);
        Frames(2f);
        Assert.Equal(new Vector3(-34.15f, 0.05f, 0).ToString(), p.transform.position.ToString());
    }

    [Fact]
    public void MonsterFlash_AThrowIntoAMonsterStunsItInsteadOfTheBlast()
    {
        Landed();
        // The monster's 1×2×1 box reaches back to x −32.5, inside the 10 m a throw from x −40
        // would travel, so the throw meets it first.
        Round.SpawnEnemy(-32, 30);
        P(0).Teleport(new Vector3(-40, 0, 30), 90);
        var p = Held(0);
        var log = Log(() => { p.ItemActivate(true, true); Frames(2f); });
        Assert.Matches(@"Monster \d+ stunned for 5\.0 s by Player 0\.", log);
        Assert.DoesNotContain("fuse ran out", log);
        Assert.False(p);
        // With the flash off the same throw just lands: the core stays armed, not gone and not
        // held.
        Set(Plugin.MonsterFlash, false);
        p = Held(0);
        log = Log(() => { p.ItemActivate(true, true); Frames(2f); });
        Assert.DoesNotContain("stunned", log);
        Assert.True(p.Armed && !p.Gone && !p.isHeld);
    }

    [Fact]
    public void Clients_TakeTheHostsStateCountDownHurtTheirOwnPlayerAndReportThrows()
    {
        // Port 0 lets the system choose a free loopback port; the test then acts as host on it for
        // a client started here.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Round.OnDestroy();
        Nm.Shutdown();
        try
        {
            Nm.Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // StartClient runs on another task while this thread accepts the connection and sends
            // __id with id 1; its result is read only after that.
            var joined = Task.Run(() => Nm.StartClient());
            var s = listener.AcceptTcpClient().GetStream();
            s.ReadTimeout = 5000;
            NetworkWire.Write(s, "__id", 0, BitConverter.GetBytes(1UL));
            Assert.True(joined.Result);
            // A new StartOfRound takes allPlayerScripts[LocalClientId] as the local player, so
            // here that is player 1, the id checked later in the Thrown message.
            Round = new StartOfRound();
            Round.Start();
            Next(s, "SelriTix.HotPotato.Hello");
            // A state for core 5 comes before the core itself.
            void State(byte events) => Send(s, "SelriTix.HotPotato.State", w =>
            {
                // Core id 5, two flags, 10 s, 2 handoffs and holder 0, then the events byte.
                w.WriteValueSafe(5UL); w.WriteValueSafe(true); w.WriteValueSafe(false); w.WriteValueSafe(10f);
                w.WriteValueSafe(2); w.WriteValueSafe(0UL); w.WriteValueSafe(events);
            });
            State(Net.EvArmed);
            Send(s, "__spawn", w =>
            {
                w.WriteValueSafe(Registry.StableHash("zenlebex.lethalcompany.hotpotato.HotPotato"));
                w.WriteValueSafe(5UL); w.WriteValueSafe(0UL); w.WriteValueSafe(new Vector3(-0.5f, 0, 1));
            });
            Until(() => Net.Potatoes.Any());
            // One second of frames takes the 10 s sent down to about 9, so the client counts down
            // on its own.
            Frames(1f);
            var p = Net.Potatoes.Single();
            Assert.True(p.Armed);
            Assert.Equal(2, p.Handoffs);
            Assert.InRange(p.Remaining, 8.9f, 9.1f);
            Assert.Contains("Sound: HotPotatoHandoff", Log(() => { State(Net.EvHandoff); Until(() => false, 0.3f); }));

            var me = GameNetworkManager.Instance.localPlayerController;
            // MenuApi.Press turns a null reply into "nothing happened", so on a client the spawn
            // button acts and reports nothing.
            Assert.Equal("nothing happened", MenuApi.Press("Spawn hot potato"));
            me.GrabItem(p);
            p.ItemActivate(true, true);
            var r = Next(s, "SelriTix.HotPotato.Thrown");
            r.ReadValueSafe(out ulong id);
            r.ReadValueSafe(out ulong by);
            Assert.Equal((5UL, 1UL), (id, by));

            // The blast is centred 1 m above the local player; health going from 100 to 60 means
            // the full 40 damage landed.
            Send(s, "SelriTix.HotPotato.Boom", w =>
            {
                w.WriteValueSafe(5UL);
                new Net.Boom { Pos = me.transform.position + Vector3.up, Damage = 40, Radius = 5, Lethal = false }.Write(w);
            });
            Until(() => me.health < 100);
            Assert.Equal(60, me.health);
            Assert.True(p.Gone);
        }
        finally
        {
            // The client round is torn down and the host started again whether or not the checks
            // above passed.
            Round.OnDestroy();
            Nm.Shutdown();
            listener.Stop();
            StartHost();
        }
    }

    [Fact]
    public void SaveAndLoad_KeepTheFuseAndGrowHandoffsFromTheWorkedBackBase()
    {
        // With these fields set directly, GetItemDataToSave must give this exact number, so any
        // change to how the core's state is packed fails here.
        var bits = Spawn(Vector3.zero);
        (bits.Armed, bits.Handoffs, bits.Remaining) = (true, 3, 42.3f);
        Assert.Equal(216583, bits.GetItemDataToSave());
        Landed();
        Set(Plugin.FuseMin, 20f);
        Set(Plugin.FuseMax, 20f);
        var armed = Held(0);
        Pass(armed, 1);
        Pass(armed, 0);
        armed.Remaining = 12.3f;
        var spent = Held(1);
        spent.Remaining = 0.3f;
        spent.SetScrapValue(101);
        bits.Armed = false;
        bits.SetScrapValue(99);
        var file = Path.GetTempFileName();
        // Save writes an item's own data only when its saveItemVariable is set, and Load only then
        // calls LoadItemSaveData. The fuse and handoffs can only come back because the core's item
        // sets it.
        Round.Save(file);
        Round.Load(file);
        Frames(0.1f);
        // The three cores are told apart by value: 99 is bits, 101 the nearly spent one, 130 the
        // armed one after its two handoffs.
        var loaded = Spawned<PotatoItem>().ToDictionary(x => x.scrapValue);
        Assert.Equal(3, loaded.Count);
        Assert.False(loaded[99].Armed);
        // The core saved with 0.3 s left comes back with close to the full 20 s fuse, not its
        // leftover time.
        Assert.InRange(loaded[101].Remaining, 19.8f, 20f);
        var p = loaded[130];
        Assert.True(p.Armed);
        Assert.InRange(p.Remaining, 12f, 12.3f);
        // The first grab after loading leaves the count at 2; the next pass takes it to 3 and the
        // value from 130 to 145.
        P(1).GrabItem(p);
        Frames(0.04f);
        Assert.Equal(2, p.Handoffs);
        Pass(p, 0);
        Assert.Equal((3, 145), (p.Handoffs, p.scrapValue));
    }

    [Fact]
    public void GlowAndSound_FollowTheFuseAndVolume()
    {
        var p = Spawn(new Vector3(0, 0, 20));
        var light = p.GetComponentInChildren<HDAdditionalLightData>(true);
        // Runs 50 frames of 0.02 s for each second asked for and records the light's intensity
        // after each frame.
        float[] Levels(float seconds) => Enumerable.Range(0, (int)(seconds * 50)).Select(_ => { Loop.Frame(0.02f); return light.intensity; }).ToArray();
        Assert.True(Levels(5).Max() < 18.6f);
        P(0).GrabItem(p);
        Assert.True(Levels(3.2f).Max() > 25f);
        Landed();
        Set(Plugin.Volume, 0.5f);
        Assert.True(Levels(1f).Min() >= 30f);
        p.Remaining = 20f;
        var log = Log(() => Frames(2.4f));
        // With 20 s left and volume 0.5, one or two beeps play in 2.4 s at volume 0.40 and pitch
        // near 1.0. With 2.5 s left at least six play, at pitch near 1.3.
        var slow = Regex.Matches(log, @"HotPotatoBeep .* volume 0\.40 pitch 1\.0\d").Count;
        p.Remaining = 2.5f;
        log = Log(() => Frames(2.4f));
        var fast = Regex.Matches(log, @"HotPotatoBeep .* pitch 1\.3\d").Count;
        Assert.InRange(slow, 1, 2);
        Assert.True(fast >= 6);
        P(0).GrabItem(Spawn(P(0).transform.position));
        Frames(0.04f);
        Assert.False(light.gameObject.activeSelf);
    }

    [Fact]
    public void MenuTab_HoldsTheSettingsTheTuningPartAndFourButtons()
    {
        var list = MenuApi.List();
        Assert.Contains("Hot Potato", list);
        // MenuApi.List prints a tab's plain settings, then the Tuning heading, then settings
        // registered inside Tuning. This order shows Volume is plain while Fuse min is a tuning
        // setting flagged for restart.
        Assert.True(list.IndexOf("Volume = 1") < list.IndexOf("Tuning") && list.IndexOf("Tuning") < list.IndexOf("Fuse min (s) = 15 (restart)"));
        foreach (var b in new[] { "Spawn hot potato", "Nearest: 5 s left", "Nearest: blow now", "Nearest: monster flash" })
            Assert.Contains($"[{b}]", list);
        // Set goes through the entry's serialized value, so the text 0.5 has to parse back into
        // the float setting.
        MenuApi.Set("Volume", "0.5");
        Assert.Equal(0.5f, Plugin.Volume.Value);
    }

    [Fact]
    public void MenuTab_WithoutTheMenuOrWhenRegisteringFailsThePluginLoadsOn()
    {
        const string guid = "zenlebex.lethalcompany.modmenu";
        var saved = Settings;
        var info = Chainloader.PluginInfos[guid];
        var instance = AccessTools.Property(typeof(MenuPlugin), "Instance");
        string Reload() => Log(() =>
        {
            // Patches under the mod's Harmony id are removed before a new Plugin is created, so
            // each reload starts from an unpatched game.
            new Harmony("zenlebex.lethalcompany.hotpotato").UnpatchAll("zenlebex.lethalcompany.hotpotato");
            new GameObject("Hot Potato").AddComponent<Plugin>();
        });
        try
        {
            // Without the menu's plugin info the tab is skipped without a warning. With the info
            // back but MenuPlugin.Instance null, MenuApi's loaded check throws
            // InvalidOperationException, which must end as a warning while the mod still loads.
            Chainloader.PluginInfos.Remove(guid);
            var log = Reload();
            Assert.DoesNotContain("Warning", log);
            Assert.Contains("Hot Potato 0.1.0 loaded.", log);
            Chainloader.PluginInfos[guid] = info;
            instance.SetValue(null, null);
            log = Reload();
            Assert.Contains("[Warning:Hot Potato] HotPotato: no F6 tab (needs ModMenu 0.3.6 or newer): InvalidOperationException", log);
            Assert.Contains("Hot Potato 0.1.0 loaded.", log);
        }
        finally
        {
            // Restores the plugin info, MenuPlugin.Instance and the static values saved from
            // Settings, so later tests find the menu loaded.
            Chainloader.PluginInfos[guid] = info;
            instance.SetValue(null, info.Instance);
            foreach (var kv in saved) kv.Key.SetValue(null, kv.Value);
        }
    }

    [Fact]
    public void TestButtons_ActOnTheNearestOrSayWhyNot()
    {
        // When NotAvailable gives a reason, Press returns it and never calls the button.
        Assert.Equal("unavailable: no hot potato around", MenuApi.Press("Nearest: blow now"));
        Landed();
        P(0).Teleport(new Vector3(20, 0, 0), 0);
        // The value is read from the reply. 75–130 matches the logged raw range 188–325 at a 0.4
        // scale: 188 × 0.4 ≈ 75 and 325 × 0.4 = 130.
        var value = int.Parse(Regex.Match(MenuApi.Press("Spawn hot potato"), @"^spawned a hot potato \(\$(\d+)\)$").Groups[1].Value);
        Assert.InRange(value, 75, 130);
        var p = Spawned<PotatoItem>().Single();
        // From a player at (20, 0, 0), the core appears 2 m off along z, at height 0.15.
        Assert.Equal(new Vector3(20, 0.15f, 2).ToString(), p.transform.position.ToString());
        Frames(0.04f);
        Assert.Equal("nearest hot potato: 5 s left", MenuApi.Press("Nearest: 5 s left"));
        Assert.True(p.Armed && p.Remaining == 5f);
        Assert.Equal("nearest hot potato flashed", MenuApi.Press("Nearest: monster flash"));
        Assert.True(p.Gone);
        Frames(0.04f);
        MenuApi.Press("Spawn hot potato");
        Frames(0.04f);
        Assert.Contains("fuse ran out", Log(() => Assert.Equal("nearest hot potato blew", MenuApi.Press("Nearest: blow now"))));
        // The last presses check each reason in turn, a dead local player and then none at all;
        // the controller is put back afterwards.
        P(0).isPlayerDead = true;
        Assert.Equal("unavailable: you're dead", MenuApi.Press("Spawn hot potato"));
        GameNetworkManager.Instance.localPlayerController = null;
        Assert.Equal("unavailable: not in a game", MenuApi.Press("Spawn hot potato"));
        GameNetworkManager.Instance.localPlayerController = P(0);
    }
}
