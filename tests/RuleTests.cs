/*
 * Unit tests pin down the rule classes of the respawn timer with a hand-driven clock: arming and
 * lengthening a death, crediting indirect damage, ledger expiry, per-attacker throttling, packet
 * parsing, and log and overlay text. RuleTests moves time by assigning _now, which every clock it
 * builds reads on each call. FinalBlowTests instead runs inside the shared World fixture, because
 * classifying a final blow inspects live game objects and their ZDO data.
 */
using System;
using PvPRespawnTimer.Core;
using PvPRespawnTimer.Patches;
using UnityEngine;
using Xunit;

namespace PvPRespawnTimer.Tests;

/// <summary>The rules that the jobs rest on.</summary>
public sealed class RuleTests
{
    private double _now = 100;
    /// <summary>
    /// Each access builds a new clock over the same field, so assigning _now moves time for every
    /// object under test at once.
    /// </summary>
    private IClock Clock => new FuncClock(() => _now);
    /// <summary>
    /// A direct player credit stamped at 100, the start time, reused as the attacker across tests.
    /// </summary>
    private static readonly AttackerInfo Bjorn = new AttackerInfo(1002, "Bjorn", AttackSource.Player, 100);

    [Fact]
    public void Death_state_lengthens_only_an_armed_death_and_holds_the_fade_through_the_extra_part()
    {
        var state = new PvpDeathState(Clock);
        // Before Arm, a flagged request passes the base delay of 10 through unchanged.
        Assert.Equal(10, state.OnRespawnRequested(true, 10, 50));
        // Arming with a null killer name stores an empty name, as the next assert checks.
        state.Arm(null);
        Assert.Equal("", state.KillerName);
        // A request with the flag false keeps the base 10 and leaves the arm in place, since the
        // next call still lengthens.
        Assert.Equal(10, state.OnRespawnRequested(false, 10, 50));
        // An armed request adds the extra 50 to the base 10, giving 60, and moves the state from
        // armed to pending.
        Assert.Equal(60, state.OnRespawnRequested(true, 10, 50));
        Assert.True(state.Pending && !state.Armed);
        Assert.Equal(10, state.OnRespawnRequested(true, 10, 50)); // spent

        // With the request at 100, the fade is held until 150, the end of the extra 50 seconds,
        // and is released exactly at 150.
        _now = 149.9;
        Assert.True(state.ShouldHoldFade);
        _now = 150;
        Assert.False(state.ShouldHoldFade);
        // The whole 60 seconds end at 160, so 0.2 seconds left shows as 1, which means the display
        // rounds up.
        _now = 159.8;
        Assert.Equal(1, state.SecondsLeftDisplay);
        // Past the end, the remaining time is clamped at 0 rather than going negative.
        _now = 170;
        Assert.Equal(0, state.TimeLeft);
        state.Clear();
        Assert.False(state.Pending);
    }

    [Fact]
    public void Attribution_follows_the_switches_and_never_credits_self_or_nobody()
    {
        // Combat lasts 60 seconds here, and player 1001 is the victim in every Resolve call below.
        var ledger = new CombatLedger(Clock, () => 60);
        var on = new AttributionSettings { CountDamageOverTime = true, CountTrapsAndDefenses = true, CountTames = true, CountSummons = true };
        var off = new AttributionSettings();
        // Tame, summon and trap credits name the attacker through an owner rather than through a
        // direct hit.
        AttackFacts[] indirect =
        {
            AttackFacts.FromCreatureOwner(1002, "Bjorn", false), AttackFacts.FromCreatureOwner(1002, "Bjorn", true),
            AttackFacts.FromPiece(1002, "Bjorn"),
        };
        // With every switch on, each indirect kind maps to its own source. With default settings
        // all three give null, so the switches start off.
        Assert.Equal(new[] { AttackSource.Tame, AttackSource.Summon, AttackSource.Trap },
            Array.ConvertAll(indirect, f => Attribution.Resolve(f, 1001, on, ledger, _now).Source));
        Assert.All(indirect, f => Assert.Null(Attribution.Resolve(f, 1001, off, ledger, _now)));
        // Damage from the victim's own id, or from id 0, is never credited, even with every switch
        // on.
        Assert.Null(Attribution.Resolve(AttackFacts.FromPlayer(1001, "Ragnar"), 1001, on, ledger, _now));
        Assert.Null(Attribution.Resolve(AttackFacts.FromPlayer(0, "Ghost"), 1001, on, ledger, _now));

        // A poison tick with no stored source resolves to null.
        Assert.Null(Attribution.Resolve(AttackFacts.FromDotTick(DotKind.Poison), 1001, on, ledger, _now));
        ledger.SetDotSource(DotKind.Poison, Bjorn);
        // Once a source is stored, a tick credits that player as DamageOverTime at the tick's own
        // time, 105, not at the stored time of 100.
        AttackerInfo tick = Attribution.Resolve(AttackFacts.FromDotTick(DotKind.Poison), 1001, on, ledger, 105);
        Assert.Equal((1002L, AttackSource.DamageOverTime, 105.0), (tick.PlayerId, tick.Source, tick.Time));
        // With damage-over-time counting off, the stored source is ignored.
        Assert.Null(Attribution.Resolve(AttackFacts.FromDotTick(DotKind.Poison), 1001, off, ledger, _now));
    }

