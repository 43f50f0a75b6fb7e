/*
 * Builds one listen-server scene that every test in the Plugin collection shares: a host ZNet;
 * chat, message and console objects; a HUD with a loading screen; the local player 1001; a remote
 * player 1002 owned by peer 2; and a peer that is not ready. The plugin is loaded last so that it
 * finds all of these. Reset runs before each test and puts players, peers, messages and settings
 * back to a known state. NewLog reads only what the log file gained after that reset, and Frames
 * advances time in half-second steps.
 */
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using PvPRespawnTimer;
using TMPro;
using UnityEngine;
using Xunit;

namespace PvPRespawnTimer.Tests;

/// <summary>
/// One listen server with the plugin loaded once (the plugin's state and patches are process-wide):
/// the local player Ragnar (1001) on this machine (uid 1), Bjorn (1002) on peer 2, a peer 3 not ready.
/// Only an old-name settings file is there before the load.
/// </summary>
public sealed class World
{
    /// <summary>
    /// A fresh directory under the temp path for each World, so settings and log files start empty
    /// of earlier runs.
    /// </summary>
    public readonly string Root = Path.Combine(Path.GetTempPath(), "pvprt-tests-" + System.Guid.NewGuid().ToString("N"), "BepInEx");
    public readonly ZNet Net;
    public readonly Player Local;
    public readonly Player Bjorn;
    public readonly Plugin Plugin;
    /// <summary>
    /// Length of the log file at the last Reset, where NewLog starts reading.
    /// </summary>
    private long _logMark;

    public World()
    {
        // The root path and the config file are set up before the plugin is created, so its
        // settings load from under this root.
        Directory.CreateDirectory(Path.Combine(Root, "config"));
        Paths.BepInExRootPath = Root;
        // The file holds a duration of 2 and a delay of 20. Reset later sets the duration to 5
        // through the config entries.
        File.WriteAllText(Path.Combine(Root, "config", "evtetix.PvPRespawnTimer.cfg"),
            "[1 - Combat]\nCombatDurationSeconds = 2\nPvpExtraRespawnDelaySeconds = 20\n");

        Net = new GameObject("ZNet").AddComponent<ZNet>();
        Net.m_uid = 1;
        Net.m_isServer = true;
        new GameObject("Chat", typeof(Chat), typeof(MessageHud), typeof(Console));
        var canvas = new GameObject("GuiRoot", typeof(Canvas), typeof(Hud));
        var loading = new GameObject("LoadingScreen", typeof(CanvasGroup));
        loading.transform.SetParent(canvas.transform, false);
        var tip = new GameObject("Tip", typeof(TextMeshProUGUI));
        tip.transform.SetParent(loading.transform, false);
        tip.GetComponent<TextMeshProUGUI>().font = new TMP_FontAsset { name = "AveriaSerifLibre" };
        Hud.instance.m_loadingScreen = loading.GetComponent<CanvasGroup>();

        Local = NewPlayer(1001, "Ragnar");
        Player.m_localPlayer = Local;
        Bjorn = NewPlayer(1002, "Bjorn");
        // Owner 2 matches the uid of the first peer, and that peer's character id points at this
        // player's ZDO, which links the remote player to its connection.
        Bjorn.GetComponent<ZNetView>().GetZDO().SetOwner(2);
        Net.m_peers.Add(new ZNetPeer { m_uid = 2, m_characterID = Bjorn.GetComponent<ZNetView>().GetZDO().m_uid, m_playerName = "Bjorn" });
        // Peer 3 has no character and is not ready.
        Net.m_peers.Add(new ZNetPeer { m_uid = 3, m_playerName = "Sleeper", m_ready = false });
        new GameObject("Game", typeof(Game));

        // Added last so that everything it looks up already exists.
        Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
    }

    /// <summary>
    /// The first peer added, uid 2.
    /// </summary>
    public ZNetPeer Peer2 => Net.m_peers[0];
    public Collider LocalCollider => Local.GetComponent<Collider>();

