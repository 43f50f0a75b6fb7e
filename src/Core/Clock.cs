using System;

namespace PvPRespawnTimer.Core;

/// <summary>
/// Source of the current time in seconds.
/// </summary>
public interface IClock
{
    double Now { get; }
}

/// <summary>
/// Clock that reads the time from a delegate.
/// </summary>
public sealed class FuncClock : IClock
{
    private readonly Func<double> _now;

    public FuncClock(Func<double> now)
    {
        _now = now;
    }

    public double Now
    {
        get { return _now(); }
    }
}
