using System;
using System.Collections.Generic;

namespace PvPRespawnTimer.Core;

/// <summary>
/// The latest combat event received for each victim, with the local time it arrived.
/// </summary>
public sealed class ReplicatedLedger
{
    private readonly IClock _clock;
    private readonly Func<double> _durationSeconds;
    private readonly Dictionary<long, KeyValuePair<CombatEventPacket, double>> _entries = new Dictionary<long, KeyValuePair<CombatEventPacket, double>>();

    public ReplicatedLedger(IClock clock, Func<double> durationSeconds)
    {
        _clock = clock;
        _durationSeconds = durationSeconds;
    }

    public void Record(CombatEventPacket packet)
    {
        _entries[packet.VictimId] = new KeyValuePair<CombatEventPacket, double>(packet, _clock.Now);
    }

    public void Remove(long victimId)
    {
        _entries.Remove(victimId);
    }

    public void Reset()
    {
        _entries.Clear();
    }

    /// <summary>The victim's latest packet, or null when none or lapsed.</summary>
    public CombatEventPacket Get(long victimId)
    {
        if (!_entries.TryGetValue(victimId, out KeyValuePair<CombatEventPacket, double> entry) || _clock.Now - entry.Value > _durationSeconds())
        {
            return null;
        }
        return entry.Key;
    }
}
