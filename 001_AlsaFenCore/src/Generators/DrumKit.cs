using AlsaFen.Core.Model;

namespace AlsaFen.Core.Generators;

/// <summary>
/// Resolves which MIDI pitch should fire each drum part (kick, snare, hat, …) under
/// some instrument, as one <c>GM pitch → pad pitch</c> map. Only a <c>drumrack</c>
/// instrument is recognised: each pad's sample is classified by <i>name</i> and
/// routed to that part, so a rack whose pads carry no samples is no kit.
/// </summary>
public static class DrumKit
{
    /// <summary>
    /// The GM pitches of the drum parts the options ask for.
    /// </summary>
    public static IReadOnlyList<int> PartPitches(DrumOptions o)
    {
        var pitches = new List<int>();
        // Each switch adds the GM pitches its part answers to, so an all-off options set gives an
        // empty list.
        if (o.Kick) { pitches.Add(36); }
        if (o.Snare) { pitches.AddRange([38, 39]); }
        if (o.HiHat) { pitches.AddRange([42, 46, 51]); }
        if (o.Percussion) { pitches.AddRange([37, 45, 47, 50]); }
        if (o.Cymbals) { pitches.Add(49); }
        return pitches;
    }

    /// <summary>
    /// The instrument's drum routing: GM pitch → pad pitch, or null when the
    /// instrument isn't a drumrack or none of its pads carries a sample.
    /// Pads are classified by what their sample is <i>called</i> and routed there —
    /// not by the pad's slot, since rack layouts differ. Parts fall back through
    /// alternatives rather than vanish (an open hat answers a closed-hat request when
    /// there is no closed hat); a pad whose name fits no part is left out.
    /// </summary>
    public static IReadOnlyDictionary<int, int>? Map(InstrumentModel? rack)
    {
        if (rack is not { Type: "drumrack" }) { return null; }

        // Only the sixteen pads from pitch 36 through 51 are read; a pad without a sample name is
        // dropped before classifying.
        var pads = Enumerable.Range(36, 16)
            .Select(p => (Pitch: p, Name: rack.PadSoundName(p)))
            .Where(p => p.Name is not null)
            .Select(p => (p.Pitch, Piece: Classify(p.Name!), Name: p.Name!.ToLowerInvariant()))
            .ToList();
        // Pads exist but none has a sample, so there is no kit to route to.
        if (pads.Count == 0) { return null; }

        var map = new Dictionary<int, int>();
        // Each lookup prefers the pad already on the part's GM pitch, so a rack laid out the GM
        // way maps onto itself.
        int? kick = pitchFor(Piece.Kick, 36), snare = pitchFor(Piece.Snare, 38),
            clap = pitchFor(Piece.Clap, 39), hat = pitchFor(Piece.ClosedHat, 42),
            open = pitchFor(Piece.OpenHat, 46), perc = pitchFor(Piece.Perc);
        add(36, kick);
        // Snare and clap stand in for each other, so a kit with only one of them still answers
        // both requests.
        add(38, snare, clap);
        add(39, clap, snare);
        add(37, pitchFor(Piece.Rim, 37), perc);
        add(42, hat, open);
        add(46, open, hat);
        add(49, pitchFor(Piece.Crash, 49));
        // With no ride sample, the ride request falls back to the closed hat, then the open hat.
        add(51, pitchFor(Piece.Ride, 51), hat);
        var toms = pads.Where(p => p.Piece == Piece.Tom).ToList();
        add(45, tomFor(0, ["low", "lo", "floor"]));
        add(47, tomFor(1, ["mid"]));
        add(50, tomFor(2, ["high", "hi"]));
        return map;

        void add(int gm, params int?[] choices)
        {
            // The first non-null choice wins; when every choice is null the GM pitch gets no entry
            // rather than a guess.
            if (choices.FirstOrDefault(c => c is { }) is { } pitch) { map[gm] = pitch; }
        }

        int? pitchFor(Piece piece, int preferred = -1)
        {
            if (pads.Any(p => p.Piece == piece && p.Pitch == preferred)) { return preferred; }
            // The Any check is needed because FirstOrDefault on a missing piece returns a default
            // tuple whose Pitch reads 0, not null.
            return pads.FirstOrDefault(p => p.Piece == piece).Pitch is var pitch && pads.Any(p => p.Piece == piece)
                ? pitch : null;
        }

        int? tomFor(int index, string[] words)
        {
            foreach (var tom in toms)
            {
                if (Words(tom.Name).Intersect(words).Any()) { return tom.Pitch; }
            }
            // Unnamed toms: split the pitch range into low/mid/high thirds in order.
            return toms.Count > 0 ? toms[Math.Min(index * toms.Count / 3, toms.Count - 1)].Pitch : perc;
        }
    }

    /// <summary>
    /// Lower-case words of a name (split on anything that isn't a letter), so "Tom-Lo"
    /// contributes both "tom" and "lo".
    /// </summary>
    private static string[] Words(string name) =>
        System.Text.RegularExpressions.Regex.Split(name.ToLowerInvariant(), "[^a-z]+")
            .Where(w => w.Length > 0).ToArray();

    private enum Piece { Kick, Snare, Clap, Rim, ClosedHat, OpenHat, Tom, Crash, Ride, Perc }

    /// <summary>
    /// What a sample is called → the drum part it can stand for. Short keys (those
    /// of three or fewer letters) match a whole word, so "snr" is a snare but "Chat"
    /// isn't a hat; longer keys match as substrings so "SnareDrum" and "Hihat2" count.
    /// </summary>
    private static Piece? Classify(string name)
    {
        var words = Words(name);
        string text = string.Join(' ', words);
        // Keys of three letters or fewer must match a whole word, so "cp" in "kcp" doesn't count;
        // longer keys may be substrings of the joined words.
        bool any(params string[] keys) => keys.Any(k => k.Length <= 3 ? words.Contains(k) : text.Contains(k));
        // Checks run in this order and the first match wins, so a "kick snare" sample is a kick
        // and "ride bell" is a ride, not percussion.
        if (any("kick", "bd", "bassdrum", "bass drum", "kik"))
        {
            return Piece.Kick;
        }
        if (any("snare", "snr", "sd"))
        {
            return Piece.Snare;
        }
        if (any("clap", "clp", "cp", "snap"))
        {
            return Piece.Clap;
        }
        if (any("ride"))
        {
            return Piece.Ride;
        }
        if (any("crash", "cymbal", "cym", "splash", "china", "trash"))
        {
            return Piece.Crash;
        }
        // Open needs a hat word too, so an "open" pad that isn't a hat isn't taken for an open
        // hat.
        if (any("open", "ohh", "oh") && any("hat", "hh", "ohh", "oh", "hihat"))
        {
            return Piece.OpenHat;
        }
        if (any("hat", "hh", "hihat", "chh", "ch", "closed"))
        {
            return Piece.ClosedHat;
        }
        if (any("tom"))
        {
            return Piece.Tom;
        }
        if (any("rim", "stick", "rs"))
        {
            return Piece.Rim;
        }
        // Latin/world/melodic percussion — still "percussion", and what lands on the
        // catch-all perc notes rather than going silent.
        if (any("perc", "conga", "bongo", "shaker", "shk", "tamb", "cowbell", "cow bell",
                "agogo", "wood", "block", "triangle", "clave", "tine", "bell"))
        {
            return Piece.Perc;
        }
        return null; // a vocal, FX, bass… — not this pad's part
    }
}
