using System;
using HarmonyLib;
using PvPRespawnTimer.Combat;
using PvPRespawnTimer.Core;

namespace PvPRespawnTimer.Patches;

/// <summary>
/// Attributes a hit this client's player takes, at SEMan.OnDamaged. A player attacker is credited
/// directly; any other attacker is credited to its owner (tamer or summoner), unless that owner is the
/// local player. A credited hit is also noted as the source of a pending damage-over-time effect.
/// </summary>
[HarmonyPatch(typeof(SEMan), nameof(SEMan.OnDamaged))]
internal static class PlayerHitPatch
{
    private static void Prefix(Character ___m_character, HitData hit, Character attacker)
    {
        try
        {
            Player local = Player.m_localPlayer;
            if (local == null || !ReferenceEquals(___m_character, local) || attacker == null || ReferenceEquals(attacker, local))
            {
                return;
            }

            AttackFacts facts;
            if (attacker is Player player)
            {
                facts = AttackFacts.FromPlayer(player.GetPlayerID(), player.GetPlayerName());
            }
            else if (CreatureOwners.TryGetOwner(attacker, out long ownerId, out string ownerName, out bool isSummon)
                     && !CreatureOwners.IsLocalPlayerName(ownerName))
            {
                facts = AttackFacts.FromCreatureOwner(ownerId, ownerName, isSummon);
            }
            else
            {
                return;
            }

            AttackerInfo info = CombatHits.Record(local, facts);
            if (info != null)
            {
                DotTracker.NotePending(hit, info);
            }
        }
        catch (Exception e)
        {
            Log.Error("PlayerHitPatch failed: " + e);
        }
    }
}
