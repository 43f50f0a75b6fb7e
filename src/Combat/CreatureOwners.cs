namespace PvPRespawnTimer.Combat;

/// <summary>
/// The player behind a creature: its tamer, stamped on the creature's ZDO when taming completes, or the
/// player the game records as its summoner.
/// </summary>
internal static class CreatureOwners
{
    private const string TamerIdKey = "pvprt_tamer_id";
    private const string TamerNameKey = "pvprt_tamer_name";

    /// <summary>The tamer is the player the game tells of the taming: the closest one, within 30 m.</summary>
    public static void StampTamer(Tameable tameable)
    {
        Player tamer = Player.GetClosestPlayer(tameable.transform.position, 30f);
        ZNetView view = tameable.GetComponent<ZNetView>();
        if (tamer == null || view == null || !view.IsValid())
        {
            return;
        }

        view.GetZDO().Set(TamerIdKey, tamer.GetPlayerID());
        view.GetZDO().Set(TamerNameKey, tamer.GetPlayerName());
        Log.Debug($"Tamed by {tamer.GetPlayerName()}: {tameable.name}");
    }

    public static bool TryGetOwner(Character creature, out long ownerId, out string ownerName, out bool isSummon)
    {
        ownerId = 0L;
        ownerName = null;
        isSummon = false;
        ZNetView view = creature.GetComponent<ZNetView>();
        if (view == null || !view.IsValid())
        {
            return false;
        }

        ZDO zdo = view.GetZDO();
        ownerId = zdo.GetLong(TamerIdKey);
        ownerName = zdo.GetString(TamerNameKey);
        if (ownerId == 0L)
        {
            ownerId = zdo.GetLong(ZDOVars.s_summonerID);
            ownerName = zdo.GetString(ZDOVars.s_summonerName);
            isSummon = ownerId != 0L;
        }
        return ownerId != 0L;
    }

    public static bool IsLocalPlayerName(string name)
    {
        return Player.m_localPlayer != null && name == Player.m_localPlayer.GetPlayerName();
    }
}
