/*
 * Loads the Sora assets into static fields when PopulateAssets is called. The sources are an
 * embedded AssetBundle, sprites and textures decoded from embedded PNG resources, game prefabs
 * fetched through Addressables with fallbacks, and a Firaga projectile cloned and re-tuned from
 * the Lemurian bruiser fireball. It also registers a Wwise sound bank. The embedded Sora.bnk is
 * read, and each embedded 16-bit PCM WAV is wrapped as a WEM by BuildWwisePcmWemFromWav.
 * MergeCustomVoicesIntoSoraBank then splices those WEMs into the bank and clones the MAGNET Event,
 * Action and Sound objects for each one, and a failure in that merge registers the unmodified bank
 * instead. Every asset field stays null until PopulateAssets runs, and stays null afterwards when
 * its own load fails.
 */
using R2API;
using RoR2;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2.Networking;
using UnityEngine.Networking;
using UnityEngine;
using EntityStates;
using System.IO;
using System.Reflection;
using System;
using UnityEngine.AddressableAssets;
using R2API.ContentManagement;
using RoR2.Projectile;
using AK.Wwise;
using System.Collections.Generic;

namespace NorleNex
{
    public static class Assets
    {
        /// <summary>
        /// Loaded from the embedded 'PlayableSora.ffsora' resource; PopulateAssets skips the load
        /// when this is already set, and every bundle-backed field below stays null when the
        /// resource is missing.
        /// </summary>
        public static AssetBundle MainAssetBundle = null;
        public static GameObject UltimaHitFx = null;
        public static GameObject MagnetFx = null;
        /// <summary>
        /// Used as the asset name when MagnetFx is loaded from the bundle.
        /// </summary>
        public static readonly string MagnetPrefabName = "ElectricOrb";
        /// <summary>
        /// Game prefabs fetched in PopulateAssets; FiragaProjectile is the clone built by
        /// BuildFiragaProjectile and is null when the fireball prefab could not be loaded.
        /// </summary>
        public static GameObject LightningProjectile = null;
        public static GameObject FiragaProjectile = null;
        public static GameObject CuragaHealEffect = null;
        public static GameObject BlizzagaRingEffect = null;
        public static GameObject BlizzagaCrystalEffect = null;
        public static GameObject BlizzagaImpactEffect = null;
        public static GameObject SimpleDotCrosshair = null;
        /// <summary>
        /// FiragaIcon, CuragaIcon, BlizzagaIcon and the three skin icons are decoded from embedded
        /// PNGs; the other sprites come from the bundle, and FiragaIcon falls back to ThundagaIcon
        /// when its PNG fails but the bundle loaded.
        /// </summary>
        public static Sprite ThundagaIcon = null;
        public static Sprite BlizzagaIcon = null;
        public static Sprite AttackIcon = null;
        public static Sprite DashIcon = null;
        public static Sprite FiragaIcon = null;
        public static Sprite CuragaIcon = null;
        public static Sprite MagnetIcon = null;
        public static Sprite SoraIcon = null;
        public static Sprite GlideIcon = null;
        public static Sprite S_XM_ICON = null;
        public static Sprite FinalSoraSkinIcon = null;
        public static Sprite ChristmasSoraSkinIcon = null;
        public static Sprite AntiSoraSkinIcon = null;
        /// <summary>
        /// Decoded from embedded PNGs, kept CPU-readable and marked so unused-asset unloading does
        /// not free them.
        /// </summary>
        public static Texture2D AntiSoraBody0Tex = null;
        public static Texture2D AntiSoraBody1Tex = null;
        public static Texture2D AntiSoraBody2Tex = null;
        public static Texture2D AntiSoraFaceTex = null;
        public static Texture2D AntiSoraFaceEmission = null;
        public static Texture2D AntiSoraBody4Tex = null;
        public static Texture2D AntiSoraOathTex = null;
        public static Texture2D AntiSoraOblivionTex = null;
        public static Texture2D AntiSoraSmokeTex = null;
        /// <summary>
        /// Loaded from the bundle by its full asset path rather than a short name.
        /// </summary>
        public static Material ShadowSmokeMaterial = null;
        public static GameObject ManaBarCanvas = null;
        public static Sprite ManaFillBlue = null;
        /// <summary>
        /// Read from the bundle asset named 'manaFillEmpty'.
        /// </summary>
        public static Sprite ManaFillRed = null;

