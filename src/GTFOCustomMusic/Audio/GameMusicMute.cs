namespace GTFOCustomMusic.Audio;

// Mutes GTFO's own music while ours (or the boot sound) plays: the vanilla Music
// volume is driven to 0 through CellSettings' own apply call. The value the game
// last applied is the user's setting, so a change they make mid-session is
// captured and is what is restored.
internal static class GameMusicMute
{
    private static float? _userValue;
    private static bool _muted;
    private static bool _applying;

    public static void OnGameApplied(float value)
    {
        // Our own Apply sets _applying, so a value the game reports while it runs is our 0 or
        // restore, not the user's setting, and must not overwrite _userValue.
        if (_applying) return;
        _userValue = value;
        GameVolume.OnMusic(value);          // vanilla slider position, feeds our own gain
        // Once muted, any later apply by the game is followed by our 0, so the user's new value is
        // stored but not heard.
        if (_muted) Apply(0);               // re-mute in case the game just restored its own
    }

    public static void Tick()
    {
        bool want = PluginConfig.GameMusic.Value == GameMusicMode.MuteWhilePlaying &&
                    (MusicPlayer.Active || BootSound.Playing);
        if (want == _muted) return;

        if (_userValue == null)
        {
            // The game has not published its music setting yet (first frames after
            // launch). Wait rather than mute to a default it never had.
            if (want) Plugin.L.LogWarning("Music volume setting not captured yet, can't mute GTFO music");
            // Recording the wish anyway means the first OnGameApplied, when it arrives, sees
            // _muted and mutes then.
            _muted = want;
            return;
        }
        _muted = want;
        Apply(want ? 0 : _userValue.Value);
        Plugin.Verbose(want ? "GTFO music muted" : $"GTFO music restored ({_userValue})");
    }

    public static void Restore()
    {
        // Nothing was changed if we never muted or never learned the user's value, so there is
        // nothing to write back.
        if (_muted && _userValue != null) Apply(_userValue.Value);
        _muted = false;
    }

    private static void Apply(float v)
    {
        _applying = true;
        try { CellSettingsApply.ApplyMusicVolume(v); }
        finally { _applying = false; }
    }
}
