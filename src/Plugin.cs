/*
 * The BepInEx entry point binds every setting, applies the Harmony patches in this assembly, loads
 * the item registry and, when the optional menu plugin is installed, adds a settings tab. Settings
 * marked host are read on the host; the explosion and stun numbers are sent with each blast or
 * flash, so clients use the host's values.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace HotPotato
{
    [BepInPlugin("zenlebex.lethalcompany.hotpotato", "Hot Potato", "0.1.0")]
    [BepInDependency("evaisa.lethallib", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("zenlebex.lethalcompany.modmenu", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set first in Awake, so anything logging after that point can use it.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Applies every HarmonyPatch class in this assembly, NetPatches among them.
        /// </summary>
        private readonly Harmony _harmony = new Harmony("zenlebex.lethalcompany.hotpotato");

        // Spawning (host).
        internal static ConfigEntry<string> SpawnRarity;
        /// <summary>
        /// Range 0 to 10; 0 stops the core spawning as scrap.
        /// </summary>
        internal static ConfigEntry<float> SpawnMultiplier;
        internal static ConfigEntry<int> MinValue;
        internal static ConfigEntry<int> MaxValue;

        // Fuse and value (host).
        internal static ConfigEntry<float> FuseMin;
        internal static ConfigEntry<float> FuseMax;
        internal static ConfigEntry<float> HandoffSeconds;
        internal static ConfigEntry<float> FuseCap;
        internal static ConfigEntry<int> HandoffValuePercent;
        internal static ConfigEntry<float> ValueCap;
        internal static ConfigEntry<bool> PauseInShip;

        // The explosion.
        internal static ConfigEntry<int> ExplosionDamage;
        internal static ConfigEntry<float> ExplosionRadius;
        internal static ConfigEntry<bool> Lethal;

        // Monsters.
        internal static ConfigEntry<bool> MonsterFlash;
        internal static ConfigEntry<float> MonsterRange;
        internal static ConfigEntry<float> StunSeconds;

        internal static ConfigEntry<float> Volume;

        private void Awake()
        {
            Log = Logger;
            // Section name, key, default and description; the default is one comma-separated
            // string of moon:weight pairs.
            SpawnRarity = Config.Bind("Spawning (host)", "Spawn rarity",
                "Experimentation:10,Assurance:14,Vow:14,Offense:16,March:14," +
                "Adamance:16,Rend:20,Dine:20,Titan:22,Artifice:22,Embrion:18,Modded:14",
                "Moon:weight pairs (vanilla names, Modded, or a modded moon's name). Bigger is " +
                "more common; most vanilla scrap sits between 5 and 60. Restart to apply.");
            SpawnMultiplier = Config.Bind("Spawning (host)", "Spawn rate", 1f,
                new ConfigDescription(
                    "Multiplies every Spawn rarity weight, live (takes effect on the next landing). " +
                    "0 stops it spawning as scrap.", new AcceptableValueRange<float>(0f, 10f)));
            MinValue = Config.Bind("Spawning (host)", "Min value", 75,
                "Lowest sell value in credits, as found (before handoff bonuses). Restart to apply.");
            MaxValue = Config.Bind("Spawning (host)", "Max value", 130,
                "Highest sell value in credits, as found. Restart to apply.");

            FuseMin = Config.Bind("Fuse (host)", "Fuse min seconds", 15f,
                "The hidden fuse is a random length between min and max, set on the first grab.");
            FuseMax = Config.Bind("Fuse (host)", "Fuse max seconds", 30f, "See Fuse min seconds.");
            HandoffSeconds = Config.Bind("Fuse (host)", "Handoff bonus seconds", 5f,
                "Seconds added each time a different player takes it.");
            // Per the descriptions, handoffs add time and value only up to these caps.
            FuseCap = Config.Bind("Fuse (host)", "Fuse cap seconds", 30f,
                "Handoffs never push the time left above this.");
            HandoffValuePercent = Config.Bind("Fuse (host)", "Handoff value percent", 15,
                "Sell value added per handoff, as a percent of its found value.");
            // A multiple of the found value, so with 15 percent per handoff and a cap of 2, value
            // stops rising after about seven handoffs.
            ValueCap = Config.Bind("Fuse (host)", "Value cap", 2f,
                "Handoffs never raise the value above this multiple of its found value.");
            PauseInShip = Config.Bind("Fuse (host)", "Pause in ship", true,
                "The fuse holds while the core sits in the ship (not in a hand) or on the Company counter, and in orbit.");

            // Clamped to at least 0 by HostExplode.
            ExplosionDamage = Config.Bind("Explosion (host)", "Damage", 45,
                "Damage to a player at the core; half that at the edge of the radius.");
            // Clamped to at least 0.5 m by HostExplode.
            ExplosionRadius = Config.Bind("Explosion (host)", "Radius", 5f, "Metres. Walls block it.");
            Lethal = Config.Bind("Explosion (host)", "Can kill", false,
                "Off: the blast never takes a player below 1 health. On: it can kill, and " +
                "anyone within a metre dies.");

            MonsterFlash = Config.Bind("Monster flash (host)", "Enabled", true,
                "Thrown at a monster, the core goes off as a stun flash instead (and is gone).");
            MonsterRange = Config.Bind("Monster flash (host)", "Hit range", 2.5f,
                "Metres from a monster that counts as a hit while it flies or where it lands.");
            StunSeconds = Config.Bind("Monster flash (host)", "Stun seconds", 5f,
                "How long the flash stuns monsters.");

            // The only local setting; each player sets their own.
            Volume = Config.Bind("Local", "Volume", 1f, "Beep and blast volume for you (0-1).");

            _harmony.PatchAll(System.Reflection.Assembly.GetExecutingAssembly());
            Registry.Load();
            // The menu hook runs only when the optional plugin's id is loaded. Any exception is
            // logged as a warning and loading goes on without the tab.
            if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("zenlebex.lethalcompany.modmenu"))
            {
                try { MenuHooks.Register(); }
                catch (System.Exception e)
                {
                    Log.LogWarning("HotPotato: no F6 tab (needs ModMenu 0.3.6 or newer): " + e.GetType().Name);
                }
            }
            Log.LogInfo("Hot Potato 0.1.0 loaded.");
        }
    }
}
