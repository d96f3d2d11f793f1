/*
 * Builds the Hot Potato tab in the menu: five settings, four test buttons and thirteen tuning
 * settings, the tuning ones registered inside a callback. Each button pairs a DebugTools action
 * with a DebugTools check, and each check returns a reason string when the action can't run.
 */
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;

namespace HotPotato;

// Registers the settings and test buttons with Mod Menu. Kept out of line so the
// Mod Menu types are only touched when this is actually called.
internal static class MenuHooks
{
    internal const string ModMenuGuid = "daniel.lethalcompany.modmenu";
    private const string Tab = "Hot Potato";

    /// <summary>
    /// If this call were inlined, the JIT would need the ModMenu types while compiling the caller,
    /// even when the menu is absent.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void Register()
    {
        ModMenu.MenuApi.Setting(Tab, Plugin.MonsterFlash, "Monster flash", restartRequired: true,
            description: "thrown at a monster it stuns instead");
        ModMenu.MenuApi.Setting(Tab, Plugin.Lethal, "Blast can kill", restartRequired: true);
        ModMenu.MenuApi.Setting(Tab, Plugin.PauseInShip, "Pause in ship", restartRequired: true);
        // ApplySpawnRate reads the multiplier on every SpawnScrapInLevel, so a change applies from
        // the next landing.
        ModMenu.MenuApi.Setting(Tab, Plugin.SpawnMultiplier, "Spawn rate", restartRequired: true,
            description: "x the moon weights, next landing");
        ModMenu.MenuApi.Setting(Tab, Plugin.Volume, "Volume", restartRequired: false);

        // NotInGame only needs a living player and a built prefab; the next three buttons use
        // NoneNear, which also needs a potato present.
        ModMenu.MenuApi.Button(Tab, "Spawn hot potato", DebugTools.Spawn, true, true, DebugTools.NotInGame);
        ModMenu.MenuApi.Button(Tab, "Nearest: 5 s left", DebugTools.ShortFuse, true, true, DebugTools.NoneNear);
        ModMenu.MenuApi.Button(Tab, "Nearest: blow now", DebugTools.BlowNow, true, true, DebugTools.NoneNear);
        ModMenu.MenuApi.Button(Tab, "Nearest: monster flash", DebugTools.FlashNow, true, true, DebugTools.NoneNear);

        // The settings registered in this callback are the finer fuse, value, blast and stun
        // numbers.
        ModMenu.MenuApi.Tuning(() =>
        {
            ModMenu.MenuApi.Setting(Tab, Plugin.FuseMin, "Fuse min (s)", restartRequired: true);
            ModMenu.MenuApi.Setting(Tab, Plugin.FuseMax, "Fuse max (s)", restartRequired: true);
            ModMenu.MenuApi.Setting(Tab, Plugin.HandoffSeconds, "Handoff bonus (s)", restartRequired: true);
            ModMenu.MenuApi.Setting(Tab, Plugin.FuseCap, "Fuse cap (s)", restartRequired: true);
            ModMenu.MenuApi.Setting(Tab, Plugin.HandoffValuePercent, "Handoff value %", restartRequired: true);
            ModMenu.MenuApi.Setting(Tab, Plugin.ValueCap, "Value cap (x)", restartRequired: true);
            ModMenu.MenuApi.Setting(Tab, Plugin.ExplosionDamage, "Blast damage", restartRequired: true);
            ModMenu.MenuApi.Setting(Tab, Plugin.ExplosionRadius, "Blast radius (m)", restartRequired: true);
            ModMenu.MenuApi.Setting(Tab, Plugin.MonsterRange, "Monster hit range (m)", restartRequired: true);
            ModMenu.MenuApi.Setting(Tab, Plugin.StunSeconds, "Stun (s)", restartRequired: true);
            // Spawn reads Min and Max on every press and lifts a Max below Min up to Min.
            ModMenu.MenuApi.Setting(Tab, Plugin.MinValue, "Min value", restartRequired: true, description: "restart");
            ModMenu.MenuApi.Setting(Tab, Plugin.MaxValue, "Max value", restartRequired: true, description: "restart");
            ModMenu.MenuApi.Setting(Tab, Plugin.SpawnRarity, "Spawn rarity", restartRequired: true, description: "restart");
        });
    }
}