        /// <summary>
        /// Clones the Lemurian bruiser fireball and retunes it into a larger, straight-flying,
        /// igniting area projectile. It returns null when neither the Addressables nor the legacy
        /// path yields the prefab. All edits are made on the clone, so the game's own prefab is
        /// left untouched.
        /// </summary>
        private static GameObject BuildFiragaProjectile()
        {
            GameObject prefab = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/LemurianBruiser/LemurianBigFireball.prefab").WaitForCompletion()
                ?? LegacyResourcesAPI.Load<GameObject>("Prefabs/Projectiles/LemurianBigFireball");

            if (prefab == null)
            {
                Debug.LogError("[PlayableSora] Failed to load LemurianBigFireball prefab for Firaga!");
                return null;
            }

            // The third argument asks R2API to register the clone for networking so it can be
            // spawned in multiplayer.
            GameObject firaga = PrefabAPI.InstantiateClone(prefab, "SoraFiragaProjectile", true);

            // Colliders on every child, inactive ones included, are tripled: a sphere of radius 1
            // becomes 3, and capsules grow in both radius and height.
            SphereCollider[] spheres = firaga.GetComponentsInChildren<SphereCollider>(true);
            for (int i = 0; i < spheres.Length; i++)
            {
                spheres[i].radius *= 3f;
            }

            CapsuleCollider[] capsules = firaga.GetComponentsInChildren<CapsuleCollider>(true);
            for (int i = 0; i < capsules.Length; i++)
            {
                capsules[i].radius *= 3f;
                capsules[i].height *= 3f;
            }

            BoxCollider[] boxes = firaga.GetComponentsInChildren<BoxCollider>(true);
            for (int i = 0; i < boxes.Length; i++)
            {
                boxes[i].size *= 3f;
            }

            // Gravity and drag are cleared so the projectile holds a straight line at constant
            // speed.
            Rigidbody rigidbody = firaga.GetComponent<Rigidbody>();
            if (rigidbody != null)
            {
                rigidbody.useGravity = false;
                rigidbody.drag = 0f;
            }

            AntiGravityForce antiGravity = firaga.GetComponent<AntiGravityForce>();
            if (antiGravity != null)
            {
                antiGravity.antiGravityCoefficient = 1f;
            }

            // 65 units per second over a 6-second lifetime caps travel at 65 × 6 = 390 units;
            // oscillation is off so the path does not wobble.
            ProjectileSimple simple = firaga.GetComponent<ProjectileSimple>();
            if (simple != null)
            {
                simple.desiredForwardSpeed = 65f;
                simple.lifetime = 6f;
                simple.updateAfterFiring = true;
                simple.oscillate = false;
            }

            ProjectileController controller = firaga.GetComponent<ProjectileController>();
            if (controller != null)
            {
                // Prediction lets the firing client show the projectile before the server copy
                // arrives.
                controller.allowPrediction = true;
                controller.procCoefficient = 1f;

                // If the ghost prefab is missing, the original visuals stay in place. The ghost
                // clone is not network-registered, unlike the projectile itself.
                GameObject ghostPrefab = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/LemurianBruiser/MegaFireballGhost.prefab").WaitForCompletion();
                if (ghostPrefab != null)
                {
                    GameObject fireGhost = PrefabAPI.InstantiateClone(ghostPrefab, "SoraFiragaGhost", false);
                    fireGhost.transform.localScale *= 5f;

                    // Hierarchy scaling makes each particle system follow the 5x transform scale;
                    // otherwise particles would keep their original size inside the larger ghost.
                    ParticleSystem[] particles = fireGhost.GetComponentsInChildren<ParticleSystem>(true);
                    for (int i = 0; i < particles.Length; i++)
                    {
                        ParticleSystem.MainModule main = particles[i].main;
                        main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                    }

                    controller.ghostPrefabAddress = new UnityEngine.AddressableAssets.AssetReferenceT<GameObject>("");
                    controller.ghostPrefab = fireGhost;
                }
            }

            // DestroyImmediate is used because this is a prefab rather than a live scene object;
            // the component is removed at once, before the explosion component is looked up below.
            ProjectileSingleTargetImpact singleTarget = firaga.GetComponent<ProjectileSingleTargetImpact>();
            if (singleTarget != null)
            {
                UnityEngine.Object.DestroyImmediate(singleTarget);
            }

            // An existing explosion component is reused or a new one is added; either way each
            // setting below overwrites the base prefab's value.
            ProjectileImpactExplosion explosion = firaga.GetComponent<ProjectileImpactExplosion>();
            if (explosion == null)
            {
                explosion = firaga.AddComponent<ProjectileImpactExplosion>();
            }

            // The projectile explodes on the first enemy or world contact with no post-impact
            // delay, or when the 6-second lifetime ends. The 18-unit blast uses SweetSpot falloff,
            // never hits the shooter and spawns no child projectiles.
            explosion.destroyOnEnemy = true;
            explosion.destroyOnWorld = true;
            explosion.impactOnWorld = true;
            explosion.timerAfterImpact = false;
            explosion.lifetime = 6f;
            explosion.lifetimeAfterImpact = 0f;
            explosion.blastRadius = 18f;
            explosion.blastDamageCoefficient = 1f;
            explosion.blastProcCoefficient = 1f;
            explosion.falloffModel = BlastAttack.FalloffModel.SweetSpot;
            explosion.blastAttackerFiltering = AttackerFiltering.NeverHitSelf;
            explosion.fireChildren = false;
            explosion.preserveExplosionScale = false;

            // When the VFX loads, it always replaces the impact effect, but an explosion effect
            // already present on the base component is kept.
            GameObject explosionFx = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/LemurianBruiser/OmniExplosionVFXLemurianBruiserFireballImpact.prefab").WaitForCompletion();
            if (explosionFx != null)
            {
                explosion.impactEffect = explosionFx;
                if (explosion.explosionEffect == null)
                {
                    explosion.explosionEffect = explosionFx;
                }
            }

            ProjectileDamage damage = firaga.GetComponent<ProjectileDamage>();
            if (damage == null)
            {
                damage = firaga.AddComponent<ProjectileDamage>();
            }

            // Hits ignite the target and are attributed to the Utility damage source.
            damage.damageType = new DamageTypeCombo
            {
                damageType = DamageType.IgniteOnHit,
                damageTypeExtended = DamageTypeExtended.Generic,
                damageSource = DamageSource.Utility
            };

            return firaga;
        }

