/*
 * Holds the numeric Wwise event IDs passed to AkSoundEngine.PostEvent, such as the attack and
 * thunder sounds used by the secondary cast.
 */
namespace PlayableSora
{
    public static class Sounds
    {
        //Misc
        public static readonly uint LIGHT_ATTACK_RANDOM = 3950381691;
        public static readonly uint THUNDER = 186852181;
        public static readonly uint HEAVY_ATTACK_RANDOM = 3810630394;
        public static readonly uint RANDOM_HIT_SOUND = 2780232828;
        public static readonly uint RANDOM_MISS_SOUND = 891248397;
        public static readonly uint MAGNET = 4183621763;
        public static readonly uint MAGNET_SFX = 1702248368;

    }
}