    [Fact]
    public void Ledgers_lapse_after_the_combat_duration()
    {
        // With a 60-second duration, a hit stamped 100 stays until 160 inclusive and is gone at
        // 160.1.
        var ledger = new CombatLedger(Clock, () => 60) { SelfPlayerId = 1001 };
        // A hit whose attacker is the ledger's own player is rejected and reports false.
        Assert.False(ledger.RecordHit(new AttackerInfo(1001, "Ragnar", AttackSource.Player, _now)));
        Assert.True(ledger.RecordHit(Bjorn));
        _now = 160;
        Assert.Same(Bjorn, ledger.LastAttacker);
        _now = 160.1;
        Assert.Null(ledger.LastAttacker);

        _now = 100;
        // Entries are kept per victim id, and Remove drops one victim without touching another.
        var replicated = new ReplicatedLedger(Clock, () => 60);
        replicated.Record(CombatEventPacket.FromHit(1001, "Ragnar", Bjorn, 0));
        replicated.Record(CombatEventPacket.FromHit(1003, "Ulf", Bjorn, 0));
        replicated.Remove(1003);
        Assert.Null(replicated.Get(1003));
        // Expiry uses the same inclusive 60-second edge as the local ledger.
        _now = 160;
        Assert.NotNull(replicated.Get(1001));
        _now = 160.1;
        Assert.Null(replicated.Get(1001));
    }

    [Fact]
    public void Throttle_lets_one_event_per_attacker_through_every_two_seconds()
    {
        // Attackers 1002 and 1003 are throttled separately, so both pass at 100. 1002 is refused
        // at 101.9 and passes again at 102, two seconds after its first event.
        var throttle = new EventThrottle(Clock);
        Assert.True(throttle.TryAcquire(1002));
        Assert.True(throttle.TryAcquire(1003));
        _now = 101.9;
        Assert.False(throttle.TryAcquire(1002));
        _now = 102;
        Assert.True(throttle.TryAcquire(1002));
    }

    [Fact]
    public void Packets_round_trip_and_malformed_input_gives_null()
    {
        // A hit packet written and read back keeps every field, including the millisecond time 77.
        CombatEventPacket hit = CombatEventPacket.FromBytes(CombatEventPacket.FromHit(1001, "Ragnar", Bjorn, 77).ToBytes());
        Assert.Equal((1001L, "Ragnar", 1002L, "Bjorn", AttackSource.Player, 77L),
            (hit.VictimId, hit.VictimName, hit.AttackerId, hit.AttackerName, hit.Source, hit.TimeMs));
        // A null victim name comes back empty, and X and Z come back as 1.5 and 3.
        byte[] bytes = KillEventPacket.FromDeath(1001, null, Bjorn, FinalBlow.Fall, 1.5f, 2, 3, 77).ToBytes();
        KillEventPacket kill = KillEventPacket.FromBytes(bytes);
        Assert.Equal(("", FinalBlow.Fall, 1.5f, 3f), (kill.VictimName, kill.FinalBlow, kill.X, kill.Z));

        // Null input, one byte short, one byte extra, a different first byte, or the byte set to
        // 99 each make parsing return null.
        Assert.Null(KillEventPacket.FromBytes(null));
        Assert.Null(KillEventPacket.FromBytes(bytes[..^1]));
        Assert.Null(KillEventPacket.FromBytes([.. bytes, 0]));
        byte[] wrongVersion = (byte[])bytes.Clone();
        wrongVersion[0] = 2;
        Assert.Null(KillEventPacket.FromBytes(wrongVersion));
        byte[] badBlow = (byte[])bytes.Clone();
        badBlow[^21] = 99;
        Assert.Null(KillEventPacket.FromBytes(badBlow));
        // Kill bytes are refused by the hit-packet parser.
        Assert.Null(CombatEventPacket.FromBytes(bytes));
    }

