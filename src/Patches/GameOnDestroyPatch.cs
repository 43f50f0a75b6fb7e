using System;
using HarmonyLib;

namespace PvPRespawnTimer.Patches;

/// <summary>
/// Game.OnDestroy ends the session: all session state is reset here (ModState.ResetAll) together with
/// the respawn timing.
/// </summary>
[HarmonyPatch(typeof(Game), "OnDestroy")]
internal static class GameOnDestroyPatch
{
    private static void Postfix()
    {
        try
        {
            ModState.ResetAll();
            RespawnTiming.Reset();
        }
        catch (Exception e)
        {
            Log.Error("GameOnDestroyPatch failed: " + e);
        }
    }
}
