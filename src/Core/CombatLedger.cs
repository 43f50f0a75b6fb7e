using System;
using System.Collections.Generic;

namespace PvPRespawnTimer.Core;

/// <summary>
/// The local player's latest credited attacker and the attacker behind each damage-over-time kind.
/// </summary>
public sealed class CombatLedger
{
    private readonly IClock _clock;
    private readonly Func<double> _durationSeconds;
    private readonly Dictionary<DotKind, AttackerInfo> _dotSources = new Dictionary<DotKind, AttackerInfo>();
    private AttackerInfo _last;

    public CombatLedger(IClock clock, Func<double> durationSeconds)
    {
        _clock = clock;
        _durationSeconds = durationSeconds;
    }

    public long SelfPlayerId { get; set; }

    /// <summary>Latest credit while still within the combat duration, else null.</summary>
    public AttackerInfo LastAttacker
    {
        get { return _last != null && _clock.Now - _last.Time <= _durationSeconds() ? _last : null; }
    }

    /// <summary>Records a credit; false for null, id 0 or the local player.</summary>
    public bool RecordHit(AttackerInfo info)
    {
        if (info == null || info.PlayerId == 0 || info.PlayerId == SelfPlayerId)
        {
            return false;
        }
        _last = info;
        return true;
    }

    public void SetDotSource(DotKind kind, AttackerInfo attacker)
    {
        _dotSources[kind] = attacker;
    }

    public AttackerInfo GetDotSource(DotKind kind)
    {
        return _dotSources.TryGetValue(kind, out AttackerInfo attacker) ? attacker : null;
    }

    public void Reset()
    {
        _last = null;
        _dotSources.Clear();
    }
}