        /// <summary>
        /// Reads a manifest resource from this assembly and decodes it into a new texture. When the
        /// name does not match, it logs every resource name present and returns null. When decoding
        /// fails, it destroys the half-built texture and returns null.
        /// </summary>
        private static Texture2D LoadEmbeddedTexture(string resourceName, string textureName)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    string available = string.Join(", ", assembly.GetManifestResourceNames());
                    Debug.LogError($"[PlayableSora] Embedded texture resource '{resourceName}' not found! Available resources: {available}");
                    return null;
                }

                using (MemoryStream ms = new MemoryStream())
                {
                    stream.CopyTo(ms);
                    byte[] bytes = ms.ToArray();

                    // The 2x2 size is a placeholder that LoadImage replaces with the image's real
                    // dimensions. DontUnloadUnusedAsset stops Resources.UnloadUnusedAssets from
                    // freeing a texture that no scene object references.
                    Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    texture.name = textureName;
                    texture.wrapMode = TextureWrapMode.Clamp;
                    texture.filterMode = FilterMode.Bilinear;
                    texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    // Passing false for markNonReadable keeps a CPU copy of the pixels, so the
                    // texture stays readable after upload.
                    if (!ImageConversion.LoadImage(texture, bytes, false))
                    {
                        Debug.LogError($"[PlayableSora] ImageConversion.LoadImage failed for embedded resource '{resourceName}' ({bytes.Length} bytes)!");
                        UnityEngine.Object.Destroy(texture);
                        return null;
                    }

                    Debug.Log($"[PlayableSora] Loaded custom embedded texture '{textureName}' ({texture.width}x{texture.height}) from '{resourceName}'.");
                    return texture;
                }
            }
        }

        /// <summary>
        /// Wraps the whole embedded texture in a sprite with a centred pivot, and names the texture
        /// after the sprite plus 'Tex'. A null texture returns null. At the default 100 pixels per
        /// unit, a 256x256 image spans 2.56 world units.
        /// </summary>
        private static Sprite LoadEmbeddedSprite(string resourceName, string spriteName, float pixelsPerUnit = 100f)
        {
            Texture2D texture = LoadEmbeddedTexture(resourceName, spriteName + "Tex");
            if (texture == null)
            {
                return null;
            }

            Sprite sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), pixelsPerUnit, 0u, SpriteMeshType.FullRect);
            sprite.name = spriteName;
            sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
            Debug.Log($"[PlayableSora] Loaded custom embedded sprite '{spriteName}' ({texture.width}x{texture.height}, ppu={pixelsPerUnit}) from '{resourceName}'.");
            return sprite;
        }

        // Wraps 16-bit PCM from a standard WAV file into a Wwise PCM WEM (WAVE_FORMAT_EXTENSIBLE header, JUNK chunk, data chunk).
        private static byte[] BuildWwisePcmWemFromWav(byte[] wavBytes, out ushort channels, out uint sampleRate, out int pcmLength)
        {
            // The outputs are zeroed first so every early return leaves them defined; pcmLength is
            // set only once the data has been accepted.
            channels = 0;
            sampleRate = 0u;
            pcmLength = 0;

            // Rejects anything shorter than the 44-byte minimal WAV header or lacking the RIFF and
            // WAVE tags at bytes 0 and 8.
            if (wavBytes == null || wavBytes.Length < 44
                || wavBytes[0] != (byte)'R' || wavBytes[1] != (byte)'I' || wavBytes[2] != (byte)'F' || wavBytes[3] != (byte)'F'
                || wavBytes[8] != (byte)'W' || wavBytes[9] != (byte)'A' || wavBytes[10] != (byte)'V' || wavBytes[11] != (byte)'E')
            {
                Debug.LogError("[PlayableSora] Embedded Fire.wav is not a valid RIFF WAVE file!");
                return null;
            }

            ushort audioFormat = 0;
            ushort bitsPerSample = 0;
            byte[] pcmData = null;

            // Chunks are walked from byte 12, just past the RIFF header. A negative length, or one
            // that runs past the end, stops the walk and keeps whatever was read so far.
            int offset = 12;
            while (offset + 8 <= wavBytes.Length)
            {
                string tag = System.Text.Encoding.ASCII.GetString(wavBytes, offset, 4);
                int len = System.BitConverter.ToInt32(wavBytes, offset + 4);
                int dataOffset = offset + 8;
                if (len < 0 || dataOffset + len > wavBytes.Length)
                {
                    break;
                }

                // The fmt chunk gives the format tag, channel count, sample rate and bits per
                // sample at body offsets 0, 2, 4 and 14. A later duplicate fmt chunk overwrites
                // these values, and a later data chunk replaces the PCM buffer.
                if (tag == "fmt " && len >= 16)
                {
                    audioFormat = System.BitConverter.ToUInt16(wavBytes, dataOffset);
                    channels = System.BitConverter.ToUInt16(wavBytes, dataOffset + 2);
                    sampleRate = System.BitConverter.ToUInt32(wavBytes, dataOffset + 4);
                    bitsPerSample = System.BitConverter.ToUInt16(wavBytes, dataOffset + 14);
                }
                else if (tag == "data")
                {
                    pcmData = new byte[len];
                    System.Buffer.BlockCopy(wavBytes, dataOffset, pcmData, 0, len);
                }

                // RIFF pads odd-length chunks with one byte, so a 17-byte chunk advances the
                // offset by 8 + 17 + 1 = 26.
                offset = dataOffset + len + (len & 1);
            }

            // Only uncompressed PCM (format 1) at 16 bits is accepted, because the header written
            // below always declares 16-bit samples.
            if (audioFormat != 1 || bitsPerSample != 16 || channels == 0 || sampleRate == 0u || pcmData == null || pcmData.Length == 0)
            {
                Debug.LogError($"[PlayableSora] Unsupported Fire.wav format (fmt={audioFormat}, ch={channels}, sr={sampleRate}, bps={bitsPerSample}, dataLen={(pcmData != null ? pcmData.Length : 0)})!");
                return null;
            }

            pcmLength = pcmData.Length;
            // The output is a fixed 64-byte header plus the PCM: 12 bytes for RIFF, size and WAVE;
            // 32 for the fmt chunk; 12 for JUNK; and 8 for the data chunk header. The MemoryStream
            // wraps this exact array, so the writes must fill it exactly.
            byte[] wemBytes = new byte[64 + pcmData.Length];

            using (MemoryStream ms = new MemoryStream(wemBytes))
            using (BinaryWriter bw = new BinaryWriter(ms, System.Text.Encoding.ASCII))
            {
                // Block align and byte rate assume 2 bytes per sample: stereo at 48000 Hz gives
                // blockAlign 4 and byteRate 192000. Every channel count other than 1 gets the
                // second channel-configuration value.
                ushort blockAlign = (ushort)(channels * 2);
                uint byteRate = sampleRate * blockAlign;
                uint channelConfig = channels == 1 ? 0x4101u : 0x3102u;

                bw.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
                // The RIFF size counts everything after this field: the total of 64 + n bytes
                // minus 8.
                bw.Write((uint)(56 + pcmData.Length));
                bw.Write(System.Text.Encoding.ASCII.GetBytes("WAVE"));

                bw.Write(System.Text.Encoding.ASCII.GetBytes("fmt "));
                // The fmt body is 24 bytes. It holds format tag 0xFFFE, channels, rate, byte rate,
                // block align and 16 bits per sample, then an extension size of 6 that covers the
                // zero ushort and the 4-byte channel configuration that follow.
                bw.Write(24u);
                bw.Write((ushort)0xFFFE);
                bw.Write(channels);
                bw.Write(sampleRate);
                bw.Write(byteRate);
                bw.Write(blockAlign);
                bw.Write((ushort)16);
                bw.Write((ushort)6);
                bw.Write((ushort)0);
                bw.Write(channelConfig);

                // A JUNK chunk holding four zero bytes sits between fmt and data.
                bw.Write(System.Text.Encoding.ASCII.GetBytes("JUNK"));
                bw.Write(4u);
                bw.Write(0u);

                bw.Write(System.Text.Encoding.ASCII.GetBytes("data"));
                bw.Write((uint)pcmData.Length);
                bw.Write(pcmData);
            }

            return wemBytes;
        }

        /// <summary>
        /// One voice to add to the bank: its WEM bytes and the four IDs the merge gives to its DIDX
        /// source and to its Sound, Action and Event objects. Label appears only in the log
        /// message.
        /// </summary>
        private struct CustomVoiceEntry
        {
            public string Label;
            public string ResourceName;
            public uint SourceId;
            public uint SoundId;
            public uint ActionId;
            public uint EventId;
            public byte[] WemBytes;
        }

        // Appends each custom voice as a new data source plus a Sound -> Action -> Event chain cloned from the MAGNET event.
        private static byte[] MergeCustomVoicesIntoSoraBank(byte[] soraBankBytes, System.Collections.Generic.List<CustomVoiceEntry> voices)
        {
            // With nothing to add, the same input array is returned unchanged.
            if (voices == null || voices.Count == 0) return soraBankBytes;

            byte[] bkhd = null;
            byte[] didxBytes = null;
            byte[] dataBytes = null;
            byte[] hircBytes = null;

            // Top-level sections are a 4-byte tag plus a 4-byte length, with no padding between
            // them. BKHD, DIDX, DATA and HIRC are copied out, and a repeated tag keeps its last
            // copy. Sections with any other tag are skipped and do not appear in the rebuilt bank.
            int offset = 0;
            while (offset + 8 <= soraBankBytes.Length)
            {
                string tag = System.Text.Encoding.ASCII.GetString(soraBankBytes, offset, 4);
                int len = System.BitConverter.ToInt32(soraBankBytes, offset + 4);
                int dataOffset = offset + 8;
                if (len < 0 || dataOffset + len > soraBankBytes.Length)
                {
                    break;
                }

                byte[] chunk = new byte[len];
                System.Buffer.BlockCopy(soraBankBytes, dataOffset, chunk, 0, len);

                if (tag == "BKHD") { bkhd = chunk; }
                else if (tag == "DIDX") { didxBytes = chunk; }
                else if (tag == "DATA") { dataBytes = chunk; }
                else if (tag == "HIRC") { hircBytes = chunk; }

                offset = dataOffset + len;
            }

            // All four sections are required; a null return makes LoadSoraSoundBank register the
            // original bank instead.
            if (bkhd == null || didxBytes == null || dataBytes == null || hircBytes == null)
            {
                Debug.LogError("[PlayableSora] Could not parse BKHD/DIDX/DATA/HIRC sections from Sora.bnk!");
                return null;
            }

            // HIRC starts with a 4-byte object count, and each object is a type byte, a 4-byte
            // length and a body whose first 4 bytes are its ID. Objects are indexed by ID so the
            // MAGNET chain can be followed. A malformed length stops the indexing, but the raw
            // HIRC body is still written back whole.
            uint existingObjectCount = System.BitConverter.ToUInt32(hircBytes, 0);
            var existingHircEntries = new Dictionary<uint, (byte Type, byte[] Data)>();
            int hircOffset = 4;
            for (uint i = 0; i < existingObjectCount && hircOffset + 5 <= hircBytes.Length; i++)
            {
                byte type = hircBytes[hircOffset];
                int chunkLen = System.BitConverter.ToInt32(hircBytes, hircOffset + 1);
                if (chunkLen < 4 || hircOffset + 5 + chunkLen > hircBytes.Length)
                {
                    break;
                }

                byte[] chunk = new byte[chunkLen];
                System.Buffer.BlockCopy(hircBytes, hircOffset + 5, chunk, 0, chunkLen);
                uint entryId = System.BitConverter.ToUInt32(chunk, 0);
                existingHircEntries[entryId] = (type, chunk);
                hircOffset += 5 + chunkLen;
            }

            // The chain runs from the MAGNET Event (type 0x04), through the Action ID at byte 5 of
            // its body, to the Action (type 0x03). From there it follows the Sound ID at byte 6 to
            // the Sound (type 0x02). Each length check ensures that the read offset plus 4 bytes
            // lies inside the body, and any miss aborts the merge.
            if (!existingHircEntries.TryGetValue(global::PlayableSora.Sounds.MAGNET, out var magnetEvent) || magnetEvent.Type != 0x04 || magnetEvent.Data.Length < 9)
            {
                Debug.LogError("[PlayableSora] Failed to locate MAGNET Event in Sora.bnk HIRC!");
                return null;
            }
            uint magnetActionId = System.BitConverter.ToUInt32(magnetEvent.Data, 5);
            if (!existingHircEntries.TryGetValue(magnetActionId, out var magnetAction) || magnetAction.Type != 0x03 || magnetAction.Data.Length < 10)
            {
                Debug.LogError("[PlayableSora] Failed to locate MAGNET Action in Sora.bnk HIRC!");
                return null;
            }
            uint magnetSoundId = System.BitConverter.ToUInt32(magnetAction.Data, 6);
            if (!existingHircEntries.TryGetValue(magnetSoundId, out var magnetSound) || magnetSound.Type != 0x02 || magnetSound.Data.Length < 17)
            {
                Debug.LogError("[PlayableSora] Failed to locate MAGNET Sound in Sora.bnk HIRC!");
                return null;
            }

            // Parse existing DIDX entries (ID, DataIndex, DataSize per source)
            var didxEntries = new System.Collections.Generic.List<(uint Id, uint DataIndex, uint DataSize)>();
            // Entries are fixed 12-byte records, and any trailing bytes short of a full record are
            // ignored.
            for (int i = 0; i + 12 <= didxBytes.Length; i += 12)
            {
                uint id = System.BitConverter.ToUInt32(didxBytes, i);
                uint dataIndex = System.BitConverter.ToUInt32(didxBytes, i + 4);
                uint dataSize = System.BitConverter.ToUInt32(didxBytes, i + 8);
                didxEntries.Add((id, dataIndex, dataSize));
            }

            var newHircChunks = new System.Collections.Generic.List<(byte Type, byte[] Data)>();
            byte[] customAudioBytes;

            // The new DATA section is the existing data followed by the custom WEMs, so existing
            // DIDX offsets stay valid without being rewritten.
            using (var dataStream = new System.IO.MemoryStream())
            {
                dataStream.Write(dataBytes, 0, dataBytes.Length);

                for (int voiceIndex = 0; voiceIndex < voices.Count; voiceIndex++)
                {
                    CustomVoiceEntry voice = voices[voiceIndex];

                    // Each new source starts on a 16-byte boundary inside the DATA section.
                    int voicePadBytes = (int)((16L - dataStream.Length % 16L) % 16L);
                    // Example: if DATA currently holds 1000 bytes, 1000 % 16 = 8, so 8 zero bytes
                    // are written and the voice starts at 1008. A length already on a multiple of
                    // 16 gives (16 - 0) % 16 = 0 bytes of padding.
                    if (voicePadBytes > 0)
                    {
                        dataStream.Write(new byte[voicePadBytes], 0, voicePadBytes);
                    }

                    // The DIDX offset is relative to the start of DATA, and the recorded size is
                    // the WEM length without padding.
                    uint customAudioOffset = (uint)dataStream.Length;
                    dataStream.Write(voice.WemBytes, 0, voice.WemBytes.Length);
                    uint customAudioSize = (uint)voice.WemBytes.Length;
                    didxEntries.Add((voice.SourceId, customAudioOffset, customAudioSize));

                    // Each new object is a byte copy of its MAGNET counterpart with only the IDs
                    // patched. The Sound gets its own ID, the source ID at byte 9 and the WEM size
                    // at byte 13, and every other Sound and Action setting is inherited.
                    byte[] newSoundData = (byte[])magnetSound.Data.Clone();
                    System.Buffer.BlockCopy(System.BitConverter.GetBytes(voice.SoundId), 0, newSoundData, 0, 4);
                    System.Buffer.BlockCopy(System.BitConverter.GetBytes(voice.SourceId), 0, newSoundData, 9, 4);
                    System.Buffer.BlockCopy(System.BitConverter.GetBytes((uint)voice.WemBytes.Length), 0, newSoundData, 13, 4);

                    // The Action is re-pointed at the new Sound, and the Event at the new Action,
                    // so the voice's event ID leads through its own Action to its own Sound and
                    // source.
                    byte[] newActionData = (byte[])magnetAction.Data.Clone();
                    System.Buffer.BlockCopy(System.BitConverter.GetBytes(voice.ActionId), 0, newActionData, 0, 4);
                    System.Buffer.BlockCopy(System.BitConverter.GetBytes(voice.SoundId), 0, newActionData, 6, 4);

                    byte[] newEventData = (byte[])magnetEvent.Data.Clone();
                    System.Buffer.BlockCopy(System.BitConverter.GetBytes(voice.EventId), 0, newEventData, 0, 4);
                    System.Buffer.BlockCopy(System.BitConverter.GetBytes(voice.ActionId), 0, newEventData, 5, 4);

                    // Three HIRC objects are queued per voice, in Sound, Action, Event order, so
                    // three voices add nine objects.
                    newHircChunks.Add((magnetSound.Type, newSoundData));
                    newHircChunks.Add((magnetAction.Type, newActionData));
                    newHircChunks.Add((magnetEvent.Type, newEventData));
                }

                customAudioBytes = dataStream.ToArray();
            }

            // DIDX is written sorted by source ID, with the new sources interleaved among the
            // existing ones.
            didxEntries.Sort((a, b) => a.Id.CompareTo(b.Id));

            // Pad BKHD so that the DATA payload starts on a 16-byte boundary.
            int newDidxSize = didxEntries.Count * 12;
            // dataSectionStart is the file offset of the DATA payload: the BKHD header and body,
            // the DIDX header and body, then the DATA header. With a 28-byte BKHD and 6 DIDX
            // records it is 8 + 28 + 8 + 72 + 8 = 124, so 4 zero bytes are appended to BKHD to
            // reach 128. Combined with the per-voice padding, this puts each new source on a
            // 16-byte file boundary.
            int dataSectionStart = 8 + bkhd.Length + 8 + newDidxSize + 8;
            int dataAlignPad = (16 - (dataSectionStart % 16)) % 16;
            byte[] paddedBkhd = new byte[bkhd.Length + dataAlignPad];
            System.Buffer.BlockCopy(bkhd, 0, paddedBkhd, 0, bkhd.Length);

            // The new HIRC length keeps the original count field and body and adds 5 header bytes
            // plus the body for each new object.
            int existingHircContentSize = hircBytes.Length - 4;
            int newHircContentSize = 0;
            foreach (var (_, Data) in newHircChunks)
            {
                newHircContentSize += 5 + Data.Length;
            }
            int newHircSection = hircBytes.Length + newHircContentSize;

            using (var ms = new System.IO.MemoryStream())
            {
                // leaveOpen keeps the MemoryStream usable after the writer is disposed, and
                // disposing the writer first flushes it so ToArray sees every byte.
                using (var bw = new System.IO.BinaryWriter(ms, System.Text.Encoding.ASCII, leaveOpen: true))
                {
                    bw.Write(System.Text.Encoding.ASCII.GetBytes("BKHD"));
                    bw.Write((uint)paddedBkhd.Length);
                    bw.Write(paddedBkhd);

                    bw.Write(System.Text.Encoding.ASCII.GetBytes("DIDX"));
                    bw.Write((uint)newDidxSize);
                    for (int i = 0; i < didxEntries.Count; i++)
                    {
                        bw.Write(didxEntries[i].Id);
                        bw.Write(didxEntries[i].DataIndex);
                        bw.Write(didxEntries[i].DataSize);
                    }

                    bw.Write(System.Text.Encoding.ASCII.GetBytes("DATA"));
                    bw.Write((uint)customAudioBytes.Length);
                    bw.Write(customAudioBytes);

                    bw.Write(System.Text.Encoding.ASCII.GetBytes("HIRC"));
                    bw.Write((uint)newHircSection);
                    // The count is the original count plus the new objects. This holds even if
                    // indexing stopped early, because the original body is copied in full.
                    bw.Write(existingObjectCount + (uint)newHircChunks.Count);
                    // Existing objects, verbatim
                    bw.Write(hircBytes, 4, existingHircContentSize);
                    foreach (var (Type, Data) in newHircChunks)
                    {
                        bw.Write(Type);
                        bw.Write((uint)Data.Length);
                        bw.Write(Data);
                    }
                }

                return ms.ToArray();
            }
        }

        /// <summary>
        /// Loads one embedded WAV, converts it with BuildWwisePcmWemFromWav and appends an entry
        /// only when the conversion succeeds. A missing resource or an unsupported WAV logs an
        /// error and adds nothing, so the remaining voices are still merged.
        /// </summary>
        private static void TryAddEmbeddedVoice(Assembly assembly, System.Collections.Generic.List<CustomVoiceEntry> list, string label, string resourceName, uint sourceId, uint soundId, uint actionId, uint eventId)
        {
            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    Debug.LogError($"[PlayableSora] Embedded audio resource '{resourceName}' not found!");
                    return;
                }

                using (MemoryStream ms = new MemoryStream())
                {
                    stream.CopyTo(ms);
                    byte[] wemBytes = BuildWwisePcmWemFromWav(ms.ToArray(), out ushort channels, out uint sampleRate, out int pcmLength);
                    if (wemBytes != null)
                    {
                        list.Add(new CustomVoiceEntry
                        {
                            Label = label,
                            ResourceName = resourceName,
                            SourceId = sourceId,
                            SoundId = soundId,
                            ActionId = actionId,
                            EventId = eventId,
                            WemBytes = wemBytes
                        });
                        Debug.Log($"[PlayableSora] Prepared custom Wwise voice '{label}' ({channels}ch {sampleRate}Hz, {pcmLength} PCM bytes, eventId={eventId}) from '{resourceName}'.");
                    }
                }
            }
        }

        /// <summary>
        /// Registers one bank with R2API's SoundAPI. It registers the merged bank when at least one
        /// voice converted and the merge succeeded, and otherwise the original Sora.bnk bytes.
        /// Nothing is registered only when Sora.bnk itself is absent.
        /// </summary>
        private static void LoadSoraSoundBank()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            byte[] soraBankBytes = null;

            using (Stream stream = assembly.GetManifestResourceStream("PlayableSora.Sora.bnk"))
            {
                if (stream == null)
                {
                    Debug.LogError("[PlayableSora] Embedded resource 'PlayableSora.Sora.bnk' not found!");
                    return;
                }

                using (MemoryStream ms = new MemoryStream())
                {
                    stream.CopyTo(ms);
                    soraBankBytes = ms.ToArray();
                }
            }

            var voices = new System.Collections.Generic.List<CustomVoiceEntry>();
            // Each voice supplies its own source, Sound and Action IDs and plays through an event
            // ID from the Sounds constants; the merge adds these IDs as given, without checking
            // them against IDs already in the bank.
            TryAddEmbeddedVoice(assembly, voices, "Firaga", "PlayableSora.Fire.wav", 1369501969u, 1369501986u, 1369502003u, global::PlayableSora.Sounds.FIRAGA);
            TryAddEmbeddedVoice(assembly, voices, "Curaga", "PlayableSora.Heal.wav", 1369502225u, 1369502242u, 1369502259u, global::PlayableSora.Sounds.CURAGA);
            TryAddEmbeddedVoice(assembly, voices, "Blizzaga", "PlayableSora.Blizzaga.wav", 1369502481u, 1369502498u, 1369502515u, global::PlayableSora.Sounds.BLIZZAGA);

            // An empty voice list skips the merge entirely, and a null merge result falls through
            // to registering the original bank.
            if (voices.Count > 0)
            {
                byte[] mergedBank = MergeCustomVoicesIntoSoraBank(soraBankBytes, voices);
                if (mergedBank != null)
                {
                    SoundAPI.SoundBanks.Add(mergedBank);
                    Debug.Log($"[PlayableSora] Registered merged Sora + {voices.Count} custom voice(s) Wwise v150 bank ({mergedBank.Length} bytes).");
                    return;
                }
            }

            SoundAPI.SoundBanks.Add(soraBankBytes);
        }

        /// <summary>
        /// Fills every asset field and has to run before anything reads them. Only the bundle load
        /// is guarded against repetition. A second call registers the sound bank again, rebuilds
        /// the Firaga clone and reloads every sprite and texture.
        /// </summary>
        public static void PopulateAssets()
        {
            if (MainAssetBundle == null)
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("PlayableSora.ffsora"))
                {
                    if (stream != null)
                    {
                        MainAssetBundle = AssetBundle.LoadFromStream(stream);
                    }
                    else
                    {
                        Debug.LogError("[PlayableSora] Embedded resource 'PlayableSora.ffsora' not found!");
                    }
                }
            }

            LoadSoraSoundBank();

            // Each Addressables load blocks until it is done. The lightning projectile and
            // crosshair try the legacy Resources path when the first result is null, while the
            // heal effect falls back to a second Addressables prefab. The three Blizzaga effects
            // have no fallback.
            LightningProjectile = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/ElectricWorm/ElectricOrbProjectile.prefab").WaitForCompletion()
                ?? LegacyResourcesAPI.Load<GameObject>("Prefabs/Projectiles/ElectricOrbProjectile");
            SimpleDotCrosshair = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/UI/SimpleDotCrosshair.prefab").WaitForCompletion()
                ?? LegacyResourcesAPI.Load<GameObject>("Prefabs/Crosshair/SimpleDotCrosshair");
            CuragaHealEffect = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Medkit/MedkitHealEffect.prefab").WaitForCompletion()
                ?? Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Fruit/FruitHealEffect.prefab").WaitForCompletion();
            BlizzagaRingEffect = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/ElementalRings/IceRingExplosion.prefab").WaitForCompletion();
            BlizzagaCrystalEffect = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Mage/MageIceExplosion.prefab").WaitForCompletion();
            BlizzagaImpactEffect = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Common/VFX/OmniImpactVFXFrozen.prefab").WaitForCompletion();
            FiragaProjectile = BuildFiragaProjectile();

            // Embedded icons and textures load independently of the bundle, so they are available
            // even when the bundle resource is missing.
            FiragaIcon = LoadEmbeddedSprite("PlayableSora.FiragaIcon.png", "FiragaIcon", 100f);
            CuragaIcon = LoadEmbeddedSprite("PlayableSora.CuragaIcon.png", "CuragaIcon", 100f);
            BlizzagaIcon = LoadEmbeddedSprite("PlayableSora.BlizzagaIcon.png", "BlizzagaIcon", 100f);
            FinalSoraSkinIcon = LoadEmbeddedSprite("PlayableSora.FinalSoraSkinIcon.png", "FinalSoraSkinIcon", 100f);
            ChristmasSoraSkinIcon = LoadEmbeddedSprite("PlayableSora.ChristmasSoraSkinIcon.png", "ChristmasSoraSkinIcon", 100f);
            AntiSoraSkinIcon = LoadEmbeddedSprite("PlayableSora.AntiSoraSkinIcon.png", "AntiSoraSkinIcon", 100f);

            AntiSoraBody0Tex = LoadEmbeddedTexture("PlayableSora.AntiSoraBody0Tex.png", "AntiSoraBody0Tex");
            AntiSoraBody1Tex = LoadEmbeddedTexture("PlayableSora.AntiSoraBody1Tex.png", "AntiSoraBody1Tex");
            AntiSoraBody2Tex = LoadEmbeddedTexture("PlayableSora.AntiSoraBody2Tex.png", "AntiSoraBody2Tex");
            AntiSoraFaceTex = LoadEmbeddedTexture("PlayableSora.AntiSoraFaceTex.png", "AntiSoraFaceTex");
            AntiSoraFaceEmission = LoadEmbeddedTexture("PlayableSora.AntiSoraFaceEmission.png", "AntiSoraFaceEmission");
            AntiSoraBody4Tex = LoadEmbeddedTexture("PlayableSora.AntiSoraBody4Tex.png", "AntiSoraBody4Tex");
            AntiSoraOathTex = LoadEmbeddedTexture("PlayableSora.AntiSoraOathTex.png", "AntiSoraOathTex");
            AntiSoraOblivionTex = LoadEmbeddedTexture("PlayableSora.AntiSoraOblivionTex.png", "AntiSoraOblivionTex");
            AntiSoraSmokeTex = LoadEmbeddedTexture("PlayableSora.AntiSoraSmokeTex.png", "AntiSoraSmokeTex");

            // Bundle assets are looked up by short name, except ShadowSmokeMaterial, which uses
            // its full asset path; a missing name leaves only that field null.
            if (MainAssetBundle != null)
            {
                UltimaHitFx = MainAssetBundle.LoadAsset<GameObject>("UltimaHitFx");
                MagnetFx = MainAssetBundle.LoadAsset<GameObject>(MagnetPrefabName);
                ShadowSmokeMaterial = MainAssetBundle.LoadAsset<Material>("assets/sora/model/particles/new material.mat");
                ThundagaIcon = MainAssetBundle.LoadAsset<Sprite>("ThunderIcon");
                DashIcon = MainAssetBundle.LoadAsset<Sprite>("DashIcon");
                MagnetIcon = MainAssetBundle.LoadAsset<Sprite>("MagnetIcon");
                AttackIcon = MainAssetBundle.LoadAsset<Sprite>("AttackIcon");
                SoraIcon = MainAssetBundle.LoadAsset<Sprite>("SoraIcon");
                GlideIcon = MainAssetBundle.LoadAsset<Sprite>("GlideIcon");
                S_XM_ICON = MainAssetBundle.LoadAsset<Sprite>("xm_icon");
                ManaBarCanvas = MainAssetBundle.LoadAsset<GameObject>("ManaBar");
                ManaFillBlue = MainAssetBundle.LoadAsset<Sprite>("manaFill");
                ManaFillRed = MainAssetBundle.LoadAsset<Sprite>("manaFillEmpty");

                // This runs only when the bundle loaded, so if both the embedded PNG and the
                // bundle are missing, FiragaIcon stays null; ThundagaIcon can itself be null here.
                if (FiragaIcon == null)
                {
                    FiragaIcon = ThundagaIcon;
                }
            }
        }
    }
}
