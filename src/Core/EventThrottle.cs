/*
 * Rate-limits combat events per attacker id. The first event for an id always passes, and later
 * ones pass only once CombatEventsRpc.ThrottleSeconds has elapsed since the last one that passed.
 */
using System.Collections.Generic;
using PvPRespawnTimer.Network;

namespace PvPRespawnTimer.Core;

/// <summary>
/// Lets one combat event per attacker through per throttle window.
/// </summary>
public sealed class EventThrottle
{
    private readonly IClock _clock;
    private readonly Dictionary<long, double> _lastSent = new Dictionary<long, double>();

    public EventThrottle(IClock clock)
    {
        _clock = clock;
    }

    public bool TryAcquire(long attackerId)
    {
        double now = _clock.Now;
        // A refused call leaves the stored time alone, so the window runs from the last admitted
        // event, not the last attempt.
        if (_lastSent.TryGetValue(attackerId, out double last) && now - last < CombatEventsRpc.ThrottleSeconds)
        {
            return false;
        }
        _lastSent[attackerId] = now;
        return true;
    }

    public void Reset()
    {
        _lastSent.Clear();
    }
}
