/*
 * Copies one moon's settings out of its MoonConfig entries into plain fields, giving a snapshot of
 * its name, rarity, cooldown range and gold multiplier values.
 */
namespace RansomLC
{
    public class MoonInstance
    {
        public string name;
        public int rarity;
        public int cooldownMin;
        public int cooldownMax;
        public float goldMultiplier;

        public MoonInstance(MoonConfig cfg)
        {
            name = cfg.moon;
            rarity = cfg.Rarity.Value;
            cooldownMin = cfg.CooldownMin.Value;
            cooldownMax = cfg.CooldownMax.Value;
            goldMultiplier = cfg.GoldMultiplier.Value;
        }
    }
}
