namespace PvPRespawnTimer.Core;

/// <summary>
/// How a credited attacker hurt the victim.
/// </summary>
public enum AttackSource
{
    Player,
    Tame,
    Summon,
    Trap,
    DamageOverTime,
}

/// <summary>
/// What dealt the killing blow.
/// </summary>
public enum FinalBlow
{
    Player,
    Mob,
    Self,
    Fall,
    Environment,
}

/// <summary>
/// Damage-over-time effects that can be credited to a player.
/// </summary>
public enum DotKind
{
    Fire,
    Spirit,
    Poison,
}
