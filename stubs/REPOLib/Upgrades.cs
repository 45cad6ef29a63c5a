// Stand-in for the REPOLib mod's upgrade registry, which the plugin reaches by reflection. A mod
// upgrade keeps its levels in the game's stats under "playerUpgrade" + its id, as the game's own do.
using System.Collections.Generic;

namespace REPOLib.Modules
{
    public static class Upgrades
    {
        static readonly List<PlayerUpgrade> Registered = new List<PlayerUpgrade>();

        public static IReadOnlyList<PlayerUpgrade> PlayerUpgrades => Registered;

        /// <summary>Adds a mod upgrade, as a mod does when it loads.</summary>
        public static PlayerUpgrade RegisterUpgrade(string upgradeId)
        {
            var upgrade = new PlayerUpgrade(upgradeId);
            StatsManager.instance.dictionaryOfDictionaries["playerUpgrade" + upgradeId] = new Dictionary<string, int>();
            Registered.Add(upgrade);
            return upgrade;
        }
    }

    public class PlayerUpgrade
    {
        public readonly string UpgradeId;

        internal PlayerUpgrade(string upgradeId) => UpgradeId = upgradeId;

        public void SetLevel(string steamId, int level) =>
            StatsManager.instance.dictionaryOfDictionaries["playerUpgrade" + UpgradeId][steamId] = level;
    }
}
