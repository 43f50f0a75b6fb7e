namespace PvPRespawnTimer.Combat;

/// <summary>
/// Puts the In Combat status effect on a player, or restarts it at full length, and tells whether it is on.
/// </summary>
internal static class CombatStatus
{
    public static void ApplyOrRefresh(Player player)
    {
        player.GetSEMan().AddStatusEffect(InCombatEffect.NameHash, resetTime: true);
    }

    public static bool IsActive(Player player)
    {
        return player.GetSEMan().HaveStatusEffect(InCombatEffect.NameHash);
    }
}
