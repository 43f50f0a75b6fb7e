using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using PvPRespawnTimer.Combat;
using PvPRespawnTimer.Core;
using UnityEngine;
using Xunit;

namespace PvPRespawnTimer.Tests;

/// <summary>One test a job of the plugin, driven through the game stand-in as the game would.</summary>
public sealed class JobTests : WorldTest
{
    public JobTests(World world) : base(world)
    {
    }

    /// <summary>
    /// The new config file, named after the plugin GUID; the legacy file checked in the carry-over
    /// test has a different name in the same folder.
    /// </summary>
    private string ConfigPath => Path.Combine(W.Root, "config", Plugin.PluginGuid + ".cfg");

    [Fact]
    public void Load_writes_settings_registers_and_logs_the_summary()
    {
        string cfg = File.ReadAllText(ConfigPath);
        Assert.All(new[] { "[1 - Combat]", "[2 - Attribution]", "[3 - Server]", "[9 - Debug]" }, s => Assert.Contains(s, cfg));
        // Counts setting lines, meaning lines that hold " = " and do not start with '#', so a
        // description comment containing " = " is not counted.
        Assert.Equal(9, cfg.Split('\n').Count(l => l.Contains(" = ") && !l.StartsWith("#")));
        // Both values are out of range: the entries are expected to clamp them, the duration down
        // to 600 and the extra delay up to 0.
        PluginConfig.CombatDurationSeconds.Value = 1000f;
        PluginConfig.PvpExtraRespawnDelaySeconds.Value = -3f;
        Assert.Equal((600f, 0f), (PluginConfig.CombatDurationSeconds.Value, PluginConfig.PvpExtraRespawnDelaySeconds.Value));

        Assert.Equal("In Combat", Localization.instance.Localize("$pvprt_in_combat"));
        Assert.NotNull(ObjectDB.instance.GetStatusEffect(InCombatEffect.NameHash));
        Assert.Contains("pvprt_preview", Terminal.commands.Keys);
        Assert.Contains("loaded (", File.ReadAllText(W.LogFile));
        Assert.Contains("dedicated=False", File.ReadAllText(W.LogFile));
        // Read by reflection because the method is private and static; the process name is
        // switched to the server executable's name and then set back so later tests still see a
        // client process.
        MethodInfo dedicated = typeof(Plugin).GetMethod("IsDedicatedProcess", BindingFlags.NonPublic | BindingFlags.Static);
        Paths.ProcessName = "valheim_server";
        Assert.True((bool)dedicated.Invoke(null, null));
        Paths.ProcessName = "valheim";
    }

    [Fact]
    public void Old_settings_are_carried_over_and_never_overwrite_the_new_file()
    {
        // The fixture's only file was the old one: its extra delay (20) is in force and its 2 s duration clamped to 5.
        Assert.True(File.Exists(Path.Combine(W.Root, "config", "evtetix.PvPRespawnTimer.cfg")));
        Assert.Contains("Copied settings", File.ReadAllText(W.LogFile));
        Assert.Contains("Config: combat=5s, extraDelay=20s", File.ReadAllText(W.LogFile));
        // The new file now exists with a delay of 7; running the carry-over again must leave it
        // byte for byte as written, so an old file is copied only while no new one exists.
        File.WriteAllText(ConfigPath, "[1 - Combat]\nPvpExtraRespawnDelaySeconds = 7\n");
        typeof(Plugin).GetMethod("CarryOverLegacyConfig", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(W.Plugin, null);
        Assert.Equal("[1 - Combat]\nPvpExtraRespawnDelaySeconds = 7\n", File.ReadAllText(ConfigPath));
    }

    [Fact]
    public void Pvp_hit_puts_the_player_in_combat_and_reports_once_per_two_seconds()
    {
        // Two hits from Bjorn and one from Ragnar himself: the self-hit must not replace Bjorn as
        // the last attacker, and the second Bjorn hit, in the same instant, sends no second
        // CombatEvent.
        W.Local.Damage(World.Hit(W.Bjorn));
        W.Local.Damage(World.Hit(W.Bjorn));
        W.Local.Damage(World.Hit(W.Local));

        Assert.Equal("Bjorn", ModState.Ledger.LastAttacker.Name);
        // 5 is the fixture's combat duration, the legacy 2 s raised to the 5 s minimum.
        Assert.Equal(5f, W.Local.GetSEMan().GetStatusEffect(InCombatEffect.NameHash).m_ttl);
        Assert.Equal(1, World.Sent(W.Peer2, "CombatEvent"));
        W.Frames(4f);
        Assert.True(CombatStatus.IsActive(W.Local));
        // Trace: first hit at t, effect ends at t+5; this hit at t+4 refreshes it to t+9 and,
        // being 2 s or more after the last report, sends a second CombatEvent; t+8.5 is still in
        // combat, t+9.5 is not.
        W.Local.Damage(World.Hit(W.Bjorn));
        W.Frames(4.5f);
        Assert.True(CombatStatus.IsActive(W.Local)); // refreshed to full by the second hit
        Assert.Equal(2, World.Sent(W.Peer2, "CombatEvent"));
        W.Frames(1f);
        Assert.False(CombatStatus.IsActive(W.Local));
    }

    [Fact]
    public void Tames_and_summons_credit_their_owner_under_their_switches()
    {
        var wolf = new GameObject("Wolf", typeof(ZNetView), typeof(Character), typeof(Tameable));
        // Wolf and Bjorn are put at one spot before the wolf is tamed; OwnWolf below is tamed
        // without being moved, and its hit is expected to credit no one.
        wolf.transform.position = W.Bjorn.transform.position = new Vector3(100f, 0f, 0f);
        wolf.GetComponent<Tameable>().Tame();
        W.Local.Damage(World.Hit(wolf.GetComponent<Character>()));
        Assert.Equal(("Bjorn", AttackSource.Tame), (ModState.Ledger.LastAttacker.Name, ModState.Ledger.LastAttacker.Source));

        var skeleton = new GameObject("Skeleton", typeof(ZNetView), typeof(Character));
        // 1002 is Bjorn's player id, as the kill log lines elsewhere show; id and name stored on
        // the skeleton's ZDO mark it as Bjorn's summon.
        skeleton.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_summonerID, 1002L);
        skeleton.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_summonerName, "Bjorn");
        W.Local.Damage(World.Hit(skeleton.GetComponent<Character>()));
        Assert.Equal(AttackSource.Summon, ModState.Ledger.LastAttacker.Source);

