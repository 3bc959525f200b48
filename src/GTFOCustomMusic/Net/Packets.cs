namespace GTFOCustomMusic.Net;

/// <summary>Music phase the host decides and everyone plays.</summary>
public enum Phase : byte { Idle, Suspense, Combat, Cooldown }

[Flags]
public enum StateFlags : byte
{
    None = 0,
    /// <summary>Adopt this state even if its Seq isn't newer (new level, late join).</summary>
    Reset = 1,
    /// <summary>An alarm is on: a LeadIn doesn't close.</summary>
    Hot = 2,
    /// <summary>A new track takes over at a loop seam: crossfade.</summary>
    BoundarySwitch = 4,
}

/// <summary>What a player's local detection saw.</summary>
public enum SignalKind : byte { GunHit, GunHitSleeper, MeleeAwake, StealthHit, PlayerHurt, ScoutDetect, ScoutScream, ScoutDead, WaveSpawned }

/// <summary>Host -> everyone: the music state. Times are on the host's clock (see SyncClock.ToWire); 0 = not used.</summary>
public struct StatePacket
{
    public int Seq;
    public Phase Phase;
    public StateFlags Flags;
    public byte Pool;
    public uint Track;
    public uint PlaylistHash;
    public double PhaseAt;
    public double LoopAnchor;
    public double SuspenseAnchor;
    public double StingerAt;
    public double LeadInAt;
}

/// <summary>Client -> host: a gameplay signal.</summary>
public struct SignalPacket
{
    public SignalKind Kind;
    public ushort Enemy;
}

/// <summary>Host -> everyone: decode this track now.</summary>
public struct PreloadPacket
{
    public uint Track;
}

/// <summary>Client -> host on joining: our playlist, and please catch us up.</summary>
public struct HelloPacket
{
    public uint PlaylistHash;
}

/// <summary>Client -> host: our raw clock when sent.</summary>
public struct PingPacket
{
    public double ClientT;
}

/// <summary>Host -> client: the ping's time back, with the host's raw clock.</summary>
public struct PongPacket
{
    public double ClientT;
    public double HostT;
}

/// <summary>Host -> everyone: paused (1) or resumed (0) after Length seconds.</summary>
public struct PausePacket
{
    public byte Paused;
    public double Length;
}
