using HarmonyLib;

namespace PvPRespawnTimer.Patches;

/// <summary>
/// Session guard: once the player has spawned, no PvP respawn delay can still be pending, so any leftover
/// death state and respawn timing is cleared.
/// </summary>
[HarmonyPatch(typeof(Game), "SpawnPlayer")]
internal static class GameSpawnPlayerPatch
{
    private static void Postfix()
    {
        ModState.Death.Clear();
        RespawnTiming.Reset();
    }
}
