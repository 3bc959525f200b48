using HarmonyLib;
using GameEvent;
using GTFOCustomMusic.Net;

namespace GTFOCustomMusic.Patches;

/// <summary>
/// GameEventManager.PostEvent is the one funnel that every gameplay beat
/// passes through - SFX, voice lines, scripted events - before anything
/// else looks at it. We pick off the ones the music cares about.
/// </summary>
[HarmonyPatch]
static class GameEventPatches
{
    /// <summary>Every event is logged behind the verbose flag, so you can see
    /// exactly what's firing while you play. These fire constantly and would
    /// drown the log, so they're rate-limited instead - first occurrence
    /// shows, then at most one line every five seconds.</summary>
    static readonly HashSet<eGameEvent> Spammy = new()
    {
        eGameEvent.Movement_Footstep, eGameEvent.Movement_Jump, eGameEvent.Movement_Land,
        eGameEvent.Movement_Ladder, eGameEvent.FlashlightOff, eGameEvent.FlashlightOn,
    };
    static readonly Dictionary<eGameEvent, float> LastLogged = new();

    /// <summary>
    /// The parameter-type list selects this exact PostEvent overload. The prefix reads only the
    /// first two arguments, by position.
    /// </summary>
    [HarmonyPatch(typeof(GameEventManager), nameof(GameEventManager.PostEvent),
        new[] { typeof(eGameEvent), typeof(Player.PlayerAgent), typeof(float), typeof(string), typeof(Il2CppSystem.Collections.Generic.Dictionary<string, string>) })]
    [HarmonyPrefix]
    [HarmonyWrapSafe]
    static void PostEvent(eGameEvent __0, Player.PlayerAgent? __1)
    {
        if (PluginConfig.VerboseSignals.Value)
        {
            float now = UnityEngine.Time.realtimeSinceStartup;
            // Non-spammy events always log. A spammy one logs on its first sighting and then only
            // once more than 5 s have passed since it last logged: footsteps at 0, 1 and 6.2 s log
            // at 0 and 6.2.
            if (!Spammy.Contains(__0) || !LastLogged.TryGetValue(__0, out float last) || now - last > 5f)
            {
                LastLogged[__0] = now;
                Plugin.L.LogInfo($"GameEvent {__0} player={__1?.Owner?.NickName}");
            }
        }

        // Logging runs before this check, so events outside a level still show in the verbose log.
        if (!MusicRuntime.InLevel) return;

        switch (__0)
        {
            case eGameEvent.NoiseDetectedByScout:
                MusicNet.Signal(SignalKind.ScoutDetect);
                break;
            case eGameEvent.ScoutEnragedWanderScream:
                MusicNet.Signal(SignalKind.ScoutScream);
                break;
            case eGameEvent.DeepDiveScoutDed:
                MusicNet.Signal(SignalKind.ScoutDead);
                break;
            case eGameEvent.PlayerHurtGirth:
                // Each client reports its own player's damage; the host also
                // reports it for bots.
                if (__1 != null && (__1.IsLocallyOwned
                    || (MusicNet.IsHost && __1.Owner != null && __1.Owner.IsBot)))
                {
                    // Fall damage and touching a creature are the same event.
                    // Fall damage is its own thing and shouldn't cue combat.
                    if (FallPatches.JustFell(__1)) { Plugin.Verbose($"Fall damage ({__1.Owner?.NickName}), not contact"); break; }
                    MusicNet.Signal(SignalKind.PlayerHurt);
                }
                break;
        }
    }
}

/// <summary>
/// Tells the director, on the host, when a reactor objective has finished building.
/// </summary>
[HarmonyPatch]
static class ReactorPatches
{
    [HarmonyPatch(typeof(LevelGeneration.LG_WardenObjective_Reactor), nameof(LevelGeneration.LG_WardenObjective_Reactor.OnBuildDone))]
    [HarmonyPostfix]
    [HarmonyWrapSafe]
    static void BuildDone(LevelGeneration.LG_WardenObjective_Reactor __instance)
    {
        // Only the host feeds the director.
        if (MusicNet.IsHost) Director.Engagement.ReactorBuilt(__instance);
    }
}

/// <summary>
/// Fall damage raises the same hurt event as being clawed. PostEvent doesn't
/// tell us which one it was, so we stamp the time of the fall call and match
/// it up afterwards. Stamping from either fall method is enough.
/// </summary>
[HarmonyPatch]
static class FallPatches
{
    const float Window = 1.0f;
    /// <summary>
    /// Keyed by the native object pointer, so both fall paths and the hurt event resolve to the
    /// same player.
    /// </summary>
    static readonly Dictionary<nint, float> FellAt = new();

    /// <summary>
    /// The match window is one second. A fall stamped at 10.0 s makes a hurt event at 10.6 count as
    /// fall damage, while one at 11.2 counts as contact.
    /// </summary>
    public static bool JustFell(Player.PlayerAgent p)
        => FellAt.TryGetValue(p.Pointer, out float t) && UnityEngine.Time.realtimeSinceStartup - t < Window;

    static void Stamp(Dam_PlayerDamageBase d)
    {
        // TryCast yields null when the damage base isn't a player's, and those calls are skipped.
        if (d != null && d.Owner != null)
            FellAt[d.Owner.Pointer] = UnityEngine.Time.realtimeSinceStartup;
    }

    [HarmonyPatch(typeof(Dam_SyncedDamageBase), nameof(Dam_SyncedDamageBase.FallDamage))]
    [HarmonyPrefix]
    [HarmonyWrapSafe]
    static void Fall(Dam_SyncedDamageBase __instance) => Stamp(__instance.TryCast<Dam_PlayerDamageBase>());

    [HarmonyPatch(typeof(Dam_PlayerDamageBase), nameof(Dam_PlayerDamageBase.ReceiveFallDamage))]
    [HarmonyPrefix]
    [HarmonyWrapSafe]
    static void ReceiveFall(Dam_PlayerDamageBase __instance) => Stamp(__instance);
}

/// <summary>
/// Forwards the game's music and master volume settings to our own audio
/// whenever the game applies them.
/// </summary>
[HarmonyPatch]
static class SettingsPatches
{
    [HarmonyPatch(typeof(CellSettingsApply), nameof(CellSettingsApply.ApplyMusicVolume))]
    [HarmonyPostfix]
    [HarmonyWrapSafe]
    static void ApplyMusicVolume(float __0) => Audio.GameMusicMute.OnGameApplied(__0);

    [HarmonyPatch(typeof(CellSettingsApply), nameof(CellSettingsApply.ApplyMasterVolume))]
    [HarmonyPostfix]
    [HarmonyWrapSafe]
    static void ApplyMasterVolume(float __0) => Audio.GameVolume.OnMaster(__0);
}
