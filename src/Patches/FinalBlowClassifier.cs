/*
 * Picks one final-blow class for a death. A hit with an attacker counts as self, player, a
 * creature tamed by another player, or mob. A hit without one counts as fall, self or environment,
 * unless the ledger's last credit was a player's damage over time or trap within the grace window.
 */
using PvPRespawnTimer.Combat;
using PvPRespawnTimer.Core;

namespace PvPRespawnTimer.Patches;

/// <summary>
/// Classifies the final blow using only the attacker reference inside HitData. Status-effect ticks get a short grace window
/// so fire/spirit/poison deaths credited to a player are attributed correctly even when m_lastHit is environmental.
/// </summary>
internal static class FinalBlowClassifier
{
    private const double RecentCreditSeconds = 1.5;

    public static FinalBlow Classify(Player victim, HitData hit, AttackerInfo lastCredit, double now)
    {
        if (hit == null)
        {
            return FinalBlow.Environment;
        }

        Character attacker = hit.GetAttacker();
        if (attacker != null)
        {
            // Checked first so a player killing themselves is not reported as a player kill.
            if (ReferenceEquals(attacker, victim))
            {
                return FinalBlow.Self;
            }
            if (attacker is Player)
            {
                return FinalBlow.Player;
            }
            // The tamer's name, from the creature's own tame state (not the ledger), works for players who left just before the fatal blow.
            if (CreatureOwners.TryGetOwner(attacker, out _, out string ownerName, out _) &&
                !CreatureOwners.IsLocalPlayerName(ownerName))
            {
                return FinalBlow.Player;
            }
            return FinalBlow.Mob;
        }

        switch (hit.m_hitType)
        {
            case HitData.HitType.Fall:
                return FinalBlow.Fall;
            case HitData.HitType.Self:
                return FinalBlow.Self;
            default:
                // Example: a damage-over-time credit at clock 100 and a death at 101.2 is 1.2 s
                // old and counts as Player; at 101.6 it falls back to Environment.
                if (lastCredit != null && now - lastCredit.Time <= RecentCreditSeconds &&
                    (lastCredit.Source == AttackSource.DamageOverTime || lastCredit.Source == AttackSource.Trap))
                {
                    return FinalBlow.Player;
                }
                return FinalBlow.Environment;
        }
    }
}
