// Stand-in for the game's global classes and its world: the network manager with the vanilla
// prefabs, the round (four players, the floor, the ship room, the Company counter, the eleven
// moons), scrap spawning, save and load, and the game's own replication between two players.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class SelectableLevel
{
    public string PlanetName;
    public List<SpawnableItemWithRarity> spawnableScrap = new List<SpawnableItemWithRarity>();
}

public class SpawnableItemWithRarity
{
    public Item spawnableItem;
    public int rarity;
}

public class GameNetworkManager
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;

    // Brings up the network manager with the vanilla prefabs: the stun grenade, one plain scrap
    // item and a monster.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        Instance = this;
        if (NetworkManager.Singleton != null) return;
        var nm = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        var box = new GameObject("VanillaPrefabs");
        box.SetActive(false);

        var grenade = Prefab(box, "StunGrenade", 6).AddComponent<StunGrenadeItem>();
        grenade.itemProperties = new Item { name = "StunGrenade", itemName = "Stun grenade", verticalOffset = 0.1f, minValue = 20, maxValue = 40 };
        grenade.grenadeFallCurve = new AnimationCurve(new Keyframe(0, 0), new Keyframe(1, 1));
        grenade.grenadeVerticalFallCurve = new AnimationCurve(new Keyframe(0, 0), new Keyframe(0.6f, 1.1f), new Keyframe(1, 1));
        grenade.grenadeVerticalFallCurveNoBounce = new AnimationCurve(new Keyframe(0, 0), new Keyframe(1, 1));
        grenade.stunGrenadeExplosion = new GameObject("StunGrenadeExplosion");
        grenade.stunGrenadeExplosion.transform.SetParent(box.transform);
        grenade.explodeSFX = AudioClip.Create("StunGrenadeExplode", 100, 1, 22050, false);
        grenade.gameObject.AddComponent<AudioSource>().outputAudioMixerGroup = new UnityEngine.Audio.AudioMixerGroup { name = "SFX" };
        var scan = new GameObject("ScanNode").AddComponent<ScanNodeProperties>();
        scan.transform.SetParent(grenade.transform, false);

        var sheet = Prefab(box, "MetalSheet", 6).AddComponent<GrabbableObject>();
        sheet.itemProperties = new Item { name = "MetalSheet", itemName = "Metal sheet", isScrap = true, verticalOffset = 0.05f, minValue = 50, maxValue = 120 };
        foreach (var g in new GrabbableObject[] { grenade, sheet }) g.itemProperties.spawnPrefab = g.gameObject;

        var monster = Prefab(box, "Monster", 19);
        monster.GetComponent<BoxCollider>().isTrigger = true;
        var ai = monster.AddComponent<EnemyAI>();
        ai.enemyType = new EnemyType { enemyName = "Monster" };
        monster.AddComponent<EnemyAICollisionDetect>().mainScript = ai;
    }

    static GameObject Prefab(GameObject box, string name, int layer)
    {
        var go = new GameObject(name) { layer = layer };
        go.transform.SetParent(box.transform);
        // The hash here is built from the prefab's name; Netcode for GameObjects generates
        // GlobalObjectIdHash in the editor from the prefab asset.
        go.AddComponent<NetworkObject>().GlobalObjectIdHash = name.Aggregate(17u, (h, ch) => h * 31 + ch);
        var col = go.AddComponent<BoxCollider>();
        col.size = layer == 19 ? new Vector3(1, 2, 1) : new Vector3(0.3f, 0.2f, 0.3f);
        col.center = layer == 19 ? Vector3.up : Vector3.zero;
        NetworkManager.Singleton.AddNetworkPrefab(go);
        return go;
    }
}

public class StartOfRound
{
    public static StartOfRound Instance;
    public bool inShipPhase = true;
    public PlayerControllerB[] allPlayerScripts;
    public GameObject Counter;
    readonly List<GameObject> _world = new List<GameObject>();
    public static readonly string[] Moons =
        { "Experimentation", "Assurance", "Vow", "Offense", "March", "Adamance", "Rend", "Dine", "Titan", "Artifice", "Embrion" };
    readonly Dictionary<string, SelectableLevel> _levels = new Dictionary<string, SelectableLevel>(StringComparer.OrdinalIgnoreCase);

