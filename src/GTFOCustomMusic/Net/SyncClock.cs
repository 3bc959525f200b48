#region Using Directives
using System.Diagnostics;
using UnityEngine;
#endregion

namespace GTFOCustomMusic.Net;

/// <summary>
/// A value that moves linearly from one level to another over a time span.
/// A ramp defines its value as a function of time, so whoever is asking
/// for the value just evaluates it at whatever time they're at. Nothing
/// has to step it.
/// </summary>
struct Ramp
{
	double _t0;
	double _dur;
	float _from;
	float _to;

	public static Ramp Const(float v) => new() { _from = v, _to = v };

	public float Eval(double t)
	{
		if (t <= _t0) return _from;
		if (_dur <= 0.0 || t >= _t0 + _dur) return _to;
		return _from + (_to - _from) * (float)((t - _t0) / _dur);
	}

	public float Target => _to;

	/// <summary>A new ramp that starts from this one's value at <paramref name="at"/>
	/// and reaches <paramref name="target"/> after <paramref name="dur"/> seconds.</summary>
	public Ramp To(float target, double at, double dur)
		=> new() { _from = Eval(at), _to = target, _t0 = at, _dur = Math.Max(0.0, dur) };
}

/// <summary>
/// Maps the host's music clock onto each client, so that a client
/// scheduling "start at host time T" lands on the same moment as the host.
///
/// The offset is the lowest-RTT sample of a short ping window rather than
/// an average, because the delay going up and the delay coming back are
/// not guaranteed to be equal. Floor them and you've bounded the error.
/// </summary>
static class SyncClock
{
	/// <summary>Host's time, before any pauses are subtracted. Everyone's offset
	/// is measured against this; the paused part is layered on top so it can
	/// move without the pings.</summary>
	public static double Raw
	{
		// AudioSettings.dspTime only advances as audio is mixed, so it can be
		// stale for a few ms between calls. We fill it with Stopwatch, capped
		// at 100ms, and let dspTime resync it whenever it moves.
		get { double ds = AudioSettings.dspTime, w = Sw.Elapsed.TotalSeconds; if (ds != _lastDsp) { _lastDsp = ds; _lastDspWall = w; } return ds + Math.Min(w - _lastDspWall, 0.1); }
	}

	/// <summary>We are on hold, from a local pause or, on a client, from the host's.</summary>
	public static bool Paused { get; private set; }
	public static int Jumps { get; private set; }
	public static double PausedTotal => _pausedTotal;

	/// <summary>What everyone's local music clock is derived from: Raw minus the
	/// time spent paused, frozen while on hold.</summary>
	public static double Now => Paused ? _frozenNow : Raw - _pausedTotal;

	/// <summary>Local pause. Freezes Now at the moment it changed. Distinct from
	/// the host's pause packet, which is the same idea but over the net; either
	/// one holds.</summary>
	public static void SetLocalPaused(bool paused)
	{
		if (paused == _localPaused) return;
		_localPaused = paused;
		UpdateHold();
	}

	/// <summary>Host-driven. Only a client reacts... on the host we're where the clock lives.</summary>
	public static void OnHostPause(bool paused, double length)
	{
		if (IsHost) return;
		if (!paused && _hostPaused) _pausedTotal += length;
		_hostPaused = paused;
		UpdateHold();
	}

	static void UpdateHold()
	{
		bool p = _localPaused || (_hostPaused && !IsHost);
		if (p == Paused) return;
		double r = Raw;
		if (p)
		{
			_heldAt = r;
			_frozenNow = r - _pausedTotal;
			_heldAsHost = IsHost;
			Jumps++;
			if (IsHost) Net.MusicNet.SendPause(true, 0);
		}
		else if (_heldAsHost && IsHost)
		{
			// The host resumes: the held time goes into the total and the
			// clients are told how long it was.
			double held = r - _heldAt;
			_pausedTotal += held;
			Net.MusicNet.SendPause(false, held);
		}
		Paused = p;
	}

	public static double Offset { get; private set; }
	public static double Rtt { get; private set; } = double.NaN;
	public static bool IsHost { get; set; } = true;
	public static bool Synced => IsHost || Samples.Count > 0;

	/// <summary>Corrected for offset and for however long we've spent paused.
	/// The paused total is the same on every client so a pause is just a shift
	/// of every start that was already scheduled... nothing to re-target.</summary>
	public static double ToLocal(double hostTime) => hostTime - Offset - _pausedTotal;

	/// <summary>Converts a time on the Now clock, which has the paused time
	/// subtracted, back to the raw clock by adding the paused total.</summary>
	public static double ToDsp(double t) => t + _pausedTotal;

	/// <summary>Shifts the start-times the host sends by the paused total, since a client
	/// reads them in its own Now band. Times of zero or less are left alone.</summary>
	public static StatePacket ToWire(StatePacket s)
	{
		double d = _pausedTotal;
		if (s.PhaseAt > 0) s.PhaseAt += d;
		if (s.LoopAnchor > 0) s.LoopAnchor += d;
		if (s.SuspenseAnchor > 0) s.SuspenseAnchor += d;
		if (s.StingerAt > 0) s.StingerAt += d;
		if (s.LeadInAt > 0) s.LeadInAt += d;
		return s;
	}

	public static void Reset()
	{
		Samples.Clear();
		Offset = 0;
		Rtt = double.NaN;
		_nextPing = 0;
		_hostPaused = false;
		UpdateHold();
	}

	static double _nextPing;

	// Ping/pong. Four times a second until there are eight samples, then
	// every two seconds.
	public static void Tick()
	{
		if (IsHost) { Offset = 0; return; }
		double r = Raw;
		if (r < _nextPing) return;
		_nextPing = r + (Samples.Count < 8 ? 0.25 : 2.0);
		Net.MusicNet.SendPing(r);
	}

	public static void OnPong(double clientSent, double hostTime)
	{
		double now = Raw;
		double rtt = now - clientSent;
		if (rtt < 0 || rtt > 2.0) return;   // spike, don't let it poison the window
		Samples.Add((rtt, hostTime + rtt / 2 - now));
		if (Samples.Count > 12) Samples.RemoveAt(0);
		var best = Samples.OrderBy(s => s.rtt).First();
		Offset = best.off;
		Rtt = best.rtt;
	}

    static readonly Stopwatch Sw = Stopwatch.StartNew();
    static double _lastDsp, _lastDspWall;
    static double _pausedTotal;
    /// <summary>Raw time when we last went on hold. UpdateHold uses it when the
    /// host resumes, to measure the length of the pause.</summary>
    static double _heldAt;
    static double _frozenNow;
    static bool _localPaused, _hostPaused;
    /// <summary>Whether we were the host when we last went on hold, so the release branch knows whom to tell.</summary>
    static bool _heldAsHost;
    static readonly List<(double rtt, double off)> Samples = new();
}
