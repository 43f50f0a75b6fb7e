using System;

namespace PvPRespawnTimer.Core;

/// <summary>
/// The local player's PvP death: armed on death, pending once the longer respawn is requested.
/// </summary>
public sealed class PvpDeathState
{
    private readonly IClock _clock;
    private double _start;

    public PvpDeathState(IClock clock)
    {
        _clock = clock;
    }

    public bool Armed { get; private set; }
    public bool Pending { get; private set; }
    public string KillerName { get; private set; } = "";
    public double VanillaDelay { get; private set; }
    public double TotalDelay { get; private set; }

    public double TimeLeft
    {
        get { return Pending ? Math.Max(0, TotalDelay - (_clock.Now - _start)) : 0; }
    }

    public int SecondsLeftDisplay
    {
        get { return (int)Math.Ceiling(TimeLeft); }
    }

    /// <summary>True while more than the vanilla delay remains, so the fade waits.</summary>
    public bool ShouldHoldFade
    {
        get { return Pending && TimeLeft > VanillaDelay; }
    }

    /// <summary>Marks a death In Combat; killer may be null.</summary>
    public void Arm(AttackerInfo killer)
    {
        Armed = true;
        KillerName = killer != null ? killer.Name : "";
    }

    /// <summary>Returns the delay to use: vanilla plus extra for an armed death, else vanilla.</summary>
    public double OnRespawnRequested(bool afterDeath, double vanillaDelay, double extra)
    {
        if (!afterDeath || !Armed)
        {
            return vanillaDelay;
        }
        Armed = false;
        Pending = true;
        VanillaDelay = vanillaDelay;
        TotalDelay = vanillaDelay + extra;
        _start = _clock.Now;
        return TotalDelay;
    }

    public void Clear()
    {
        Armed = false;
        Pending = false;
        KillerName = "";
        VanillaDelay = 0;
        TotalDelay = 0;
        _start = 0;
    }
}
