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

    /// <summary>A creature's hit, credited to its owner; ownerIsBiga true means a summon, false a tame.</summary>
    public static AttackFacts FromCreatureOwner(long ownerId, string ownerName, bool ownerIsBiga)
    {
        return new AttackFacts(ownerIsBiga ? AttackSource.Summon : AttackSource.Tame, ownerId, ownerName, default);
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
        AttackerInfo info;
        switch (facts.Source)
        {
            case AttackSource.Player:
                info = new AttackerInfo(facts.Id, facts.Name, AttackSource.Player, now);
                break;
            case AttackSource.Tame:
                info = settings.CountTames ? new AttackerInfo(facts.Id, facts.Name, AttackSource.Tame, now) : null;
                break;
            case AttackSource.Summon:
                info = settings.CountSummons ? new AttackerInfo(facts.Id, facts.Name, AttackSource.Summon, now) : null;
                break;
            case AttackSource.Trap:
                info = settings.CountTrapsAndDefenses ? new AttackerInfo(facts.Id, facts.Name, AttackSource.Trap, now) : null;
                break;
            case AttackSource.DamageOverTime:
                AttackerInfo stored = settings.CountDamageOverTime ? ledger.GetDotSource(facts.Kind) : null;
                info = stored != null ? stored.With(AttackSource.DamageOverTime, now) : null;
                break;
            default:
                info = null;
                break;
        }

        if (info == null || info.PlayerId == 0 || info.PlayerId == selfId)
        {
            return null;
        }
        return info;
    }
}
