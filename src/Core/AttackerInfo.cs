namespace PvPRespawnTimer.Core;

/// <summary>
/// Snapshot of an attacker credited with a hit: player id, display name, source and time.
/// </summary>
public sealed class AttackerInfo
{
    public AttackerInfo(long playerId, string name, AttackSource source, double time)
    {
        PlayerId = playerId;
        Name = string.IsNullOrEmpty(name) ? "Unknown" : name;
        Source = source;
        Time = time;
    }

    public long PlayerId { get; }
    public string Name { get; }
    public AttackSource Source { get; }
    public double Time { get; }

    public AttackerInfo With(AttackSource source, double time)
    {
        return new AttackerInfo(PlayerId, Name, source, time);
    }

    public override string ToString()
    {
        return $"{Name} ({PlayerId}, {Source}, t={Time:0.0})";
    }
}
