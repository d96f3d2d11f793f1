// The host's part: loads the menu and the plugin through the loader stand-in, starts the network
// and the round in orbit, then runs frames in real time while it reads one command a line.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using BepInEx.Bootstrap;
using HotPotato;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

bool join = args.Contains("join");
// Takes the word after --port, so "--port 9000" gives 9000; with no --port, or --port as the last
// word, it is 7777, and a word that is not a number throws before anything starts.
int port = args.SkipWhile(a => a != "--port").Skip(1).Select(int.Parse).DefaultIfEmpty(7777).First();
// Chainloader.Load creates the plugins in the order given, so the menu comes before the plugin
// unless --no-menu leaves it out.
Chainloader.Load(args.Contains("--no-menu") ? new[] { typeof(Plugin) } : new[] { typeof(ModMenu.MenuPlugin), typeof(Plugin) });
new GameNetworkManager().Start();
var nm = NetworkManager.Singleton;
nm.Port = port;
if (!(join ? nm.StartClient() : nm.StartHost()))
{
    Console.WriteLine($"Could not {(join ? "join" : "host")} on 127.0.0.1:{port}.");
    return 1;
}
var round = new StartOfRound();
round.Start();
var me = GameNetworkManager.Instance.localPlayerController;
Console.WriteLine($"{(join ? "Joined" : "Hosting")} on 127.0.0.1:{nm.Port} as {me.playerUsername}, in orbit.");

var lines = new BlockingCollection<string>();
// The reader thread is a background thread, so a ReadLine that is still waiting never keeps the
// process alive. When input closes, it marks the queue complete.
new Thread(() =>
{
    for (string l; (l = Console.ReadLine()) != null;) lines.Add(l);
    lines.CompleteAdding();
}) { IsBackground = true }.Start();
var clock = Stopwatch.StartNew();
double last = 0, waitUntil = 0;
while (true)
{
    double now = clock.Elapsed.TotalSeconds;
    Loop.Frame((float)(now - last));
    last = now;
    // At most one command runs per frame, and none before a wait ends. For example, "wait 2" at 10
    // s holds the queue until 12 s while frames go on. The loop ends once input is closed, the
    // queue is empty and no wait is pending.
    if (now >= waitUntil && lines.TryTake(out var line))
    {
        // A command that fails, such as one with too few words, prints its error and the loop goes
        // on; only quit returns false.
        try { if (!Run(line.Split(' ', StringSplitOptions.RemoveEmptyEntries))) break; }
        catch (Exception e) { Console.WriteLine($"! {line}: {e.Message}"); }
    }
    else if (now >= waitUntil && lines.IsCompleted) break;
    Thread.Sleep(15);
}
round.OnDestroy();
nm.Shutdown();
return 0;

// Uses the invariant culture, so "1.5" means one and a half in any locale.
float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

// Snapshots the components of type T on all spawned network objects, skipping objects that have
// none.
System.Collections.Generic.IEnumerable<T> Spawned<T>() =>
    nm.SpawnManager.SpawnedObjects.Values.Select(o => o.GetComponent<T>()).Where(c => c != null).ToList();

bool Run(string[] a)
{
    if (a.Length == 0) return true;
    var held = me.Held;
    // These commands change the round or the world, so a client is refused before the switch.
    if (!nm.IsServer && new[] { "land", "orbit", "enemy", "wall", "save", "load" }.Contains(a[0]))
    {
        Console.WriteLine("Only the host can do that.");
        return true;
    }
    switch (a[0])
    {
        case "land": round.Land(a[1]); break;
        case "orbit": round.Orbit(); break;
        case "go": me.Teleport(new Vector3(F(a[1]), 0, F(a[2])), me.transform.eulerAngles.y); break;
        case "face": me.Teleport(me.transform.position, F(a[1])); break;
        case "grab":
            // Held items are skipped, so one player cannot take another's. GrabItem can still
            // refuse an item, which gives the same message.
            var item = Spawned<GrabbableObject>().Where(g => !g.isHeld && Vector3.Distance(g.transform.position, me.transform.position) < 3f)
                .OrderBy(g => Vector3.Distance(g.transform.position, me.transform.position)).FirstOrDefault();
            Console.WriteLine(item != null && me.GrabItem(item) ? $"{me.playerUsername} grabbed the {item.itemProperties.itemName}." : "Nothing to grab within 3 m.");
            break;
        case "use": held?.ItemActivate(true, true); break;
        case "drop": me.DiscardHeldObject(); break;
        // Places the held item at the counter's position, parented to the counter's network
        // object, without matching its rotation.
        case "desk": me.DiscardHeldObject(true, round.Counter.GetComponent<NetworkObject>(), round.Counter.transform.position, false); break;
        case "enemy": round.SpawnEnemy(F(a[1]), F(a[2])); break;
        case "wall": round.AddWall(F(a[1]), F(a[2]), F(a[3]), F(a[4])); break;
        case "menu":
            // The menu counts as loaded only when its GUID was registered, which --no-menu
            // prevents. The remaining words are rejoined with single spaces.
            Console.WriteLine(Chainloader.PluginInfos.ContainsKey("zenlebex.lethalcompany.modmenu")
                ? ModMenu.MenuApi.Use(string.Join(" ", a.Skip(1))) : "No menu is loaded.");
            break;
        case "save": round.Save(a[1]); Console.WriteLine($"Saved to {a[1]}."); break;
        case "load": round.Load(a[1]); break;
        // Sets an absolute deadline on the same clock the loop reads.
        case "wait": waitUntil = clock.Elapsed.TotalSeconds + F(a[1]); break;
        case "quit": return false;
        case "status": Status(); break;
        default: Console.WriteLine($"Unknown command: {a[0]}"); break;
    }
    return true;
}

void Status()
{
    // Players are listed by client id, and each id is used directly as the index into
    // allPlayerScripts.
    foreach (var p in nm.ConnectedClientsIds.OrderBy(id => id).Select(id => round.allPlayerScripts[id]))
        Console.WriteLine($"{p.playerUsername}: health {p.health}{(p.isPlayerDead ? " (dead)" : "")} at {p.transform.position} facing {p.transform.eulerAngles.y:F0}" +
                          (p.Held != null ? $", holding the {p.Held.itemProperties.itemName}" : ""));
    foreach (var g in Spawned<GrabbableObject>())
    {
        var text = $"#{g.NetworkObjectId} {g.itemProperties.itemName} ${g.scrapValue} at {g.transform.position}" +
                   (g.isHeld ? $" held by {g.playerHeldBy.playerUsername}" : g.isInShipRoom ? " in the ship" : "");
        if (g is PotatoItem h)
        {
            // Takes the first light under the potato, inactive ones included, so a switched-off
            // glow is still found.
            var light = h.GetComponentInChildren<HDAdditionalLightData>(true);
            text += !h.Armed ? ", dormant" : $", {(h.Paused ? "paused" : "ticking")} {h.Remaining:F1} s, {h.Handoffs} handoffs";
            text += light.gameObject.activeSelf ? $", glow {light.intensity:F0} lm" : ", glow off";
        }
        Console.WriteLine(text);
    }
    foreach (var e in Spawned<EnemyAI>())
        Console.WriteLine($"{e.enemyType.enemyName} #{e.NetworkObjectId} hp {e.enemyHP}{(e.isEnemyDead ? " (dead)" : "")} at {e.transform.position}" +
                          (e.stunNormalizedTimer > 0 ? $", stunned {e.stunNormalizedTimer:F1} s" : ""));
}