    // The round starts in orbit, with the players in the ship room.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        Instance = this;
        RoundManager.Instance = new RoundManager();
        Box("Floor", new Vector3(0, -0.5f, 0), new Vector3(400, 1, 400));
        Counter = Add(new GameObject("CompanyCounter"));
        Counter.transform.position = new Vector3(0, 1, -10);
        Counter.AddComponent<DepositItemsDesk>();
        Counter.AddComponent<NetworkObject>();
        allPlayerScripts = new PlayerControllerB[4];
        for (int i = 0; i < 4; i++)
        {
            var p = allPlayerScripts[i] = Add(new GameObject("Player " + i)).AddComponent<PlayerControllerB>();
            p.playerClientId = (ulong)i;
            p.playerUsername = "Player " + i;
            p.transform.position = new Vector3(i * 1.5f - 2f, 0, 0);
            p.gameplayCamera = new GameObject("Camera").AddComponent<Camera>();
            p.gameplayCamera.transform.SetParent(p.transform, false);
            p.gameplayCamera.transform.localPosition = new Vector3(0, 1.6f, 0);
        }
        GameNetworkManager.Instance.localPlayerController = allPlayerScripts[(int)NetworkManager.Singleton.LocalClientId];
        GameSync.Register();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        GameSync.Unregister();
        foreach (var go in _world) UnityEngine.Object.Destroy(go);
        GameNetworkManager.Instance.localPlayerController = null;
        Instance = null;
    }

    GameObject Add(GameObject go) { _world.Add(go); return go; }

    internal GameObject Box(string name, Vector3 center, Vector3 size)
    {
        var go = Add(new GameObject(name) { layer = 8 });
        var col = go.AddComponent<BoxCollider>();
        col.center = center;
        col.size = size;
        return go;
    }

    public static bool InShipRoom(Vector3 p) => Math.Abs(p.x) <= 5f && Math.Abs(p.z) <= 5f;

    // Stand-in only, what the host does between moons.
    public void Land(string moon)
    {
        if (!_levels.TryGetValue(moon, out var level))
        {
            level = _levels[moon] = new SelectableLevel { PlanetName = moon };
            var sheet = PrefabItems().First(g => g.itemProperties.isScrap).itemProperties;
            level.spawnableScrap.Add(new SpawnableItemWithRarity { spawnableItem = sheet, rarity = Moons.Contains(moon) ? 20 : 30 });
        }
        inShipPhase = false;
        RoundManager.Instance.currentLevel = level;
        LethalLib.Modules.Items.JoinLevel(level);
        Debug.Log($"Landed on {level.PlanetName}.");
        RoundManager.Instance.SpawnScrapInLevel();
    }

    public void Orbit()
    {
        inShipPhase = true;
        Debug.Log("In orbit.");
    }

    public static GameObject SpawnPrefab(GameObject prefab, Vector3 pos)
    {
        var go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
        go.GetComponent<NetworkObject>().Spawn();
        return go;
    }

    public void SpawnEnemy(float x, float z) =>
        SpawnPrefab(NetworkManager.Singleton.NetworkConfig.Prefabs.Prefabs.First(p => p.Prefab.GetComponent<EnemyAI>() != null).Prefab, new Vector3(x, 0, z));

    public void AddWall(float x1, float z1, float x2, float z2)
    {
        Box("Wall", new Vector3((x1 + x2) / 2, 1.5f, (z1 + z2) / 2), new Vector3(Math.Max(Math.Abs(x2 - x1), 0.2f), 3f, Math.Max(Math.Abs(z2 - z1), 0.2f)));
        if (NetworkManager.Singleton.IsServer) GameSync.Send("Game.Wall", w => { foreach (var f in new[] { x1, z1, x2, z2 }) w.WriteValueSafe(in f); });
    }

    internal static List<GrabbableObject> Items() => NetworkManager.Singleton.SpawnManager.SpawnedObjects.Values
        .Select(o => o.GetComponent<GrabbableObject>()).Where(g => g != null && !g.deactivated).ToList();

    static List<GrabbableObject> PrefabItems() => NetworkManager.Singleton.NetworkConfig.Prefabs.Prefabs
        .Select(p => p.Prefab.GetComponent<GrabbableObject>()).Where(g => g != null).ToList();

    // Each spawned item a line: name, position, value and its save data when it saves one.
    public void Save(string path) => File.WriteAllLines(path, Items().Select(g => string.Join("\t",
        g.itemProperties.itemName, F(g.transform.position.x), F(g.transform.position.y), F(g.transform.position.z), g.scrapValue,
        g.itemProperties.saveItemVariable ? g.GetItemDataToSave() : 0)));

    static string F(float v) => v.ToString(CultureInfo.InvariantCulture);

    public void Load(string path)
    {
        foreach (var g in Items()) g.NetworkObject.Despawn(true);
        var prefabs = PrefabItems();
        var refs = new List<NetworkObjectReference>();
        var values = new List<int>();
        foreach (var f in File.ReadAllLines(path).Select(l => l.Split('\t')))
        {
            var prefab = prefabs.FirstOrDefault(g => g.itemProperties.itemName == f[0]);
            if (prefab == null) continue;
            var pos = new Vector3(float.Parse(f[1], CultureInfo.InvariantCulture), float.Parse(f[2], CultureInfo.InvariantCulture), float.Parse(f[3], CultureInfo.InvariantCulture));
            var item = SpawnPrefab(prefab.gameObject, pos).GetComponent<GrabbableObject>();
            item.SetScrapValue(int.Parse(f[4]));
            refs.Add(item.NetworkObject);
            values.Add(item.scrapValue);
            if (item.itemProperties.saveItemVariable) item.LoadItemSaveData(int.Parse(f[5]));
        }
        RoundManager.Instance.SyncScrapValuesClientRpc(refs.ToArray(), values.ToArray());
        Debug.Log($"Loaded {refs.Count} items from {path}.");
    }
}