        ModState.Ledger.Reset();
        // With summons switched off, neither the skeleton's hit nor the hit from Ragnar's own tame
        // may set an attacker, so the ledger stays empty after the reset.
        PluginConfig.CountSummons.Value = false;
        W.Local.Damage(World.Hit(skeleton.GetComponent<Character>()));
        var ownWolf = new GameObject("OwnWolf", typeof(ZNetView), typeof(Character), typeof(Tameable));
        ownWolf.GetComponent<Tameable>().Tame();
        W.Local.Damage(World.Hit(ownWolf.GetComponent<Character>()));
        Assert.Null(ModState.Ledger.LastAttacker);
    }

    [Fact]
    public void Traps_and_turret_bolts_credit_the_builder_and_relay_hits_on_other_machines()
    {
        var trap = new GameObject("Trap", typeof(ZNetView), typeof(Piece), typeof(Aoe));
        // The trap is built by Bjorn, so its area hit on Ragnar credits him with source Trap.
        trap.GetComponent<Piece>().SetCreator(1002);
        trap.GetComponent<Aoe>().OnTriggerEnter(W.LocalCollider);
        Assert.Equal(("Bjorn", AttackSource.Trap), (ModState.Ledger.LastAttacker.Name, ModState.Ledger.LastAttacker.Source));

        var turret = new GameObject("Turret", typeof(ZNetView), typeof(Piece), typeof(Turret));
        turret.GetComponent<Piece>().SetCreator(1002);
        ModState.Ledger.Reset();
        // The bolt is taken from m_lastProjectile after shooting; its hit is expected to credit
        // the turret's builder.
        turret.GetComponent<Turret>().ShootProjectile();
        turret.GetComponent<Turret>().m_lastProjectile.GetComponent<Projectile>().OnTriggerEnter(W.LocalCollider);
        Assert.Equal("Bjorn", ModState.Ledger.LastAttacker.Name);

        // A campfire is also a piece with an Aoe built by Bjorn, yet its burn must credit no one.
        var fire = new GameObject("Campfire", typeof(ZNetView), typeof(Piece), typeof(Fireplace), typeof(Aoe));
        fire.GetComponent<Piece>().SetCreator(1002);
        ModState.Ledger.Reset();
        fire.GetComponent<Aoe>().OnTriggerEnter(W.LocalCollider);
        Assert.Null(ModState.Ledger.LastAttacker);

        // Ragnar's trap hits Bjorn, whose machine is peer 2: the server forwards the hit there.
        trap.GetComponent<Piece>().SetCreator(1001);
        // Bjorn's collider is not the local player's, so nothing is credited here; the hit is only
        // forwarded.
        trap.GetComponent<Aoe>().OnTriggerEnter(W.Bjorn.GetComponent<Collider>());
        Assert.Equal(1, World.Sent(W.Peer2, "TrapHit"));

        // A relayed hit is credited only to this machine's own living player.
        NetworkManager.Instance.Receive("TrapHit", 2, TrapHitPackage(1, 9999));
        Assert.Null(ModState.Ledger.LastAttacker);
        NetworkManager.Instance.Receive("TrapHit", 2, TrapHitPackage(1, 1001));
        Assert.Equal(AttackSource.Trap, ModState.Ledger.LastAttacker.Source);
    }

    /// <summary>
    /// Lays out a TrapHit payload: a leading byte, the target and victim ids, then Bjorn's id 1002
    /// and name as the builder; the callers vary only the victim, 9999 matching no player and 1001
    /// being Ragnar.
    /// </summary>
    private static ZPackage TrapHitPackage(long target, long victim)
    {
        var package = new ZPackage();
        package.Write((byte)1);
        package.Write(target);
        package.Write(victim);
        package.Write(1002L);
        package.Write("Bjorn");
        return new ZPackage(package.GetArray());
    }

    [Fact]
    public void Fire_ticks_keep_crediting_the_player_whose_hit_set_it()
    {
        // A 1-point hit carrying 10 fire damage; after one more second a burn tick has become the
        // latest credit, still naming Bjorn.
        W.Local.Damage(World.Hit(W.Bjorn, 1f, fire: 10f));
        W.Frames(1f);
        Assert.Equal(AttackSource.DamageOverTime, ModState.Ledger.LastAttacker.Source);
        Assert.Equal("Bjorn", ModState.Ledger.LastAttacker.Name);

        // With damage over time off, the tick after the second hit is not credited, so the last
        // credit stays the direct hit with source Player.
        PluginConfig.CountDamageOverTime.Value = false;
        W.Local.Damage(World.Hit(W.Bjorn, 1f, fire: 10f));
        W.Frames(1f);
        Assert.Equal(AttackSource.Player, ModState.Ledger.LastAttacker.Source);
    }

    /// <summary>Bjorn kills Ragnar; returns the clock at death.</summary>
    private float KillLocal()
    {
        // 200 damage is enough to kill Ragnar in one hit; the returned clock is the start of the
        // respawn wait.
        W.Local.Damage(World.Hit(W.Bjorn, 200f));
        return Time.time;
    }

    /// <summary>
    /// Steps in 0.5 s frames until Ragnar is alive; such sums are exact in binary floating point,
    /// so callers can compare elapsed times with Assert.Equal.
    /// </summary>
    private float FramesUntilRespawn()
    {
        while (W.Local.IsDead())
        {
            Time.StepFrame(0.5f);
        }
        return Time.time;
    }

    [Fact]
    public void Pvp_death_lengthens_the_respawn_and_holds_the_fade_through_the_extra_part()
    {
        float died = Time.time;
        // A hit with no attacker is a plain death: the 10 s respawn, and no KillEvent to the other
        // machine.
        W.Local.Damage(World.Hit(null, 200f));
        Assert.Equal(10f, FramesUntilRespawn() - died);
        Assert.Equal(0, World.Sent(W.Peer2, "KillEvent"));

        died = KillLocal();
        // After 10 s, when a plain death would respawn, the loading screen is still clear; at 20.5
        // s it has started fading in, ahead of the respawn at 30 s (10 plus the 20 s extra delay).
        W.Frames(10f);
        Assert.Equal(0f, Hud.instance.m_loadingScreen.alpha);
        W.Frames(10.5f);
        Assert.True(Hud.instance.m_loadingScreen.alpha > 0f);
        Assert.Equal(30f, FramesUntilRespawn() - died);
        Assert.Contains("Respawn fired 30.00s after death (PvP death", W.NewLog());
        Assert.False(ModState.Death.Pending);
    }

    [Fact]
    public void Death_overlay_names_the_killer_and_counts_down_until_the_respawn()
    {
        KillLocal();
        W.Frames(1f);
        // One second into a 30 s wait the countdown shows 29; eleven seconds in it shows 19.
        Assert.Equal(new[] { "Killed by Bjorn", "Respawning in 29" }, W.OverlayLines());
        W.Frames(10f);
        Assert.Equal("Respawning in 19", W.OverlayLines()[1]);
        FramesUntilRespawn();
        // One more frame after the respawn is needed before the overlay lines are empty.
        W.Frames(0.5f);
        Assert.Empty(W.OverlayLines());

        // With the device type set to Null, as in a process without graphics, registering the
        // overlay must create no GameObject; the count of live GameObjects is compared before and
        // after, and the device is set back to Vulkan.
        int holders = Resources.FindObjectsOfTypeAll<GameObject>().Length;
        SystemInfo.graphicsDeviceType = UnityEngine.Rendering.GraphicsDeviceType.Null;
        UI.DeathOverlay.Register();
        SystemInfo.graphicsDeviceType = UnityEngine.Rendering.GraphicsDeviceType.Vulkan;
        Assert.Equal(holders, Resources.FindObjectsOfTypeAll<GameObject>().Length);
    }

    [Fact]
    public void Pvp_death_is_reported_logged_and_announced()
    {
        PluginConfig.AnnounceKills.Value = true;
        // This position is expected back in the kill log as pos=(1,2,3).
        W.Local.transform.position = new Vector3(1f, 2f, 3f);
        KillLocal();
        Assert.Equal(1, World.Sent(W.Peer2, "KillEvent"));
        Assert.Equal(0, World.Sent(W.Net.m_peers[1], "KillEvent"));
        Assert.Contains("[server] ", W.NewLog());
        Assert.Contains("KILL victim=Ragnar (1001) attacker=Bjorn (1002) source=Player final=Player pos=(1,2,3)", W.NewLog());
        // The kill is expected to leave no replicated combat entry for Ragnar's id 1001.
        Assert.Null(ModState.Replicated.Get(1001));
        Assert.Equal("Ragnar was killed by Bjorn", Chat.instance.m_lines.Single());
        Assert.Equal("TopLeft: Ragnar was killed by Bjorn", MessageHud.instance.m_messages.Single());
    }

    [Fact]
    public void Server_combat_log_holds_each_hit_only_while_on()
    {
        // The log file's name is built from today's date by CombatLogFormat.FileName, so the test
        // reads the same file the plugin writes to now.
        string log = Path.Combine(W.Root, "PvPRespawnTimer", CombatLogFormat.FileName(System.DateTime.Now));
        W.Local.Damage(World.Hit(W.Bjorn));
        Assert.Contains("HIT victim=Ragnar (1001) attacker=Bjorn (1002) source=Player", File.ReadLines(log).Last());
        int lines = File.ReadAllLines(log).Length;
        // With the log off, the kill must add no line, so the line count taken before is compared
        // again.
        PluginConfig.ServerCombatLog.Value = false;
        KillLocal();
        Assert.Equal(lines, File.ReadAllLines(log).Length);
    }

    /// <summary>
    /// Puts the whole byte array into a package as one field, then builds a new package from its
    /// bytes, the form in which CombatEvent and KillEvent payloads are received.
    /// </summary>
    private static ZPackage Wrapped(byte[] bytes)
    {
        var package = new ZPackage();
        package.Write(bytes);
        return new ZPackage(package.GetArray());
    }

    [Fact]
    public void Server_accepts_only_the_peer_that_controls_the_victim_and_relays_to_ready_peers()
    {
        var attacker = new AttackerInfo(1001, "Ragnar", AttackSource.Player, 0);
        // Peer 2 reports a hit on 1002, which it controls, but names the victim Mallory: the log
        // shows Bjorn, so the name is taken from the id, not from the packet.
        NetworkManager.Instance.Receive("CombatEvent", 2, Wrapped(CombatEventPacket.FromHit(1002, "Mallory", attacker, 0).ToBytes()));
        Assert.Contains("HIT victim=Bjorn (1002)", W.NewLog());
        Assert.Equal((1, 0), (World.Sent(W.Peer2, "CombatEvent"), World.Sent(W.Net.m_peers[1], "CombatEvent")));
        Assert.Equal("Bjorn", ModState.Replicated.Get(1002).VictimName); // the listen server is a client too

        // Peer 2 does not control Ragnar (1001), so this kill is dropped and nothing is relayed;
        // the two-byte CombatEvent after it cannot be read as a packet and is dropped too.
        NetworkManager.Instance.Receive("KillEvent", 2, Wrapped(KillEventPacket.FromDeath(1001, "Ragnar", attacker, FinalBlow.Player, 0, 0, 0, 0).ToBytes()));
        NetworkManager.Instance.Receive("CombatEvent", 2, Wrapped(new byte[] { 9, 9 }));
        Assert.Contains("Dropped a KillEvent from peer 2: it does not control victim 1001", W.NewLog());
        Assert.Contains("Dropped a malformed CombatEvent from peer 2", W.NewLog());
        Assert.Equal(0, World.Sent(W.Peer2, "KillEvent"));
    }

    [Fact]
    public void Server_settings_win_and_listeners_follow()
    {
        // The server's values replace local ones: combat becomes 120, while DebugLogging stays
        // true despite the server's False, so that entry is not taken from the server.
        SynchronizationManager.Instance.ReceiveServerValues(new System.Collections.Generic.Dictionary<string, string>
        {
            { "1 - Combat/CombatDurationSeconds", "120" },
            { "9 - Debug/DebugLogging", "False" },
        }, initial: true);
        Assert.Equal(120f, PluginConfig.CombatDurationSeconds.Value);
        Assert.True(PluginConfig.DebugLogging.Value);
        Assert.Contains("Received server config: combat=120s", W.NewLog());
        W.Local.Damage(World.Hit(W.Bjorn));
        Assert.Equal(120f, W.Local.GetSEMan().GetStatusEffect(InCombatEffect.NameHash).m_ttl);

        // A later, non-initial update to 30 is logged differently and also rewrites the time left
        // on the running In Combat effect.
        SynchronizationManager.Instance.ReceiveServerValues(new System.Collections.Generic.Dictionary<string, string>
        {
            { "1 - Combat/CombatDurationSeconds", "30" },
        }, initial: false);
        Assert.Contains("Server config updated: combat=30s", W.NewLog());
        Assert.Equal(30f, W.Local.GetSEMan().GetStatusEffect(InCombatEffect.NameHash).m_ttl);
    }

    [Fact]
    public void Console_commands_preview_the_overlay_and_print_its_state()
    {
        // Preview 3 shows a fake death by Preview; one second later the countdown reads 2, and a
        // preview of 0 clears it after the next frame.
        Console.instance.TryRunCommand("pvprt_preview 3");
        W.Frames(1f);
        Assert.Equal(new[] { "Killed by Preview", "Respawning in 2" }, W.OverlayLines());
        Console.instance.TryRunCommand("pvprt_overlay");
        Assert.StartsWith("Death overlay: visible=True, sortingOrder=1,", Console.instance.m_lines.Last());
        Console.instance.TryRunCommand("pvprt_preview 0");
        W.Frames(0.5f);
        Assert.Empty(W.OverlayLines());
        // A non-number argument prints the usage line instead of starting a preview.
        Console.instance.TryRunCommand("pvprt_preview soon");
        Assert.StartsWith("Usage: pvprt_preview <seconds>", Console.instance.m_lines.Last());
    }

    [Fact]
    public void Logout_spawn_and_session_end_clear_the_state()
    {
        KillLocal();
        Game.instance.Logout();
        Assert.False(ModState.Death.Pending);

        // Ragnar is brought back to full health after the kill before the fire hit that fills the
        // ledger.
        W.Local.m_health = 100f;
        W.Local.Damage(World.Hit(W.Bjorn, 1f, fire: 10f));
        // Key 42 can be taken once and then is blocked; after Game is destroyed it can be taken
        // again, so ending the session clears the throttle along with the ledger and the fire
        // source.
        Assert.True(ModState.EventThrottle.TryAcquire(42) && !ModState.EventThrottle.TryAcquire(42));
        Object.Destroy(Game.instance);
        Assert.Null(ModState.Ledger.LastAttacker);
        Assert.Null(ModState.Ledger.GetDotSource(DotKind.Fire));
        Assert.True(ModState.EventThrottle.TryAcquire(42));
    }

    [Fact]
    public void Debug_lines_trace_credits_only_while_debug_logging_is_on()
    {
        W.Local.Damage(World.Hit(W.Bjorn));
        Assert.Contains("[debug] In Combat: hit credited to Bjorn", W.NewLog());
        W.Reset();
        PluginConfig.DebugLogging.Value = false;
        W.Local.Damage(World.Hit(W.Bjorn));
        Assert.DoesNotContain("[debug]", W.NewLog());
    }

    [Fact]
    public void Destroying_the_plugin_removes_its_patches()
    {
        // Destroying the plugin is expected to unpatch it, so a PvP hit then credits no one.
        Object.Destroy(W.Plugin);
        try
        {
            W.Local.Damage(World.Hit(W.Bjorn));
            Assert.Null(ModState.Ledger.LastAttacker);
        }
        finally
        {
            // Re-applies every Harmony patch of the plugin assembly under the plugin GUID in
            // finally, so later tests run patched even if the assertion fails.
            new Harmony(Plugin.PluginGuid).PatchAll(typeof(Plugin).Assembly);
        }
    }
}
