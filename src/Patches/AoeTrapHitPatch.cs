using System;
using HarmonyLib;
using PvPRespawnTimer.Combat;

namespace PvPRespawnTimer.Patches;

/// <summary>
/// Attributes a player hit by a trap Aoe to the player who built the trap.
///
/// Runs after a successful Aoe.OnHit. An Aoe with an owner character was cast by a creature or player and
/// is left to the other patches; an ownerless one is looked up in TrapSources, and the hit is handed to
/// TrapSources.Deliver together with the player it hit.
/// </summary>
[HarmonyPatch(typeof(Aoe), "OnHit")]
internal static class AoeTrapHitPatch
{
    private static void Postfix(Aoe __instance, Character ___m_owner, UnityEngine.Collider collider, bool __result)
    {
        try
        {
            if (!__result || ___m_owner != null || collider == null)
            {
                // m_owner is the character that cast an ability Aoe; a trap has none.
                return;
            }

            Player victim = Projectile.FindHitObject(collider)?.GetComponent<Player>();
            if (victim == null || __instance.GetComponentInParent<Fireplace>() != null)
            {
                // Fire from a fireplace is not a trap.
                return;
            }

            TrapSource source;
            if (TrapSources.TryGetSource(__instance, out source))
            {
                TrapSources.Deliver(victim, source);
            }
        }
        catch (Exception e)
        {
            Log.Error("AoeTrapHitPatch failed: " + e);
        }
    }
}