public class RoundManager
{
    public static RoundManager Instance;
    public SelectableLevel currentLevel;

    // A handful of scrap drawn by the moon's weights, on the floor, each valued from the item's
    // min/max value at the game's 0.4 scale.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnScrapInLevel()
    {
        var pool = currentLevel.spawnableScrap.Where(s => s.rarity > 0).ToList();
        int total = pool.Sum(s => s.rarity);
        var refs = new List<NetworkObjectReference>();
        var values = new List<int>();
        // Always at most six items here, on open ground; the game draws the count between the
        // level's minScrap and maxScrap.
        for (int n = 0; n < 6 && total > 0; n++)
        {
            int roll = UnityEngine.Random.Range(0, total);
            var item = pool.First(s => (roll -= s.rarity) < 0).spawnableItem;
            var pos = new Vector3(UnityEngine.Random.Range(-8f, 8f), item.verticalOffset, UnityEngine.Random.Range(10f, 25f));
            var g = StartOfRound.SpawnPrefab(item.spawnPrefab, pos).GetComponent<GrabbableObject>();
            g.SetScrapValue(Mathf.RoundToInt(UnityEngine.Random.Range(item.minValue, item.maxValue) * 0.4f));
            refs.Add(g.NetworkObject);
            values.Add(g.scrapValue);
            Debug.Log($"Scrap: {item.itemName} ${g.scrapValue} at {pos}.");
        }
        SyncScrapValuesClientRpc(refs.ToArray(), values.ToArray());
    }

    /// <summary>
    /// Here a plain method that sets the values at once and, on the host, relays them as the
    /// Game.Values message; in the game it is a Netcode client RPC that runs on every client.
    /// </summary>
    public void SyncScrapValuesClientRpc(NetworkObjectReference[] spawnedScrap, int[] allScrapValue)
    {
        for (int i = 0; i < spawnedScrap.Length; i++)
            if (spawnedScrap[i].TryGet(out var no)) no.GetComponent<GrabbableObject>()?.SetScrapValue(allScrapValue[i]);
        if (NetworkManager.Singleton.IsServer)
            GameSync.Send("Game.Values", w =>
            {
                int n = spawnedScrap.Length;
                w.WriteValueSafe(in n);
                for (int i = 0; i < n; i++) { ulong id = spawnedScrap[i].NetworkObjectId; w.WriteValueSafe(in id); w.WriteValueSafe(in allScrapValue[i]); }
            });
    }
}

// The game's own replication: grabs, drops and throws, player moves, walls and scrap values. A
// client tells the host, which applies it and passes it on to the other clients.
internal static class GameSync
{
    static readonly string[] Names = { "Game.Join", "Game.Grab", "Game.Drop", "Game.Player", "Game.Values", "Game.Wall" };

    static NetworkManager Nm => NetworkManager.Singleton;

    internal static void Send(string name, Action<FastBufferWriter> write, ulong except = ulong.MaxValue)
    {
        if (Nm == null || !Nm.IsListening) return;
        var w = new FastBufferWriter(256, Unity.Collections.Allocator.Temp, 4096);
        write(w);
        foreach (var id in Nm.IsServer ? Nm.ConnectedClientsIds.Where(id => id != 0 && id != except).ToList() : new List<ulong> { 0 })
            Nm.CustomMessagingManager.SendNamedMessage(name, id, w);
    }

