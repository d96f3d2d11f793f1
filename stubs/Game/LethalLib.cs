// Stand-in for the scrap library: moon flags, scrap registration, and joining registered scrap
// to a moon when it is landed on.
using System;
using System.Collections.Generic;
using System.Linq;

namespace LethalLib.Modules
{
    public static class Levels
    {
        [Flags]
        public enum LevelTypes
        {
            ExperimentationLevel = 4,
            AssuranceLevel = 8,
            VowLevel = 16,
            OffenseLevel = 32,
            MarchLevel = 64,
            RendLevel = 128,
            DineLevel = 256,
            TitanLevel = 512,
            Modded = 1024,
            AdamanceLevel = 2048,
            ArtificeLevel = 4096,
            EmbrionLevel = 8192
        }
    }

    public static class Items
    {
        private static readonly List<(Item Item, Dictionary<Levels.LevelTypes, int> Levels, Dictionary<string, int> Custom)> Scrap =
            new List<(Item, Dictionary<Levels.LevelTypes, int>, Dictionary<string, int>)>();

        public static void RegisterScrap(Item item, Dictionary<Levels.LevelTypes, int> levelRarities, Dictionary<string, int> customLevelRarities)
        {
            Scrap.Add((item, levelRarities, customLevelRarities));
        }

        // Stand-in only: the game calls this when a moon is landed on.
        public static void JoinLevel(SelectableLevel level)
        {
            level.spawnableScrap ??= new List<SpawnableItemWithRarity>();
            foreach (var (item, levels, custom) in Scrap)
            {
                if (level.spawnableScrap.Any(s => s.spawnableItem == item)) continue;
                var weight = Weight(level.PlanetName, levels, custom);
                if (weight != null) level.spawnableScrap.Add(new SpawnableItemWithRarity { spawnableItem = item, rarity = weight.Value });
            }
        }

        private static int? Weight(string moon, Dictionary<Levels.LevelTypes, int> levels, Dictionary<string, int> custom)
        {
            levels ??= new Dictionary<Levels.LevelTypes, int>();
            // A moon name that parses as a flag once Level is appended, ignoring case ("vow" gives
            // VowLevel), is looked up only in the flag table and gets null there if missing;
            // custom names and then Modded apply only to names that parse as no flag.
            if (Enum.TryParse(moon + "Level", true, out Levels.LevelTypes type))
                return levels.TryGetValue(type, out var w) ? w : (int?)null;
            foreach (var kv in custom ?? new Dictionary<string, int>())
                if (string.Equals(kv.Key, moon, StringComparison.OrdinalIgnoreCase)) return kv.Value;
            return levels.TryGetValue(Levels.LevelTypes.Modded, out var m) ? m : (int?)null;
        }
    }
}
