using System;
using System.Collections.Generic;
using GTFOCustomMusic.Net;
using GTFOCustomMusic.Playlist;
using UnityEngine;

namespace GTFOCustomMusic.Audio;

// One track's sound for MusicPlayer: a LoopChain per file part (lead-in, its muffled double, suspense bed,
// muffled loop layer, loop, stinger), all children of the player's root. Each state the director sends says
// which parts sound from which anchor; parts it no longer uses end at its time, new ones start on their anchors.
// All times are local music-clock times; 0 = not used.
internal sealed class Voice
{
    private enum Part { LeadIn, LeadInLayer, Bed, Layer, Loop, Stinger }

    private readonly Transform _root;
    private readonly Dictionary<Part, LoopChain> _chains = new();
    // Parts that no longer sound: they fade out and are destroyed at Gone.
    private readonly List<(LoopChain Chain, double Gone)> _ending = new();
    // The whole voice's level: suspense fade-in, cooldown, fade-out before disposal.
    private Ramp _fade = Ramp.Const(1f);
    private bool _applied;
    private double _disposeAt = double.PositiveInfinity;

    public Voice(Transform root, TrackDef def)
    {
        _root = root;
        Def = def;
        // Pinned while it lives, so the cache doesn't evict it mid-play.
        ClipCache.Pin(def, true);
        ClipCache.Request(def);
    }

    public TrackDef Def { get; }

    /// <summary>Fade-in of the first phase (a crossfade from another track); 0 = the phase's own.</summary>
    public float FirstFade { get; set; }

    /// <summary>Turns a state into the parts that sound, from <paramref name="at"/> on.</summary>
    public void Apply(Phase phase, double at, double loopAnchor, double suspenseAnchor, double stingerAt, double leadInAt, bool hot)
    {
        double sweep = PluginConfig.CommitSweep.Value;
        bool suspense = phase == Phase.Suspense;
        // While sneaking the LeadIn closes into its muffled double, unless an alarm is on (Hot).
        bool closing = suspense && !hot && leadInAt > 0 && Def.LeadInLayerFile != null;
        // Suspense hears the loop through its muffled layer; a hot LeadIn's drop lands open.
        bool muffled = suspense && Def.LayerFile != null && !(hot && leadInAt > 0);

        var want = new Dictionary<Part, double>();
        if (leadInAt > 0) want[Part.LeadIn] = leadInAt;
        if (closing) want[Part.LeadInLayer] = leadInAt;
        // The suspense bed replaces the loop only when no lead-in is playing; otherwise the loop
        // or its muffled layer sounds.
        if (suspense && leadInAt <= 0 && suspenseAnchor > 0) want[Part.Bed] = suspenseAnchor;
        else if (loopAnchor > 0) want[muffled ? Part.Layer : Part.Loop] = loopAnchor;
        if (!suspense && stingerAt > 0) want[Part.Stinger] = stingerAt;

        // What the new state no longer uses (or uses on another anchor) ends at `at`.
        foreach (var (part, chain) in new List<KeyValuePair<Part, LoopChain>>(_chains))
        {
            // Same part on the same anchor keeps playing untouched; a changed anchor ends the old
            // chain and starts a new one.
            if (want.TryGetValue(part, out double anchor) && Math.Abs(anchor - chain.Anchor) < 1e-6) continue;
            chain.EndAtTime(at);
            chain.Gain = chain.Gain.To(0f, at, sweep);
            // The chain stops scheduling at `at`, fades out over the sweep, and Tick destroys it
            // at at + sweep.
            _ending.Add((chain, at + sweep));
            _chains.Remove(part);
        }

        foreach (var (part, anchor) in want)
        {
            if (_chains.ContainsKey(part)) continue;
            LoopChain chain = _chains[part] = New(part, anchor);
            // Already running by `at` (the muffled loop opening up, a resumed anchor): sweeps in from `at`.
            if (anchor < at) chain.Gain = Ramp.Const(0f).To(1f, at, sweep);
        }

        if (_chains.TryGetValue(Part.LeadIn, out LoopChain? leadIn))
        {
            // Example: leadInAt 100, LeadInSeconds 16, close 2: closeAt 114, so the open lead-in
            // fades out and its muffled double fades in over 114 to 116.
            double close = Def.LeadInCloseSeconds, closeAt = leadInAt + Def.LeadInSeconds - close;
            leadIn.Gain = closing ? Ramp.Const(1f).To(0f, closeAt, close) : leadIn.Gain.To(1f, at, sweep);
            // closing always puts LeadInLayer into want, so the indexer finds it.
            if (closing) _chains[Part.LeadInLayer].Gain = Ramp.Const(0f).To(1f, closeAt, close);
        }

        // A crossfade from another track overrides the phase's own fade-in on the first Apply
        // only.
        float fadeIn = FirstFade > 0 ? FirstFade : suspense ? PluginConfig.SuspenseFadeIn.Value : 0f;
        // Cooldown fades the voice out; the first Apply fades in from 0 or starts at 1; later
        // states bring it back to 1.
        _fade = phase == Phase.Cooldown ? _fade.To(0f, at, PluginConfig.CooldownFade.Value)
            : !_applied ? (fadeIn > 0 ? Ramp.Const(0f).To(1f, at, fadeIn) : Ramp.Const(1f))
            : _fade.To(1f, at, suspense ? PluginConfig.SuspenseFadeIn.Value : sweep);
        _applied = true;
    }

