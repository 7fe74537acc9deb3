/*
 * Converts between MIDI clip models and Standard MIDI File bytes. Write bakes the clip and turns
 * its notes and audible messages into timed channel events at 960 ticks per beat. It sorts them,
 * encodes them with variable-length deltas into an in-memory track, then emits a format-0 header
 * and that one track chunk. Read caps the file size and walks the bytes with a shared cursor; its
 * local helpers throw ProjectFormatException whenever a read would pass the end. It pairs note-ons
 * with note-offs per channel and pitch and keeps other channel messages separately.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.Persistence;

/// <summary>
/// Standard MIDI file reading and bounded writing for portable AlsaFen samples.
/// </summary>
public static class MidiFile
{

    private const int Ppq = 960;

    /// <summary>
    /// Writes an MPE MIDI clip as a format-0 SMF using 960 PPQ.
    /// </summary>
    /// <param name="output">Destination stream.</param>
    /// <param name="clip">MIDI clip to write; it is resolved first so the file contains the complete note vocabulary without its pattern reference.</param>
    public static void Write(Stream output, MidiClipModel clip)
    {
        // Clamped to 0..0x0FFFFFFF, the largest value a four-byte variable-length quantity holds;
        // for example beat 1.5 gives tick 1440.
        int Tick(double beat) => checked((int)Math.Clamp(Math.Round(beat * Ppq), 0, 0x0FFF_FFFF));
        MidiClipModel resolved = PatternModel.Bake(clip);
        clip = resolved with { Enabled = true };
        List<(int Tick, byte Status, byte D1, byte D2)> events = [];
        // Only notes that overlap the span from 0 to the clip length are written.
        foreach (NoteModel note in clip.Notes.Where(n => n.Start < clip.Length && n.End > 0))
        {
            int on = Tick(Math.Max(0, note.Start));
            // The off tick is cut at the clip length and kept at least one tick after the on tick;
            // a note at beat 2 ending at beat 2 gives on 1920 and off 1921.
            int off = Math.Max(on + 1, Tick(Math.Min(clip.Length, note.End)));
            events.Add((on, (byte)(0x90 | note.Channel), (byte)note.Pitch, (byte)note.Velocity));
            events.Add((off, (byte)(0x80 | note.Channel), (byte)note.Pitch, 0));
        }
        foreach (MidiClipMessage message in MidiClipMessages.Audible(clip))
        {
            // Message beats are shifted by the clip start, and Tick turns any negative result into
            // 0.
            events.Add((Tick(message.Beat - clip.Start), (byte)message.Status, (byte)message.Data1, (byte)message.Data2));
        }
        using MemoryStream track = new();
        int last = 0;
        // At equal ticks, statuses 0xA0 and above sort first, then note-offs, then note-ons, so a
        // note ending where the same pitch restarts is released before it is struck again.
        foreach ((int tick, byte status, byte data1, byte data2) in events
            .OrderBy(e => e.Tick)
            .ThenBy(e => (e.Status & 0xF0) >= 0xA0 ? 0 : (e.Status & 0xF0) == 0x80 ? 1 : 2))
        {
            // Deltas are never negative because the events are sorted by tick.
            Variable(track, tick - last);
            last = tick;
            int type = status & 0xF0;
            // Program change and channel pressure carry a single data byte.
            if (type == 0xC0 || type == 0xD0)
            {
                track.Write([status, data1]);
            }
            else
            {
                track.Write([status, data1, data2]);
            }
        }
        // The end-of-track event waits until the clip length, so trailing silence survives; a last
        // event at 3840 in an 8-beat clip adds a delta of 3840.
        Variable(track, Math.Max(last, Tick(clip.Length)) - last);
        track.Write([0xFF, 0x2F, 0x00]);
        output.Write("MThd"u8);
        // Header body: length 6, format 0, one track, and the 960 division in big-endian order.
        Integer(output, 6);
        output.Write([0, 0, 0, 1, (byte)(Ppq >> 8), (byte)(Ppq & 0xFF)]);
        output.Write("MTrk"u8);
        // The track length is known only after buffering, which is why the track is built in a
        // MemoryStream first.
        Integer(output, checked((int)track.Length));
        track.Position = 0;
        track.CopyTo(output);
    }

    /// <summary>
    /// Reads bounded note-on/note-off messages from a standard MIDI file.
    /// </summary>
    /// <param name="path">File path.</param>
    /// <param name="id">Imported clip id.</param>
    /// <param name="start">Timeline start for the clip.</param>
    /// <returns>A bounded MIDI clip; malformed or unsupported files are rejected.</returns>
    public static MidiClipModel Read(string path, ulong id, double start)
    {
        const long MaxMidiBytes = 32L * 1024 * 1024;
        const int MaxNotes = 2_000_000;
        // The size is checked before File.ReadAllBytes loads everything into memory.
        if (new FileInfo(path).Length > MaxMidiBytes)
        {
            throw new ProjectFormatException("MIDI file is too large.");
        }
        byte[] bytes = File.ReadAllBytes(path);
        int pos = 0;
        void Expect(ReadOnlySpan<byte> tag)
        {
            Need(4);
            if (!bytes.AsSpan(pos, 4).SequenceEqual(tag))
            {
                throw new ProjectFormatException("Invalid MIDI chunk.");
            }
            pos += 4;
        }
        void Need(int count)
        {
            // A negative count comes from a corrupt length field, and comparing against Length -
            // count avoids overflow in pos + count.
            if (count < 0 || pos > bytes.Length - count)
            {
                throw new ProjectFormatException("Truncated MIDI file.");
            }
        }
        int Byte()
        {
            Need(1); return bytes[pos++];
        }
        int Int()
        {
            Need(4); int value = BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(pos)); pos += 4; return value;
        }
        int Short() => Byte() << 8 | Byte();
        // Reads at most four bytes, seven bits each, with the high bit meaning more follows; 0x81
        // 0x40 gives 192.
        int Variable()
        {
            int value = 0;
            for (int i = 0; i < 4; i++)
            {
                int current = Byte();
                value = value << 7 | current & 0x7F;
                if (current < 128)
                {
                    return value;
                }
            }
            throw new ProjectFormatException("Invalid MIDI delta time.");
        }
        Expect("MThd"u8);
        int headerLength = Int();
        // Confirms the whole declared header is present before its fields and padding are read.
        Need(headerLength);
        if (headerLength < 6)
        {
            throw new ProjectFormatException("Invalid MIDI header.");
        }
        int format = Short();
        int tracks = Short();
        int ppq = Short();
        // Skips any header bytes beyond the six standard ones.
        pos += headerLength - 6;
        // Accepts format 0 or 1 and 1 to 128 tracks; a division with its top bit set means SMPTE
        // timing and is refused.
        if (format > 1 || tracks is < 1 or > 128 || ppq <= 0 || ppq >= 0x8000)
        {
            throw new ProjectFormatException("Unsupported MIDI format or SMPTE timing.");
        }
        List<MidiClipMessage> messages = [];
        List<NoteModel> notes = [];
        long lastTick = 0;
        int nextId = 1;
        for (int trackIndex = 0; trackIndex < tracks; trackIndex++)
        {
            Expect("MTrk"u8);
            int length = Int();
            Need(length);
            // Need has already shown that end lies within the array.
            int end = pos + length;
            long tick = 0;
            // Running status starts empty in each track.
            int status = 0;
            // A queue per channel and pitch pairs overlapping notes of the same pitch first-in,
            // first-out.
            Dictionary<(int Channel, int Pitch), Queue<(long Tick, int Velocity)>> open = [];
            while (pos < end)
            {
                tick += Variable();
                // Caps track time at one million beats.
                if (tick > (long)ppq * 1_000_000)
                {
                    throw new ProjectFormatException("The MIDI file is too long.");
                }
                if (notes.Count + messages.Count > MaxNotes)
                {
                    throw new ProjectFormatException("The MIDI file has too many events.");
                }
                int value = Byte();
                if (value < 0x80)
                {
                    if (status == 0)
                    {
                        throw new ProjectFormatException("Invalid running MIDI status.");
                    }
                    // Under running status the byte just read is data, so the cursor steps back to
                    // reread it as data1.
                    pos--;
                    value = status;
                }
                // Meta events are skipped without touching running status; 0x2F ends the track.
                if (value == 0xFF)
                {
                    int type = Byte();
                    int len = Variable();
                    Need(len);
                    pos += len;
                    if (type == 0x2F)
                    {
                        break;
                    }
                }
                else if (value is 0xF0 or 0xF7)
                {
                    // System-exclusive data cancels running status.
                    status = 0;
                    int len = Variable();
                    Need(len);
                    pos += len;
                }
                else if (value < 0xF0)
                {
                    status = value;
                    int data1 = Byte();
                    int type = value & 0xF0;
                    int data2 = type == 0xC0 || type == 0xD0 ? 0 : Byte();
                    if (data1 > 0x7F || data2 > 0x7F)
                    {
                        throw new ProjectFormatException("Invalid MIDI data byte.");
                    }
                    (int Channel, int Pitch) key = (value & 0xF, data1);
                    // A note-on with velocity 0 falls through to the note-off branch.
                    if (type == 0x90 && data2 > 0)
                    {
                        if (!open.TryGetValue(key, out Queue<(long, int)>? q))
                        {
                            open[key] = q = [];
                        }
                        q.Enqueue((tick, data2));
                    }
                    else if (type is 0x80 or 0x90 && open.TryGetValue(key, out Queue<(long Tick, int Velocity)>? q) && q.TryDequeue(out (long Tick, int Velocity) on))
                    {
                        // Start and length are in beats, with a length of at least one tick; at
                        // 480 ppq, on 960 and off 1440 give start 2 and length 1.
                        notes.Add(new NoteModel(nextId++, data1, (double)on.Tick / ppq, Math.Max(1L, tick - on.Tick) / (double)ppq, on.Velocity)
                        {
                            Channel = value & 0xF,
                        });
                    }
                    else if (type >= 0xA0)
                    {
                        // Note-offs with no open note match no branch and are dropped, while 0xA0
                        // to 0xEF messages are kept at their beat time.
                        messages.Add(new MidiClipMessage((double)tick / ppq, value, data1, data2));
                    }
                }
                else
                {
                    throw new ProjectFormatException("Unsupported MIDI status.");
                }
                // Catches an event whose bytes ran past the chunk.
                if (pos > end)
                {
                    throw new ProjectFormatException("MIDI event crosses track boundary.");
                }
            }
            if (pos > end)
            {
                throw new ProjectFormatException("Invalid MIDI track length.");
            }
            // Notes still held without a note-off end at the track's last tick.
            foreach (KeyValuePair<(int Channel, int Pitch), Queue<(long Tick, int Velocity)>> unfinished in open)
            {
                (int channel, int pitch) = unfinished.Key;
                foreach ((long unfinishedTick, int unfinishedVelocity) in unfinished.Value)
                {
                    notes.Add(new NoteModel(nextId++, pitch, (double)unfinishedTick / ppq, Math.Max(1L, tick - unfinishedTick) / (double)ppq, unfinishedVelocity)
                    {
                        Channel = channel,
                    });
                }
            }
            // The clip length follows the longest track.
            lastTick = Math.Max(lastTick, tick);
            // Any bytes after an end-of-track meta event are skipped.
            pos = end;
        }
        // The clip lasts at least a sixteenth of a beat, its notes are sorted by start then pitch,
        // and nextId continues the ids given out here.
        return new MidiClipModel(id, Path.GetFileNameWithoutExtension(path), start, Math.Max(1d / 16, lastTick / (double)ppq), [.. notes.OrderBy(n => n.Start).ThenBy(n => n.Pitch)], nextId)
        {
            Messages = MidiClipMessages.Normalize(messages),
        };
    }

    /// <summary>
    /// Writes a four-byte big-endian integer for chunk lengths.
    /// </summary>
    private static void Integer(Stream stream, int value)
    {
        Span<byte> bytes = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(bytes, value);
        stream.Write(bytes);
    }

    /// <summary>
    /// Fills the bytes from the back, so the low seven bits come last without a continuation bit;
    /// 200 becomes 0x81 0x48.
    /// </summary>
    private static void Variable(Stream stream, int value)
    {
        Span<byte> bytes = stackalloc byte[4];
        int i = 3;
        bytes[i] = (byte)(value & 0x7F);
        while ((value >>= 7) > 0)
        {
            bytes[--i] = (byte)((value & 0x7F) | 0x80);
        }
        stream.Write(bytes[i..]);
    }
}
