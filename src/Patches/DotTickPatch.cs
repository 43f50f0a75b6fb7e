using System;
using HarmonyLib;
using PvPRespawnTimer.Combat;
using PvPRespawnTimer.Core;

namespace PvPRespawnTimer.Patches;

/// <summary>
/// Records a damage-over-time tick on the local player. Such ticks reach Character.ApplyDamage without
/// trigger effects; DotTracker decides which kind of tick, if any, is credited.
/// </summary>
[HarmonyPatch(typeof(Character), "ApplyDamage")]
internal static class DotTickPatch
{
    private static void Prefix(Character __instance, HitData hit, bool triggerEffects)
    {
        try
        {
            Player local = Player.m_localPlayer;
            if (triggerEffects || local == null || !ReferenceEquals(__instance, local) || local.IsDead())
            {
                return;
            }

            DotKind? kind = DotTracker.KindToCredit(local, hit);
            if (kind == null)
            {
                return;
            }

            CombatHits.Record(local, AttackFacts.FromDotTick(kind.Value));
        }
        catch (Exception e)
        {
            Log.Error("DotTickPatch failed: " + e);
        }
    }
}