    private LoopChain New(Part part, double anchor)
    {
        LoopChain chain = part switch
        {
            Part.LeadIn => new LoopChain(_root, Def.LeadInFile!, anchor, Def.LeadInSeconds, 1),
            Part.LeadInLayer => new LoopChain(_root, Def.LeadInLayerFile!, anchor, Def.LeadInSeconds, 1),
            Part.Bed => new LoopChain(_root, Def.SuspenseFile!, anchor, Def.SuspensePeriod),
            Part.Layer => new LoopChain(_root, Def.LayerFile!, anchor, Def.LoopPeriod),
            Part.Stinger => new LoopChain(_root, Def.StingerFile!, anchor, Def.StingerSeconds, 1),
            _ => new LoopChain(_root, Def.LoopFile, anchor, Def.LoopPeriod),
        };
        // A per-track SuspenseGain overrides the configured one for the muffled layer only.
        if (part == Part.Layer) chain.Layer = Def.SuspenseGain ?? PluginConfig.SuspenseGain.Value;
        return chain;
    }

    /// <summary>Fades to silence from <paramref name="at"/>; then Tick returns false and the voice is gone.</summary>
    public void FadeOutAndDispose(double at, double fade)
    {
        _fade = _fade.To(0f, at, fade);
        // Min means a second call can only bring disposal earlier, never put it off.
        _disposeAt = Math.Min(_disposeAt, at + fade);
    }

    /// <summary>Stops every chain (a pause); they rejoin in phase on the next Tick.</summary>
    public void Halt()
    {
        foreach (LoopChain chain in _chains.Values) chain.Halt();
        foreach ((LoopChain chain, _) in _ending) chain.Halt();
    }

    /// <summary>Called every frame; false once the voice is done and destroyed.</summary>
    public bool Tick(double now, float volume)
    {
        if (now >= _disposeAt)
        {
            foreach (LoopChain chain in _chains.Values) chain.Destroy();
            foreach ((LoopChain chain, _) in _ending) chain.Destroy();
            _chains.Clear();
            _ending.Clear();
            // Unpinning lets ClipCache evict this track's clips now that nothing plays them.
            ClipCache.Pin(Def, false);
            return false;
        }

        float v = volume * Def.Volume * _fade.Eval(now);
        foreach (LoopChain chain in _chains.Values) chain.Tick(now, v);
        // Backwards, so RemoveAt does not skip an entry; ending chains are still ticked until
        // their fade is done.
        for (int i = _ending.Count - 1; i >= 0; i--)
        {
            if (now < _ending[i].Gone) { _ending[i].Chain.Tick(now, v); continue; }
            _ending[i].Chain.Destroy();
            _ending.RemoveAt(i);
        }
        return true;
    }
}
