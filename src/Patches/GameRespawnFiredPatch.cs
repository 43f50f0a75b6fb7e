using System;
using HarmonyLib;

namespace PvPRespawnTimer.Patches;

/// <summary>
/// Records when the respawn actually fired after a death, so the log shows the real delay (vanilla
/// plus the PvP extra). Diagnostics only - no behavior.
/// </summary>
[HarmonyPatch(typeof(Game), "_RequestRespawn")]
internal static class GameRespawnFiredPatch
{
    private static void Prefix()
    {
        try
        {
            RespawnTiming.LogFired();
        }
        catch (Exception e)
        {
            Log.Error("GameRespawnFiredPatch failed: " + e);
        }
    }
}
