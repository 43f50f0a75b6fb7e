/*
 * Holds the mod's shared singletons, all driven by one clock that reads Unity's Time.time, so the
 * ledgers, the death state and the throttle agree on the current time. ResetAll clears them
 * together.
 */
using PvPRespawnTimer.Core;
using UnityEngine;

namespace PvPRespawnTimer;

/// <summary>
/// Process-wide state owned by the mod. Everything here is rebuilt on Valheim .NET process restarts.
/// </summary>
internal static class ModState
{
    public static readonly IClock Clock = new FuncClock(() => Time.time);
    /// <summary>
    /// The duration is read through a lambda on each use, so local and server config changes apply
    /// without rebuilding the ledger. PluginConfig.Bind must have run before it is first read.
    /// </summary>
    public static readonly CombatLedger Ledger = new CombatLedger(Clock, () => PluginConfig.CombatDurationSeconds.Value);
    public static readonly PvpDeathState Death = new PvpDeathState(Clock);
    public static readonly ReplicatedLedger Replicated = new ReplicatedLedger(Clock, () => PluginConfig.CombatDurationSeconds.Value);
    public static readonly EventThrottle EventThrottle = new EventThrottle(Clock);

    public static void RefreshSelfId()
    {
        Player player = Player.m_localPlayer;
        Ledger.SelfPlayerId = player != null ? player.GetPlayerID() : 0L;
    }

    public static void ResetAll()
    {
        Ledger.Reset();
        Death.Clear();
        Combat.DotTracker.Reset();
        EventThrottle.Reset();
        Replicated.Reset();
    }
}
