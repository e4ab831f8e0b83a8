// Stand-in for the Wwise sound engine (global namespace, as in the game): reads sound banks section by section and
// posts their HIRC events by id (Event -> Play action -> Sound -> media in DIDX/DATA). No audio is played.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public static class AkSoundEngine
{
    internal sealed class Bank
    {
        internal uint id, version;
        internal readonly Dictionary<uint, uint[]> events = new Dictionary<uint, uint[]>();
        internal readonly Dictionary<uint, uint> playTargets = new Dictionary<uint, uint>();
        internal readonly Dictionary<uint, uint> soundSources = new Dictionary<uint, uint>();
        internal readonly Dictionary<uint, uint> mediaSizes = new Dictionary<uint, uint>();
    }

    internal sealed class PlayingSound
    {
        internal uint playingId, eventId;
        internal GameObject gameObject;
        internal readonly List<uint> sources = new List<uint>();
    }

    internal static readonly List<Bank> banks = new List<Bank>();
    internal static readonly Dictionary<uint, PlayingSound> playing = new Dictionary<uint, PlayingSound>();
    internal static readonly List<PlayingSound> posted = new List<PlayingSound>();
    internal static event Action<PlayingSound> eventPosted;
    private static uint lastPlayingId;

    public static uint PostEvent(uint eventId, GameObject gameObject)
    {
        foreach (Bank bank in banks)
        {
            if (!bank.events.TryGetValue(eventId, out uint[] actions))
            {
                continue;
            }
            var sound = new PlayingSound { playingId = ++lastPlayingId, eventId = eventId, gameObject = gameObject };
            foreach (uint action in actions)
            {
                if (Find(b => b.playTargets, action, out uint target) && Find(b => b.soundSources, target, out uint source) && Find(b => b.mediaSizes, source, out _))
                {
                    sound.sources.Add(source);
                }
            }
            playing[sound.playingId] = sound;
            posted.Add(sound);
            eventPosted?.Invoke(sound);
            return sound.playingId;
        }
        return 0;
    }

    /// <summary>
    /// Only forgets the id: the entry stays in posted and nothing is stopped, whereas Wwise stops
    /// the sounds of that playing id.
    /// </summary>
    public static void StopPlayingID(uint playingId) => playing.Remove(playingId);

    // Returns the bank id, or 0 when the bank is refused (unreadable, or a bank with that id is already loaded).
    internal static uint LoadBank(byte[] data)
    {
        Bank bank;
        try
        {
            bank = ReadBank(data);
        }
        catch (FormatException e)
        {
            Debug.LogError($"[Wwise] Sound bank refused: {e.Message}");
            return 0;
        }
        if (banks.Exists(b => b.id == bank.id))
        {
            Debug.LogError($"[Wwise] Sound bank {bank.id} is already loaded");
            return 0;
        }
        banks.Add(bank);
        Debug.Log($"[Wwise] Loaded sound bank {bank.id} (version {bank.version}): {bank.events.Count} events, {bank.soundSources.Count} sounds, {bank.mediaSizes.Count} media");
        return bank.id;
    }

    private static bool Find(Func<Bank, Dictionary<uint, uint>> table, uint key, out uint value)
    {
        foreach (Bank b in banks)
        {
            if (table(b).TryGetValue(key, out value))
            {
                return true;
            }
        }
        value = 0;
        return false;
    }

    private static uint U32(byte[] d, int at) => BitConverter.ToUInt32(d, at);

    private static void Need(bool ok, string problem)
    {
        if (!ok)
        {
            throw new FormatException(problem);
        }
    }

    private static Bank ReadBank(byte[] d)
    {
        Need(d != null && d.Length >= 8, "too short");
        var sections = new Dictionary<string, (int at, int len)>();
        for (int pos = 0; pos < d.Length;)
        {
            Need(pos + 8 <= d.Length, $"truncated section header at byte {pos}");
            string tag = Encoding.ASCII.GetString(d, pos, 4);
            int len = BitConverter.ToInt32(d, pos + 4);
            Need(len >= 0 && pos + 8 + len <= d.Length, $"section '{tag}' runs past the end");
            sections[tag] = (pos + 8, len);
            pos += 8 + len;
        }
        Need(sections.TryGetValue("BKHD", out var bkhd) && bkhd.len >= 8, "no BKHD section");
        var bank = new Bank { version = U32(d, bkhd.at), id = U32(d, bkhd.at + 4) };

        if (sections.TryGetValue("DIDX", out var didx))
        {
            Need(didx.len % 12 == 0 && sections.ContainsKey("DATA"), "DIDX is malformed or has no DATA");
            for (int at = didx.at; at < didx.at + didx.len; at += 12)
            {
                uint offset = U32(d, at + 4), size = U32(d, at + 8);
                Need((long)offset + size <= sections["DATA"].len, $"media {U32(d, at)} lies outside DATA");
                bank.mediaSizes[U32(d, at)] = size;
            }
        }

        if (sections.TryGetValue("HIRC", out var hirc))
        {
            Need(hirc.len >= 4, "HIRC has no count");
            uint count = U32(d, hirc.at);
            int p = hirc.at + 4, end = hirc.at + hirc.len;
            for (uint i = 0; i < count; i++)
            {
                Need(p + 5 <= end, $"HIRC holds fewer than {count} objects");
                byte type = d[p];
                int len = BitConverter.ToInt32(d, p + 1), b = p + 5;
                Need(len >= 4 && b + len <= end, $"HIRC object {i} has a bad length");
                uint id = U32(d, b);
                // Only Sound, Action and Event objects are read; every other HIRC object is
                // skipped by its length, whereas Wwise loads them all.
                if (type == 2)
                {
                    Need(len >= 17, $"Sound {id} is too short");
                    bank.soundSources[id] = U32(d, b + 9);
                }
                else if (type == 3)
                {
                    // ulActionType (u16 at 4): 0x04xx is a Play action; its target id follows at 6.
                    Need(len >= 10, $"Action {id} is too short");
                    // Actions of any other type are dropped, so an event that only stops or pauses
                    // something posts a sound with no sources instead of acting as Wwise would.
                    if (d[b + 5] == 0x04)
                    {
                        bank.playTargets[id] = U32(d, b + 6);
                    }
                }
                else if (type == 4)
                {
                    Need(len >= 5 && len >= 5 + 4 * d[b + 4], $"Event {id} is too short for its actions");
                    var actions = new uint[d[b + 4]];
                    for (int k = 0; k < actions.Length; k++)
                    {
                        actions[k] = U32(d, b + 5 + 4 * k);
                    }
                    bank.events[id] = actions;
                }
                p = b + len;
            }
        }
        return bank;
    }
}

public class AkGameObj : MonoBehaviour
{
}

public class AkEvent : MonoBehaviour
{
}

public class AkAmbient : AkEvent
{
}

namespace AK.Wwise
{
    internal static class WwiseTypesPlaceholder
    {
    }
}
