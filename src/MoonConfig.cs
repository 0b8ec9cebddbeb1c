/*
 * Binds four per-moon BepInEx settings for one SelectableLevel in a config section named after its
 * planet, and keeps the entries together with that planet name.
 */
using BepInEx.Configuration;

namespace RansomLC
{
    public class MoonConfig
    {
        public string moon;
        public ConfigEntry<int> Rarity;
        public ConfigEntry<int> CooldownMin;
        public ConfigEntry<int> CooldownMax;
        public ConfigEntry<float> GoldMultiplier;

        public MoonConfig(ConfigFile config, SelectableLevel level)
        {
            // Rarity is limited to 1 through 100 by its acceptable range; 1 means always, and
            // larger values are described as a one in Rarity chance.
            Rarity = config.Bind(level.PlanetName, "Rarity", 1,
                new ConfigDescription("Spawn rarity for " + level.PlanetName +
                    ".\n1: Always spawns;\nBigger than 1: Chance 1/Value", new AcceptableValueRange<int>(1, 100)));

            // Each cooldown bound accepts 0 to 540 seconds on its own, so nothing here keeps the
            // minimum below the maximum.
            CooldownMin = config.Bind(level.PlanetName, "Cooldown minimum", 50,
                new ConfigDescription("Cooldown minimum for " + level.PlanetName +
                    ".\nMinimum time for ransom to attack player\n (Specified in seconds)", new AcceptableValueRange<int>(0, 540)));

            CooldownMax = config.Bind(level.PlanetName, "Cooldown maximum", 100,
                new ConfigDescription("Cooldown maximum for " + level.PlanetName +
                    ".\nMaximum time for ransom to attack player (Specified in seconds)", new AcceptableValueRange<int>(0, 540)));

            // The default is copied from the level's factorySizeMultiplier, and unlike the other
            // entries no acceptable range is set.
            GoldMultiplier = config.Bind(level.PlanetName, "Gold multiplier", level.factorySizeMultiplier,
                new ConfigDescription("Gold multiplier for " + level.PlanetName +
                    ".\nMaximum time for ransom to attack player (Specified in seconds)"));

            moon = level.PlanetName;
        }
    }
}
