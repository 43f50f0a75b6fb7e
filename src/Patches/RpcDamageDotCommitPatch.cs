using System;
using HarmonyLib;
using PvPRespawnTimer.Combat;

namespace PvPRespawnTimer.Patches;

/// <summary>
/// Commits a pending damage-over-time credit once the local player's Character.RPC_Damage has run.
/// </summary>
[HarmonyPatch(typeof(Character), "RPC_Damage")]
internal static class RpcDamageDotCommitPatch
{
    private static void Postfix(Character __instance)
    {
        try
        {
            Player local = Player.m_localPlayer;
            if (local != null && ReferenceEquals(__instance, local))
            {
                DotTracker.CommitPending(local);
            }
        }
        catch (Exception e)
        {
            Log.Error("RpcDamageDotCommitPatch failed: " + e);
        }
    }
}
