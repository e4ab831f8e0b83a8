/*
 * Holds fixed unsigned numeric IDs that other code refers to by name.
 */
using BepInEx.Configuration;
using R2API;
using UnityEngine;

namespace PlayableSora
{
    /// <summary>
    /// The values are static readonly fields rather than const, so callers read them at run time
    /// instead of copying them in at compile time.
    /// </summary>
    public static class Sounds
    {
        public static readonly uint LIGHT_ATTACK_RANDOM = 3950381691u;
        public static readonly uint THUNDER = 186852181u;
        public static readonly uint HEAVY_ATTACK_RANDOM = 3810630394u;
        public static readonly uint RANDOM_HIT_SOUND = 2780232828u;
        public static readonly uint RANDOM_MISS_SOUND = 891248397u;
        public static readonly uint MAGNET = 4183621763u;
        public static readonly uint MAGNET_SFX = 1702248368u;
        public static readonly uint FIRAGA = 1369502037u;
        public static readonly uint CURAGA = 1369502293u;
        public static readonly uint BLIZZAGA = 1369502549u;
    }
}
