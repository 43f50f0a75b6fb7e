using System;
using HarmonyLib;
using PvPRespawnTimer.Combat;

namespace PvPRespawnTimer.Patches;

/// <summary>
/// Stamps the tamer onto a creature when taming completes, so hits by the tame can be credited to its owner.
/// </summary>
[HarmonyPatch(typeof(Tameable), "Tame")]
internal static class TameStampPatch
{
    private static void Postfix(Tameable __instance)
    {
        try
        {
            CreatureOwners.StampTamer(__instance);
        }
        catch (Exception e)
        {
            Log.Error("TameStampPatch failed: " + e);
        }
    }
}
