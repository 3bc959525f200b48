// Stand-in for GTFO (the game): the types, fields and methods the plug-in reads or patches. Methods that patches
// target are real, non-inlined methods doing their small game-side work, so Harmony patches them as in the game.
using System.Runtime.CompilerServices;
using Agents;
using Enemies;
using Il2CppInterop.Runtime.InteropTypes;
using Player;
using SNetwork;

public enum eGameStateName { NoLobby, Lobby, CharSelect, WaitingInLobby, Generating, ReadyToStartLevel, InLevel, ExpeditionSuccess, ExpeditionFail, AfterLevel, EndSession }

public static class GameStateManager
{
    public static eGameStateName CurrentStateName { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ChangeState(eGameStateName state) => CurrentStateName = state;
}

public enum MUS_State { none, stealth, combat, survival, survival_reactor, survival_fail, survival_stealth }

public sealed class MusicManager : Il2CppObjectBase
{
    public static MusicManager? Current { get; set; } = new();
    private static MUS_State _state;

    public static MUS_State CurrentState() => _state;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ChangeState(MUS_State state) => _state = state;
}

public enum eWardenObjectiveStatus { Started, WardenObjectiveItemSolved, WardenObjectiveItemFailed }

public struct pWardenObjectiveState
{
    public eWardenObjectiveStatus main_status;
}

public static class WardenObjectiveManager
{
    public static pWardenObjectiveState CurrentState;

    /// <summary>Every alarm-port objective is cleared.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void StopAlarms() => AlarmsStopped = true;

    /// <summary>The extraction scan at the exit starts.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void OnLocalPlayerStartExpeditionExitScan() => ExitScanStarted = true;

    public static bool AlarmsStopped, ExitScanStarted;
}

public static class Mastermind
{
    public static int Waves;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void TriggerSurvivalWave() => Waves++;
}

public static class CellSettingsApply
{
    public static float MusicVolume = 1f, MasterVolume = 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ApplyMusicVolume(float value) => MusicVolume = value;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ApplyMasterVolume(float value) => MasterVolume = value;
}

/// <summary>The game's sound engine front: posts an AK.EVENTS id.</summary>
public static class CellSound
{
    /// <summary>The events the game's sound engine really played.</summary>
    public static readonly List<uint> Played = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static uint Post(uint eventID)
    {
        Played.Add(eventID);
        return eventID;
    }
}

namespace AK
{
    /// <summary>
    /// Only three ids are defined here, so SoundPatches' name table can name only these. Any other
    /// id posted is logged by its number, while the game's own AK.EVENTS carries an id for every
    /// event in its sound banks.
    /// </summary>
    public static class EVENTS
    {
        public const uint PLAY_06_MAIN_MENU_LAUNCH = 1549531232;
        public const uint PLAY_MENU_CLICK = 2317581441;
        public const uint PLAY_ELEVATOR_DROP = 3118246436;
    }
}

public class Dam_SyncedDamageBase : Il2CppObjectBase
{
    public float Health = 100f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FallDamage(float dam) => Health -= dam;
}

public sealed class Dam_PlayerDamageBase : Dam_SyncedDamageBase
{
    public PlayerAgent? Owner;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReceiveFallDamage(float dam) => Health -= dam;
}

public sealed class Dam_EnemyDamageBase : Dam_SyncedDamageBase
{
    public EnemyAgent Owner = null!;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BulletDamage(float dam, PlayerAgent sourceAgent) => Health -= dam;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MeleeDamage(float dam, PlayerAgent sourceAgent) => Health -= dam;
}

namespace Player
{
    public sealed class PlayerAgent : Il2CppObjectBase
    {
        public PlayerAgent(SNet_Player owner, bool locallyOwned)
        {
            Owner = owner;
            IsLocallyOwned = locallyOwned;
            Damage = new Dam_PlayerDamageBase { Owner = this };
        }

        public SNet_Player? Owner { get; }
        public bool IsLocallyOwned { get; }
        public Dam_PlayerDamageBase Damage { get; }
    }
}

namespace Agents
{
    public enum AgentMode { Off, Agressive, Patrolling, Scout, Hibernate }
}

namespace Enemies
{
    public sealed class EnemyAgent : Il2CppObjectBase
    {
        private static ushort _nextId;

        public EnemyAgent()
        {
            GlobalID = ++_nextId;
            AI = new EnemyAI { m_enemyAgent = this };
            Damage = new Dam_EnemyDamageBase { Owner = this };
        }

        public bool Alive { get; private set; }
        public ushort GlobalID { get; }
        public EnemyAI AI { get; }
        public Dam_EnemyDamageBase Damage { get; }

        /// <summary>The enemy spawns, asleep.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Setup()
        {
            Alive = true;
            AI.m_mode = AgentMode.Hibernate;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDead() => Alive = false;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDeSpawn() => WasCollected = true;
    }

    public sealed class EnemyAI : Il2CppObjectBase
    {
        public AgentMode m_mode;
        public EnemyAgent m_enemyAgent = null!;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ModeChange(AgentMode mode) => m_mode = mode;
    }
}

namespace ChainedPuzzles
{
    public enum eChainedPuzzleStatus { Disabled, Active, Solved }

    public struct pChainedPuzzleState
    {
        public eChainedPuzzleStatus status;
    }

    public sealed class ChainedPuzzleDataBlock
    {
        public bool TriggerAlarmOnActivate;
    }

    public sealed class ChainedPuzzleInstance : Il2CppObjectBase
    {
        public ChainedPuzzleDataBlock Data = new();
        public pChainedPuzzleState m_state;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnStateChange(pChainedPuzzleState oldState, pChainedPuzzleState newState, bool isRecall)
            => m_state = newState;
    }
}

namespace LevelGeneration
{
    public enum eReactorStatus { Inactive_Idle, Active_Idle, Startup_intro, Startup_intense, Startup_waitForVerify, Startup_complete, Shutdown_intro, Shutdown_waitForVerify, Shutdown_puzzleChaos, Shutdown_complete }

    public struct pReactorState
    {
        public eReactorStatus status;
    }

    public sealed class LG_WardenObjective_Reactor : Il2CppObjectBase
    {
        public pReactorState m_currentState;
        public int m_currentWaveCount;
        public bool Built;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnBuildDone() => Built = true;
    }
}

namespace GameEvent
{
    public enum eGameEvent
    {
        Movement_Footstep, Movement_Jump, Movement_Land, Movement_Ladder, FlashlightOff, FlashlightOn,
        NoiseDetectedByScout, ScoutEnragedWanderScream, DeepDiveScoutDed, PlayerHurtGirth,
    }

    public static class GameEventManager
    {
        public static int Posted;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void PostEvent(eGameEvent e, PlayerAgent? player, float value, string text, Il2CppSystem.Collections.Generic.Dictionary<string, string>? data) => Posted++;
    }
}
