/*
 * Holds per-chapter diamond berry progress keyed by area SID. The older map stores plain counts,
 * and the newer one also records the sprite style in each entry; the entity migrates old entries
 * into the new map.
 */
using System.Collections.Generic;

namespace Celeste.Mod.DiamondBerry;

public class DiamondBerryModuleSaveData : EverestModuleSaveData
{
    public Dictionary<string, int> DiamondBerryCount = new();

    public Dictionary<string, BerryCount> DiamondBerryCountNew = new();

    [System.Serializable]
    public struct BerryCount
    {
        public string type;

        /// <summary>
        /// The amount of berries collected
        /// </summary>
        public int count;

        public static BerryCount Increment(BerryCount old, string type = null, int amount = 1) =>
            new()
            {
                type = type ?? old.type,
                count = old.count + amount
            };
    }
}
