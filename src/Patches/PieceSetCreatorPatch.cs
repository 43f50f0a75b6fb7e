using System;
using HarmonyLib;
using PvPRespawnTimer.Combat;

namespace PvPRespawnTimer.Patches;

/// <summary>
/// Stamps the creator's name onto a piece whenever the game sets its creator, so a trap can later be
/// attributed to the player who built it.
/// </summary>
[HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))]
internal static class PieceSetCreatorPatch
{
    private static void Postfix(Piece __instance, long uid)
    {
        try
        {
            TrapSources.StampCreatorName(__instance, uid);
        }
        catch (Exception e)
        {
            Log.Error("PieceSetCreatorPatch failed: " + e);
        }
    }
}
