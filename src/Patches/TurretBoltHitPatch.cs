using System;
using HarmonyLib;
using PvPRespawnTimer.Combat;

namespace PvPRespawnTimer.Patches;

/// <summary>
/// Credits a turret bolt that hits a player to the turret's owner, using the source TurretShootPatch
/// remembered for that projectile.
/// </summary>
[HarmonyPatch(typeof(Projectile), "OnHit")]
internal static class TurretBoltHitPatch
{
    private static void Prefix(Projectile __instance, UnityEngine.Collider collider)
    {
        try
        {
            if (collider == null)
            {
                return;
            }

            Player victim = Projectile.FindHitObject(collider)?.GetComponent<Player>();
            if (victim == null)
            {
                return;
            }

            TrapSource source;
            if (TrapSources.TryTakeProjectile(__instance.gameObject, out source))
            {
                TrapSources.Deliver(victim, source);
            }
        }
        catch (Exception e)
        {
            Log.Error("TurretBoltHitPatch failed: " + e);
        }
    }
}