    private static Player NewPlayer(long id, string name)
    {
        Player player = new GameObject(name, typeof(ZNetView), typeof(Player), typeof(Collider)).GetComponent<Player>();
        player.SetPlayerID(id, name);
        return player;
    }

    /// <summary>The end of a game session and a new one, as the game does it, with the settings of the fixture.</summary>
    public void Reset()
    {
        // Replacing the Game object reproduces one session ending and another starting.
        Object.Destroy(Game.instance);
        new GameObject("Game", typeof(Game));
        foreach (Player player in new[] { Local, Bjorn })
        {
            player.m_health = 100f;
            player.GetSEMan().RemoveAllStatusEffects();
        }
        Net.m_isServer = true;
        Net.m_isDedicated = false;
        // Clears what each peer received, which Sent counts.
        Net.m_peers.ForEach(p => p.m_received.Clear());
        Chat.instance.m_lines.Clear();
        MessageHud.instance.m_messages.Clear();
        Console.instance.m_lines.Clear();
        // The fixture's settings are 5 seconds of combat and 20 seconds of extra delay, with every
        // attribution switch, the server log and debug logging on, and kill announcements off.
        PluginConfig.CombatDurationSeconds.Value = 5f;
        PluginConfig.PvpExtraRespawnDelaySeconds.Value = 20f;
        foreach (var entry in new[] { PluginConfig.CountDamageOverTime, PluginConfig.CountTrapsAndDefenses, PluginConfig.CountTames,
                     PluginConfig.CountSummons, PluginConfig.ServerCombatLog, PluginConfig.DebugLogging })
        {
            entry.Value = true;
        }
        PluginConfig.AnnounceKills.Value = false;
        // One frame lets the new session start before the log mark is taken, so that output stays
        // out of NewLog.
        Time.StepFrame(0.5f);
        _logMark = new FileInfo(LogFile).Length;
    }

    public string LogFile => Path.Combine(Root, "LogOutput.log");

    /// <summary>What the plugin logged since the test began.</summary>
    public string NewLog()
    {
        // ReadWrite sharing lets the file open while another handle still has it open for writing.
        using var stream = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        stream.Position = _logMark;
        return new StreamReader(stream).ReadToEnd();
    }

    public static HitData Hit(Character attacker, float damage = 10f, float fire = 0f)
    {
        var hit = new HitData { m_damage = new HitData.DamageTypes { m_damage = damage, m_fire = fire } };
        hit.SetAttacker(attacker);
        return hit;
    }

    public void Frames(float seconds)
    {
        // Steps of 0.5 seconds are rounded up, so 1.2 seconds runs three frames, or 1.5 seconds of
        // game time.
        for (float t = 0f; t < seconds; t += 0.5f)
        {
            Time.StepFrame(0.5f);
        }
    }

    /// <summary>
    /// Text of active text objects, leaving out the loading-screen tip.
    /// </summary>
    public string[] OverlayLines() => Resources.FindObjectsOfTypeAll<TextMeshProUGUI>()
        .Where(t => t.gameObject.activeInHierarchy && t.gameObject.name != "Tip").Select(t => t.text).ToArray();

    /// <summary>
    /// Counts the calls of one RPC name that a peer has received.
    /// </summary>
    public static int Sent(ZNetPeer peer, string rpc) => peer.m_received.Count(r => r.rpc == rpc);
}

/// <summary>
/// A collection fixture: xUnit builds one World for all classes in the Plugin collection and runs
/// them one after another.
/// </summary>
[CollectionDefinition("Plugin")]
public sealed class PluginCollection : ICollectionFixture<World>
{
}

[Collection("Plugin")]
public abstract class WorldTest
{
    protected readonly World W;

    /// <summary>
    /// xUnit constructs the test class anew for each test, so every test starts from a world that
    /// has just been reset.
    /// </summary>
    protected WorldTest(World world)
    {
        W = world;
        W.Reset();
    }
}
