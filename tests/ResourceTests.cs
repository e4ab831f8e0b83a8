/*
 * Tests the asset and sound-bank code of NorleNex.Assets, reaching its non-public static methods
 * by reflection. One test checks loading at start and that three voice events play their own
 * source ids. Others build WAV bytes with Wav and convert them with BuildWwisePcmWemFromWav. The
 * rest splice WEM bytes into the embedded Sora.bnk with MergeCustomVoicesIntoSoraBank and walk the
 * result with Sections and Hirc. A null result from either method is the refusal checked for bad
 * input.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Xunit;

namespace PlayableSora.Tests
{
    public class ResourceTests
    {
        private static readonly Type A = typeof(NorleNex.Assets);

        /// <summary>
        /// Finds only non-public static methods. If the name is wrong, GetMethod returns null and
        /// the call throws NullReferenceException.
        /// </summary>
        private static object Call(string name, params object[] args) =>
            A.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);

        /// <summary>
        /// BitConverter uses the machine's byte order, which matches the little-endian RIFF and
        /// bank fields on little-endian hosts.
        /// </summary>
        private static uint U32(byte[] d, int at) => BitConverter.ToUInt32(d, at);

        [Fact]
        public void StartLoadsAssetsAndRegistersTheMergedBankWithThreePlayableVoices()
        {
            Game.Start();

            Assert.NotNull(NorleNex.Assets.MainAssetBundle);
            Assert.NotNull(NorleNex.Assets.ManaBarCanvas);
            Assert.Equal("FiragaIcon", NorleNex.Assets.FiragaIcon.name);
            Assert.NotNull(NorleNex.Assets.AntiSoraBody0Tex);
            Assert.Single(AkSoundEngine.banks);

            // Each voice event must play exactly its own source. The playing id is stopped and its
            // posted entry removed so the shared records stay clean for later tests.
            var voices = new[] { (Sounds.FIRAGA, 1369501969u), (Sounds.CURAGA, 1369502225u), (Sounds.BLIZZAGA, 1369502481u) };
            foreach ((uint e, uint source) in voices)
            {
                uint id = AkSoundEngine.PostEvent(e, Game.Manager);
                Assert.NotEqual(0u, id);
                Assert.Equal(new[] { source }, AkSoundEngine.playing[id].sources);
                AkSoundEngine.StopPlayingID(id);
                AkSoundEngine.posted.RemoveAll(p => p.playingId == id);
            }
        }

        /// <summary>
        /// Writes a minimal 16-bit, 22050 Hz WAV. The RIFF size is left 0, followed by a 16-byte
        /// fmt chunk and an optional LIST chunk. The LIST chunk's odd declared length is followed
        /// by odd + 1 bytes, which covers the pad byte RIFF needs after an odd-sized chunk. Last
        /// comes a data chunk holding bytes 1..data.
        /// </summary>
        private static byte[] Wav(int channels = 1, int format = 1, int data = 6, int odd = 0, string riff = "RIFF")
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(Encoding.ASCII.GetBytes(riff));
            w.Write(0);
            w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            w.Write(16);
            w.Write((ushort)format);
            w.Write((ushort)channels);
            w.Write(22050);
            // Byte rate is rate × 2 × channels, and block align is 2 × channels.
            w.Write(22050 * 2 * channels);
            w.Write((ushort)(2 * channels));
            w.Write((ushort)16);
            if (odd > 0)
            {
                w.Write(Encoding.ASCII.GetBytes("LIST"));
                w.Write(odd);
                w.Write(Enumerable.Repeat((byte)0x64, odd + 1).ToArray());
            }
            w.Write(Encoding.ASCII.GetBytes("data"));
            w.Write(data);
            w.Write(Enumerable.Range(1, data).Select(i => (byte)i).ToArray());
            return ms.ToArray();
        }

        private static byte[] Wem(byte[] wav)
        {
            var args = new object[] { wav, null, null, null };
            // Only the returned bytes are checked, and the three trailing arguments are passed as
            // null.
            return (byte[])Call("BuildWwisePcmWemFromWav", args);
        }

        [Theory]
        [InlineData(2, 0, 0x3102u)]
        [InlineData(1, 7, 0x4101u)]
        public void WavBecomesAPcmWemWithTheChannelConfigOfItsLayout(int channels, int oddChunk, uint config)
        {
            // The 74 bytes are a 12-byte RIFF header, fmt at 12–43 with a 24-byte body, a 12-byte
            // JUNK chunk at 44, a data header at 56 and 10 data bytes at 64, so the RIFF size is
            // 74 − 8 = 66. The LIST chunk is not carried over, since both rows give the same
            // length.
            byte[] wem = Wem(Wav(channels, data: 10, odd: oddChunk));

            Assert.Equal(74, wem.Length);
            Assert.Equal("RIFF", Encoding.ASCII.GetString(wem, 0, 4));
            Assert.Equal(66u, U32(wem, 4));
            Assert.Equal("WAVEfmt ", Encoding.ASCII.GetString(wem, 8, 8));
            // The seven words are the fmt size, format tag 0xFFFE with the channel count in the
            // high half, rate, byte rate, block align with 16 bits in the high half, 6, and the
            // channel config of the row.
            Assert.Equal(new uint[] { 24, 0xFFFEu | (uint)channels << 16, 22050, 22050u * 2 * (uint)channels, (uint)(2 * channels) | 16u << 16, 6, config },
                Enumerable.Range(0, 7).Select(i => U32(wem, 16 + 4 * i)));
            Assert.Equal("JUNK", Encoding.ASCII.GetString(wem, 44, 4));
            Assert.Equal("data", Encoding.ASCII.GetString(wem, 56, 4));
            Assert.Equal(10u, U32(wem, 60));
            Assert.Equal(Enumerable.Range(1, 10).Select(i => (byte)i), wem.Skip(64));
        }

        [Theory]
        [InlineData("not RIFF")]
        [InlineData("not PCM")]
        public void WavThatIsNot16BitPcmWithDataIsRefused(string fault)
        {
            // A RIFX header or a format tag of 3 instead of 1 must make the converter return null.
            Assert.Null(Wem(fault == "not RIFF" ? Wav(riff: "RIFX") : Wav(format: 3)));
        }

        private static byte[] Bank()
        {
            using Stream s = A.Assembly.GetManifestResourceStream("PlayableSora.Sora.bnk");
            var ms = new MemoryStream();
            s.CopyTo(ms);
            return ms.ToArray();
        }

        private static List<(string Tag, int At, int Len)> Sections(byte[] d)
        {
            var list = new List<(string, int, int)>();
            // Each step skips an 8-byte header plus the stated length, and the walk stops once
            // fewer than 8 bytes are left. For example, a chunk at 0 with length 24 yields (tag,
            // 8, 24) and the next header is read at 32.
            for (int p = 0; p + 8 <= d.Length; p += 8 + BitConverter.ToInt32(d, p + 4))
            {
                list.Add((Encoding.ASCII.GetString(d, p, 4), p + 8, BitConverter.ToInt32(d, p + 4)));
            }
            return list;
        }

        // id -> (type, body offset); also checks that the count's objects fill the section exactly.
        private static Dictionary<uint, (byte Type, int At)> Hirc(byte[] d)
        {
            var h = Sections(d).Single(s => s.Tag == "HIRC");
            var objects = new Dictionary<uint, (byte, int)>();
            // The HIRC body starts with a 32-bit object count, and the objects follow it.
            int p = h.At + 4;
            // Each object is a type byte, a 32-bit size, then size bytes starting with its id, so
            // the next object begins 5 + size bytes later.
            for (uint i = 0; i < U32(d, h.At); i++, p += 5 + BitConverter.ToInt32(d, p + 1))
            {
                // At points at the id, so callers add offsets from there. A repeated id keeps only
                // its last object.
                objects[U32(d, p + 5)] = (d[p], p + 5);
            }
            Assert.Equal(h.At + h.Len, p);
            return objects;
        }

        private static byte[] Merge(byte[] bank, params byte[][] wems)
        {
            // Fills a List of the private CustomVoiceEntry type. Voice i gets source 10+i, sound
            // 100+i, action 200+i and event 300+i, so the test can find each one in DIDX and HIRC.
            Type entry = A.GetNestedType("CustomVoiceEntry", BindingFlags.NonPublic);
            var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(entry));
            for (uint i = 0; i < wems.Length; i++)
            {
                object voice = Activator.CreateInstance(entry);
                foreach ((string field, object value) in new[] { ("SourceId", 10 + i), ("SoundId", 100 + i), ("ActionId", 200 + i), ("EventId", 300 + i), ("WemBytes", (object)wems[i]) })
                {
                    entry.GetField(field).SetValue(voice, value);
                }
                list.Add(voice);
            }
            return (byte[])Call("MergeCustomVoicesIntoSoraBank", bank, list);
        }

        [Fact]
        public void MergeAppendsAlignedSourcesSortedAndAChainPerVoice()
        {
            byte[] bank = Bank();
            // Lengths of 37 and 50 are not multiples of 16, so placing each source on a 16-byte
            // boundary needs padding.
            byte[][] wems = { Enumerable.Repeat((byte)1, 37).ToArray(), Enumerable.Repeat((byte)2, 50).ToArray() };
            byte[] merged = Merge(bank, wems);

            var s = Sections(merged);
            // Section order is kept, the new DATA body starts 16-aligned, and the old DATA bytes
            // remain an exact prefix of it.
            Assert.Equal(new[] { "BKHD", "DIDX", "DATA", "HIRC" }, s.Select(x => x.Tag));
            var oldData = Sections(bank).Single(x => x.Tag == "DATA");
            var data = s[2];
            Assert.Equal(0, data.At % 16);
            Assert.True(merged.AsSpan(data.At, oldData.Len).SequenceEqual(bank.AsSpan(oldData.At, oldData.Len)));

            // DIDX is a run of 12-byte entries (id, offset, size). They must be sorted by id and
            // keep every original entry unchanged.
            var didx = Enumerable.Range(0, s[1].Len / 12).Select(i => (Id: U32(merged, s[1].At + 12 * i), Off: U32(merged, s[1].At + 12 * i + 4), Size: U32(merged, s[1].At + 12 * i + 8))).ToList();
            Assert.Equal(didx.Select(e => e.Id).OrderBy(id => id), didx.Select(e => e.Id));
            var oldDidx = Sections(bank).Single(x => x.Tag == "DIDX");
            for (int i = 0; i < oldDidx.Len; i += 12)
            {
                Assert.Contains((U32(bank, oldDidx.At + i), U32(bank, oldDidx.At + i + 4), U32(bank, oldDidx.At + i + 8)), didx);
            }

            var hirc = Hirc(merged);
            // Each voice adds a sound, an action and an event, so two voices add six objects.
            Assert.Equal(Hirc(bank).Count + 6, hirc.Count);
            for (uint i = 0; i < 2; i++)
            {
                var source = didx.Single(e => e.Id == 10 + i);
                Assert.Equal(0u, source.Off % 16);
                Assert.Equal(wems[i], merged.Skip(data.At + (int)source.Off).Take((int)source.Size));
                var (sound, action, ev) = (hirc[100 + i], hirc[200 + i], hirc[300 + i]);
                // A sound (type 2) holds its source id 9 bytes after its own id and the WEM length
                // at 13. An action (type 3) names the sound at 6, and an event (type 4) names the
                // action at 5.
                Assert.Equal(((byte)2, 10 + i, (uint)wems[i].Length), (sound.Type, U32(merged, sound.At + 9), U32(merged, sound.At + 13)));
                Assert.Equal(((byte)3, 100 + i), (action.Type, U32(merged, action.At + 6)));
                Assert.Equal(((byte)4, 200 + i), (ev.Type, U32(merged, ev.At + 5)));
            }
        }

        [Theory]
        [InlineData("DATA")]
        [InlineData("event")]
        [InlineData("action")]
        [InlineData("sound")]
        public void MergeGivesUpWithoutASectionOrTheMagnetChain(string missing)
        {
            byte[] bank = Bank();
            var section = Sections(bank).FirstOrDefault(x => x.Tag == missing);
            // A section row hides that section by renaming its tag to JUNK.
            if (section.Tag != null)
            {
                Encoding.ASCII.GetBytes("JUNK").CopyTo(bank, section.At - 8);
            }
            else
            {
                var hirc = Hirc(bank);
                uint id = Sounds.MAGNET;
                // Otherwise the MAGNET chain is followed for step links. Reading at At+5 moves
                // from the event to its action, and At+6 moves from the action to its sound.
                for (int step = Array.IndexOf(new[] { "event", "action", "sound" }, missing), k = 0; k < step; k++)
                {
                    id = U32(bank, hirc[id].At + 5 + k);
                }
                // Overwriting that object's own id removes it from lookup, which breaks the chain
                // at that link.
                BitConverter.GetBytes(0xFFFFFFFFu).CopyTo(bank, hirc[id].At);
            }
            // Merge must return null rather than produce a partial bank.
            Assert.Null(Merge(bank, new byte[8]));
        }
    }
}
