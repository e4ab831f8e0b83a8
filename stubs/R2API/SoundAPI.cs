// Stand-in for R2API's SoundAPI: each bank added is handed at once to the Wwise stand-in, which reads it or refuses it.
namespace R2API
{
    public static class SoundAPI
    {
        public static class SoundBanks
        {
            public static uint Add(byte[] bank) => AkSoundEngine.LoadBank(bank);
        }
    }
}
