using BepInEx.Core.Logging.Interpolation;
using GTFOCustomMusic.Playlist;
using UnityEngine;

namespace GTFOCustomMusic.Audio;

// Plays PlaylistStore.Boot when the game posts its boot-sound event.
internal static class BootSound
{
    private static AudioSource? _src;

    public static bool Playing => _src != null && _src.isPlaying;

    public static void OnPlaylistLoaded()
    {
        // Kick the decode off here so it is long done by logo time.
        if (PlaylistStore.Boot != null) ClipCache.Request(PlaylistStore.Boot);
    }

    // Returns true when the game's own sound should be suppressed.
    public static bool OnEvent(string name)
    {
        AudioFile? f = PlaylistStore.Boot;
        if (f == null || name == null || !string.Equals(name, PluginConfig.BootSoundEvent.Value, System.StringComparison.OrdinalIgnoreCase)) return false;

        // Already playing: don't restart, but still suppress GTFO's copy per config so a repeated
        // event doesn't layer both sounds.
        if (Playing) return PluginConfig.BootSoundReplaces.Value;

        AudioClip? clip = ClipCache.Get(f);
        if (clip == null)
        {
            // Not decoded yet; GTFO's version plays instead.
            Plugin.L.LogWarning($"{name} posted before the boot sound {f.Name} was ready, GTFO's plays instead");
            // Returning false lets GTFO's own sound play, so the logo is never silent.
            return false;
        }

        if (_src == null)
        {
            // Created once and reused; DontDestroyOnLoad keeps it alive across scene loads.
            GameObject g = new("GTFOCustomMusicBoot") { hideFlags = HideFlags.HideAndDontSave };
            Object.DontDestroyOnLoad(g);
            _src = g.AddComponent<AudioSource>();
            _src.playOnAwake = false;
            _src.spatialBlend = 0;          // 2D
        }
        _src.clip = clip;
        // Set the volume before Play so the first samples aren't at the default volume of 1.
        Tick();
        _src.Play();
        Plugin.L.LogMessage($"Boot sound {f.Name} on {name}");
        return PluginConfig.BootSoundReplaces.Value;
    }

    public static void Tick()
    {
        if (_src == null) return;
        // Clamped because the product can pass 1, e.g. 0.8 * 1.5 * 1 * 1 = 1.2 -> 1.
        _src.volume = Mathf.Clamp01(PlaylistStore.BootVolume * PluginConfig.MasterVolume.Value *
                                    MusicPlayer.GameVolumeMul * MusicPlayer.FocusMul);
    }
}
