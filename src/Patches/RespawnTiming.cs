using PvPRespawnTimer.Core;

namespace PvPRespawnTimer.Patches;

/// <summary>
/// Diagnostics only: measures the time from a death to the moment the respawn actually fires.
/// </summary>
internal static class RespawnTiming
{
    /// <summary>Marks the moment of a death.</summary>
    public static void MarkDeath()
    {
        _diedAt = ModState.Clock.Now;
    }

    public static void Reset()
    {
        _diedAt = -1;
    }

    /// <summary>Logs the real death-to-respawn time; called from the _RequestRespawn Prefix.</summary>
    public static void LogFired()
    {
        if (_diedAt < 0)
        {
            return;
        }

        double elapsed = ModState.Clock.Now - _diedAt;
        PvpDeathState state = ModState.Death;
        Log.Info(state.Pending
            ? $"Respawn fired {elapsed:0.00}s after death (PvP death, expected {state.TotalDelay:0.0}s)"
            : $"Respawn fired {elapsed:0.00}s after death (normal death)");
        _diedAt = -1;
    }

    private static double _diedAt = -1;
}