    [Fact]
    public void Log_lines_chat_names_and_overlay_text()
    {
        // The file name carries the date in year-month-day order.
        Assert.Equal("combat-2026-03-04.log", CombatLogFormat.FileName(new DateTime(2026, 3, 4)));
        // A newline inside a name is removed before the line is built, so one event stays on one
        // line.
        string line = CombatLogFormat.HitLine(new DateTime(2026, 3, 4, 5, 6, 7), CombatEventPacket.FromHit(1001, "Rag\nnar", Bjorn, 0));
        Assert.Equal("2026-03-04 05:06:07 HIT victim=Ragnar (1001) attacker=Bjorn (1002) source=Player", line);

        // Cleaning trims spaces, removes rich-text tags and control characters, and turns null
        // into empty.
        Assert.Equal("Bjorn", TextSanitizer.Clean(" <color=red>Bj\u0007orn</color> "));
        Assert.Equal("", TextSanitizer.Clean(null));

        // A null template falls back to English text, and an empty killer name becomes unknown. A
        // template's {name} placeholder is replaced by the killer.
        Assert.Equal("Killed by unknown", DeathOverlayText.KilledBy(null, ""));
        Assert.Equal("Getötet von Bjorn", DeathOverlayText.KilledBy("Getötet von {name}", "Bjorn"));
        Assert.Equal("Respawning in 7", DeathOverlayText.Countdown(null, 7));
    }
}

/// <summary>The final blow of a death, from the game's last hit and the last credit.</summary>
public sealed class FinalBlowTests : WorldTest
{
    /// <summary>
    /// xUnit passes in the shared World, and the base constructor resets it before each test.
    /// </summary>
    public FinalBlowTests(World world) : base(world)
    {
    }

    [Fact]
    public void Final_blow_by_attacker_and_by_hit_type_with_a_grace_window_for_player_ticks()
    {
        // A damage-over-time credit at 100. A null hit still counts as Environment, even with that
        // credit at the same moment.
        var tick = new AttackerInfo(1002, "Bjorn", AttackSource.DamageOverTime, 100);
        Assert.Equal(FinalBlow.Environment, FinalBlowClassifier.Classify(W.Local, null, tick, 100));
        // The victim hitting itself is Self, and another player's hit is Player.
        Assert.Equal(FinalBlow.Self, FinalBlowClassifier.Classify(W.Local, World.Hit(W.Local), null, 0));
        Assert.Equal(FinalBlow.Player, FinalBlowClassifier.Classify(W.Local, World.Hit(W.Bjorn), null, 0));

        // A creature with no summoner data is a Mob. With summoner id 1002 and name Bjorn it
        // counts as that player, but once the name is changed to the victim's own, it is a Mob
        // again.
        var wolf = new GameObject("Wolf", typeof(ZNetView), typeof(Character));
        Assert.Equal(FinalBlow.Mob, FinalBlowClassifier.Classify(W.Local, World.Hit(wolf.GetComponent<Character>()), null, 0));
        wolf.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_summonerID, 1002L);
        wolf.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_summonerName, "Bjorn");
        Assert.Equal(FinalBlow.Player, FinalBlowClassifier.Classify(W.Local, World.Hit(wolf.GetComponent<Character>()), null, 0));
        wolf.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_summonerName, "Ragnar");
        Assert.Equal(FinalBlow.Mob, FinalBlowClassifier.Classify(W.Local, World.Hit(wolf.GetComponent<Character>()), null, 0));

        // A fall hit is Fall even when a damage-over-time credit exists at the same moment.
        HitData fall = World.Hit(null);
        fall.m_hitType = HitData.HitType.Fall;
        Assert.Equal(FinalBlow.Fall, FinalBlowClassifier.Classify(W.Local, fall, tick, 100));
        // A hit with no attacker becomes Player when a damage-over-time credit is 1.5 seconds old
        // (101.5 against 100), and Environment at 1.6 seconds.
        HitData environment = World.Hit(null);
        Assert.Equal(FinalBlow.Player, FinalBlowClassifier.Classify(W.Local, environment, tick, 101.5));
        Assert.Equal(FinalBlow.Environment, FinalBlowClassifier.Classify(W.Local, environment, tick, 101.6));
        // A direct player credit gets no such window: half a second later the same hit is
        // Environment.
        var melee = new AttackerInfo(1002, "Bjorn", AttackSource.Player, 100);
        Assert.Equal(FinalBlow.Environment, FinalBlowClassifier.Classify(W.Local, environment, melee, 100.5));
    }
}
