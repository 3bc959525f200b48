using System.Reflection;
using Agents;
using ChainedPuzzles;
using Enemies;
using HarmonyLib;
using GTFOCustomMusic.Audio;
using GTFOCustomMusic.Director;
using GTFOCustomMusic.Net;

namespace GTFOCustomMusic.Patches;

/// <summary>
/// Enemies spawning, changing AI mode, dying and despawning: the director's awake count, on the host.
/// </summary>
[HarmonyPatch]
static class EnemyPatches
{
    [HarmonyPatch(typeof(EnemyAgent), nameof(EnemyAgent.Setup))]
    [HarmonyPostfix]
    [HarmonyWrapSafe]
    static void Spawned(EnemyAgent __instance)
    {
        if (MusicNet.IsHost) Engagement.EnemySpawned(__instance);
    }

    [HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.ModeChange))]
    [HarmonyPostfix]
    [HarmonyWrapSafe]
    static void ModeChange(EnemyAI __instance)
    {
        if (MusicNet.IsHost) Engagement.EnemyMode(__instance.m_enemyAgent);
    }

    [HarmonyPatch(typeof(EnemyAgent), nameof(EnemyAgent.OnDead))]
    [HarmonyPostfix]
    [HarmonyWrapSafe]
    static void Dead(EnemyAgent __instance)
    {
        if (MusicNet.IsHost) Engagement.EnemyGone(__instance, true);
    }

    [HarmonyPatch(typeof(EnemyAgent), nameof(EnemyAgent.OnDeSpawn))]
    [HarmonyPostfix]
    [HarmonyWrapSafe]
    static void Despawned(EnemyAgent __instance)
    {
        if (MusicNet.IsHost) Engagement.EnemyGone(__instance, false);
    }
}

/// <summary>
/// Alarm puzzles going active or ending, every alarm stopped, and the extraction scan, on the host.
/// </summary>
[HarmonyPatch]
static class ObjectivePatches
{
    [HarmonyPatch(typeof(ChainedPuzzleInstance), nameof(ChainedPuzzleInstance.OnStateChange))]
    [HarmonyPostfix]
    [HarmonyWrapSafe]
    static void PuzzleState(ChainedPuzzleInstance __instance, pChainedPuzzleState __1)
    {
        // Only puzzles that sound an alarm count.
        if (MusicNet.IsHost && __instance.Data is { TriggerAlarmOnActivate: true })
            Engagement.AlarmPuzzle(__instance.Pointer, __1.status == eChainedPuzzleStatus.Active);
    }

    [HarmonyPatch(typeof(WardenObjectiveManager), nameof(WardenObjectiveManager.StopAlarms))]
    [HarmonyPostfix]
    [HarmonyWrapSafe]
    static void StopAlarms()
    {
        if (MusicNet.IsHost) Engagement.StopAllAlarms();
    }

    [HarmonyPatch(typeof(WardenObjectiveManager), nameof(WardenObjectiveManager.OnLocalPlayerStartExpeditionExitScan))]
    [HarmonyPostfix]
    [HarmonyWrapSafe]
    static void ExitScan()
    {
        if (MusicNet.IsHost) Engagement.ExitScan();
    }
}

/// <summary>
/// A local player's bullet or melee hit on an enemy (contact when it's awake, a stealth hit when it sleeps)
/// and survival waves starting. Sent to the host as signals.
/// </summary>
[HarmonyPatch]
static class HitPatches
{
    // Prefixes: whether the enemy was awake before the hit woke it.
    static bool Awake(EnemyAgent enemy) => enemy.AI != null && enemy.AI.m_mode == AgentMode.Agressive;

    [HarmonyPatch(typeof(Dam_EnemyDamageBase), nameof(Dam_EnemyDamageBase.BulletDamage))]
    [HarmonyPrefix]
    [HarmonyWrapSafe]
    static void Bullet(Dam_EnemyDamageBase __instance)
    {
        if (!MusicRuntime.InLevel || __instance.Owner == null) return;
        if (Awake(__instance.Owner)) MusicNet.Signal(SignalKind.GunHit);
        else MusicNet.Signal(SignalKind.GunHitSleeper, __instance.Owner.GlobalID);
    }

    [HarmonyPatch(typeof(Dam_EnemyDamageBase), nameof(Dam_EnemyDamageBase.MeleeDamage))]
    [HarmonyPrefix]
    [HarmonyWrapSafe]
    static void Melee(Dam_EnemyDamageBase __instance)
    {
        if (!MusicRuntime.InLevel || __instance.Owner == null) return;
        MusicNet.Signal(Awake(__instance.Owner) ? SignalKind.MeleeAwake : SignalKind.StealthHit);
    }

    [HarmonyPatch(typeof(Mastermind), nameof(Mastermind.TriggerSurvivalWave))]
    [HarmonyPostfix]
    [HarmonyWrapSafe]
    static void Wave()
    {
        if (MusicRuntime.InLevel) MusicNet.Signal(SignalKind.WaveSpawned);
    }
}

/// <summary>
/// Every sound event the game posts: with VerboseSignals, logged by its AK.EVENTS name outside a level (to find
/// the BootSoundEvent), then offered to BootSound, which may play ours instead of the game's.
/// </summary>
[HarmonyPatch]
static class SoundPatches
{
    static readonly Dictionary<uint, string> Names = typeof(AK.EVENTS).GetFields(BindingFlags.Public | BindingFlags.Static)
        .GroupBy(f => Convert.ToUInt32(f.GetValue(null))).ToDictionary(g => g.Key, g => g.First().Name);

    [HarmonyPatch(typeof(CellSound), nameof(CellSound.Post), new[] { typeof(uint) })]
    [HarmonyPrefix]
    [HarmonyWrapSafe]
    static bool Post(uint __0)
    {
        var name = Names.TryGetValue(__0, out var n) ? n : __0.ToString();
        if (PluginConfig.VerboseSignals.Value && !MusicRuntime.InLevel) Plugin.L.LogInfo($"Sound {name}");
        return !BootSound.OnEvent(name);
    }
}
