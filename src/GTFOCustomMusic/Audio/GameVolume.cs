using System;
using UnityEngine;

namespace GTFOCustomMusic.Audio;

// GTFO's master and music volume sliders (0..1), turned into a gain for our own
// playback when FollowGameSliders is on. How far 0 and 1 are apart is a
// preference (GameSliderRangeDb).
internal static class GameVolume
{
    /// <summary>
    /// Full gain until the game reports its sliders.
    /// </summary>
    private static float _master = 1, _music = 1;

    public static void OnMaster(float v) => Set(ref _master, v, "Master");
    public static void OnMusic(float v) => Set(ref _music, v, "Music");

    private static void Set(ref float slot, float v, string name)
    {
        v = Mathf.Clamp01(v);
        // Repeated identical values don't recompute the gain or log.
        if (Mathf.Approximately(slot, v)) return;
        slot = v;
        Update();
        Plugin.Verbose($"GTFO {name} volume {v:0.###} -> our gain x{MusicPlayer.GameVolumeMul:0.###}");
    }

    // One multiplier in amplitude.
    public static void Update() => MusicPlayer.GameVolumeMul =
        PluginConfig.FollowGameSliders.Value ? Gain(_master) * Gain(_music) : 1f;

    // Log curve over the configured range: 1 -> 0 dB, 50% -> half the range down,
    // just above 0 -> -Range dB, and 0 is silence.
    private static float Gain(float s)
    {
        float range = PluginConfig.GameSliderRangeDb.Value;
        // The slider value is used directly as the amplitude.
        if (range <= 0) return s;                 // 0 = linear slider
        // E.g. range 40, s = 0.5: 10^(40 * -0.5 / 20) = 0.1.
        return s <= 0 ? 0 : Mathf.Pow(10f, range * (s - 1f) / 20f);
    }
}