    static GrabbableObject Item(ulong id) =>
        Nm.SpawnManager.SpawnedObjects.TryGetValue(id, out var no) ? no.GetComponent<GrabbableObject>() : null;

    static PlayerControllerB Player(ulong id) => StartOfRound.Instance.allPlayerScripts[(int)id];

    internal static void SendGrab(GrabbableObject item, PlayerControllerB p, ulong except = ulong.MaxValue) =>
        Send("Game.Grab", w => { ulong id = item.NetworkObjectId; w.WriteValueSafe(in id); w.WriteValueSafe(in p.playerClientId); }, except);

    internal static void SendDrop(GrabbableObject item, PlayerControllerB p, Vector3 target, bool onCounter, ulong except = ulong.MaxValue) =>
        Send("Game.Drop", w =>
        {
            ulong id = item.NetworkObjectId;
            w.WriteValueSafe(in id); w.WriteValueSafe(in p.playerClientId); w.WriteValueSafe(in target); w.WriteValueSafe(in onCounter);
        }, except);

    internal static void SendPlayer(PlayerControllerB p, ulong except = ulong.MaxValue) =>
        Send("Game.Player", w =>
        {
            var pos = p.transform.position;
            float yaw = p.transform.eulerAngles.y;
            w.WriteValueSafe(in p.playerClientId); w.WriteValueSafe(in pos); w.WriteValueSafe(in yaw);
            w.WriteValueSafe(in p.health); w.WriteValueSafe(in p.isPlayerDead);
        }, except);

    internal static void Register()
    {
        var c = Nm.CustomMessagingManager;
        // A player who joins late is sent the scrap values and where everyone stands.
        c.RegisterNamedMessageHandler("Game.Join", (from, r) =>
        {
            var items = StartOfRound.Items();
            RoundManager.Instance.SyncScrapValuesClientRpc(items.Select(g => (NetworkObjectReference)g.NetworkObject).ToArray(), items.Select(g => g.scrapValue).ToArray());
            foreach (var p in StartOfRound.Instance.allPlayerScripts) SendPlayer(p);
        });
        if (!Nm.IsServer) Send("Game.Join", w => { });
        c.RegisterNamedMessageHandler("Game.Grab", (from, r) =>
        {
            r.ReadValueSafe(out ulong id); r.ReadValueSafe(out ulong who);
            var item = Item(id);
            if (item != null && Player(who).Take(item) && Nm.IsServer) SendGrab(item, Player(who), from);
        });
        c.RegisterNamedMessageHandler("Game.Drop", (from, r) =>
        {
            r.ReadValueSafe(out ulong id); r.ReadValueSafe(out ulong who); r.ReadValueSafe(out Vector3 target); r.ReadValueSafe(out bool onCounter);
            var item = Item(id);
            if (item == null) return;
            Player(who).Release(item, target, onCounter);
            if (Nm.IsServer) SendDrop(item, Player(who), target, onCounter, from);
        });
        c.RegisterNamedMessageHandler("Game.Player", (from, r) =>
        {
            r.ReadValueSafe(out ulong who); r.ReadValueSafe(out Vector3 pos); r.ReadValueSafe(out float yaw);
            var p = Player(who);
            p.transform.position = pos;
            p.transform.rotation = Quaternion.Euler(0, yaw, 0);
            r.ReadValueSafe(out p.health); r.ReadValueSafe(out p.isPlayerDead);
            if (Nm.IsServer) SendPlayer(p, from);
        });
        c.RegisterNamedMessageHandler("Game.Values", (from, r) =>
        {
            r.ReadValueSafe(out int n);
            for (int i = 0; i < n; i++) { r.ReadValueSafe(out ulong id); r.ReadValueSafe(out int v); Item(id)?.SetScrapValue(v); }
        });
        c.RegisterNamedMessageHandler("Game.Wall", (from, r) =>
        {
            var f = new float[4];
            for (int i = 0; i < 4; i++) r.ReadValueSafe(out f[i]);
            StartOfRound.Instance.AddWall(f[0], f[1], f[2], f[3]);
        });
    }

    internal static void Unregister()
    {
        foreach (var n in Names) Nm?.CustomMessagingManager?.UnregisterNamedMessageHandler(n);
    }
}
