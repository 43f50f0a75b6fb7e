using System;
using HarmonyLib;
using PvPRespawnTimer.Combat;

namespace PvPRespawnTimer.Patches;

/// <summary>
/// Remembers which turret fired a projectile: after Turret.ShootProjectile, the turret's source is stored
/// against the projectile it just launched, so TurretBoltHitPatch can credit the turret's owner when the
/// bolt hits a player.
/// </summary>
[HarmonyPatch(typeof(Turret), "ShootProjectile")]
internal static class TurretShootPatch
{
    private static void Postfix(Turret __instance, UnityEngine.GameObject ___m_lastProjectile)
    {
        try
        {
            TrapSource source;
            if (___m_lastProjectile != null && TrapSources.TryGetSource(__instance, out source))
            {
                TrapSources.RememberProjectile(___m_lastProjectile, source);
            }
        }
        catch (Exception e)
        {
            Log.Error("TurretShootPatch failed: " + e);
        }
    }
}
