namespace PvPRespawnTimer.Core;

/// <summary>
/// What a single hit tells about its origin.
/// </summary>
public sealed class AttackFacts
{
    private AttackFacts(AttackSource source, long id, string name, DotKind kind)
    {
        Source = source;
        Id = id;
        Name = name;
        Kind = kind;
    }

    public AttackSource Source { get; }
    public long Id { get; }
    public string Name { get; }
    public DotKind Kind { get; }

    public static AttackFacts FromPlayer(long id, string name)
    {
        return new AttackFacts(AttackSource.Player, id, name, default);
    }

    /// <summary>A creature's hit, credited to its owner; isSummon true means a summon, false a tame.</summary>
    public static AttackFacts FromCreatureOwner(long ownerId, string ownerName, bool isSummon)
    {
        return new AttackFacts(isSummon ? AttackSource.Summon : AttackSource.Tame, ownerId, ownerName, default);
    }

    public static AttackFacts FromPiece(long creatorId, string creatorName)
    {
        return new AttackFacts(AttackSource.Trap, creatorId, creatorName, default);
    }

    public static AttackFacts FromDotTick(DotKind kind)
    {
        return new AttackFacts(AttackSource.DamageOverTime, 0L, null, kind);
    }
}

/// <summary>
/// Which indirect sources count as PvP hits.
/// </summary>
public sealed class AttributionSettings
{
    public bool CountDamageOverTime { get; set; }
    public bool CountTrapsAndDefenses { get; set; }
    public bool CountTames { get; set; }
    public bool CountSummons { get; set; }
}

/// <summary>
/// Turns hit facts into the attacker to credit, if any.
/// </summary>
public static class Attribution
{
    public static AttackerInfo Resolve(AttackFacts facts, long selfId, AttributionSettings settings, CombatLedger ledger, double now)
    {
        bool counted;
        switch (facts.Source)
        {
            case AttackSource.Tame:
                counted = settings.CountTames;
                break;
            case AttackSource.Summon:
                counted = settings.CountSummons;
                break;
            case AttackSource.Trap:
                counted = settings.CountTrapsAndDefenses;
                break;
            case AttackSource.DamageOverTime:
                counted = settings.CountDamageOverTime;
                break;
            default:
                counted = true;
                break;
        }
        if (!counted)
        {
            return null;
        }

        // A tick carries no attacker of its own: it is credited to whoever the ledger holds for its kind.
        AttackerInfo info = facts.Source == AttackSource.DamageOverTime
            ? ledger.GetDotSource(facts.Kind)?.With(AttackSource.DamageOverTime, now)
            : new AttackerInfo(facts.Id, facts.Name, facts.Source, now);
        if (info == null || info.PlayerId == 0 || info.PlayerId == selfId)
        {
            return null;
        }
        return info;
    }
}
