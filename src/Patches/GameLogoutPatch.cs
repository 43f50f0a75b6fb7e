using HarmonyLib;

namespace PvPRespawnTimer.Patches;

/// <summary>
/// Session guard: logging out clears any pending death state and respawn timing, so nothing carries
/// over into a fresh session.
/// </summary>
[HarmonyPatch(typeof(Game), nameof(Game.Logout))]
internal static class GameLogoutPatch
{
    private static void Prefix()
    {
        ModState.Death.Clear();
        RespawnTiming.Reset();
    }
}
