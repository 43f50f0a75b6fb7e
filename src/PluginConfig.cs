/*
 * Declares the mod's settings, bounds the numeric ones, and marks all but DebugLogging as synced,
 * so clients receive the server's values through Jotunn. Bind must run once at startup before any
 * entry is read. It also routes both local edits and server synchronization into one Changed
 * event, so listeners react the same way whichever source changed a value.
 */
using System;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;

namespace PvPRespawnTimer;

/// <summary>
/// Config entries and the rule that the server value wins.
/// </summary>
internal static class PluginConfig
{
    private const string CombatSection = "1 - Combat";
    private const string AttributionSection = "2 - Attribution";
    private const string ServerSection = "3 - Server";
    private const string DebugSection = "9 - Debug";

    public static ConfigEntry<float> CombatDurationSeconds { get; private set; }
    public static ConfigEntry<float> PvpExtraRespawnDelaySeconds { get; private set; }
    public static ConfigEntry<bool> CountDamageOverTime { get; private set; }
    public static ConfigEntry<bool> CountTrapsAndDefenses { get; private set; }
    public static ConfigEntry<bool> CountTames { get; private set; }
    public static ConfigEntry<bool> CountSummons { get; private set; }
    public static ConfigEntry<bool> ServerCombatLog { get; private set; }
    public static ConfigEntry<bool> AnnounceKills { get; private set; }
    public static ConfigEntry<bool> DebugLogging { get; private set; }

    /// <summary>Fired on the main thread after any accepted local or server config value changes.</summary>
    public static event Action Changed;

    public static void Bind(ConfigFile config)
    {
        // Saving is paused while the entries are bound, so the file is written once at the end
        // instead of once per entry. The caller's previous setting is restored afterwards.
        bool previousSave = config.SaveOnConfigSet;
        config.SaveOnConfigSet = false;

        // The range keeps this between 5 and 600 seconds; the combat ledgers read it on every use.
        CombatDurationSeconds = config.BindConfig(CombatSection, "CombatDurationSeconds", 60f,
            "How long In Combat lasts after the last hit from another player. Each player hit refreshes it to full.",
            synced: true, order: 2, acceptableValues: new AcceptableValueRange<float>(5f, 600f));

        // The allowed range is 0 to 600 seconds, and 0 adds no time.
        PvpExtraRespawnDelaySeconds = config.BindConfig(CombatSection, "PvpExtraRespawnDelaySeconds", 50f,
            "Seconds added to vanilla's respawn delay (~10 s) when you die while In Combat. The fade to black is held for this long.",
            synced: true, order: 1, acceptableValues: new AcceptableValueRange<float>(0f, 600f));

        CountDamageOverTime = config.BindConfig(AttributionSection, "CountDamageOverTime", true,
            "Fire, spirit and poison ticks from a player's attack count as that player's damage.",
            synced: true, order: 4);

        CountTrapsAndDefenses = config.BindConfig(AttributionSection, "CountTrapsAndDefenses", true,
            "Player-built traps and turrets count as their builder's damage.",
            synced: true, order: 3);

        CountTames = config.BindConfig(AttributionSection, "CountTames", true,
            "A player's tamed creatures count as that player's damage.",
            synced: true, order: 2);

        CountSummons = config.BindConfig(AttributionSection, "CountSummons", true,
            "A player's staff summons count as that player's damage.",
            synced: true, order: 1);

        ServerCombatLog = config.BindConfig(ServerSection, "ServerCombatLog", true,
            "The server writes every player hit and PvP kill to BepInEx/PvPRespawnTimer/combat-YYYY-MM-DD.log.",
            synced: true, order: 2);

        AnnounceKills = config.BindConfig(ServerSection, "AnnounceKills", false,
            "Show \"X was killed by Y\" in chat for everyone.",
            synced: true, order: 1);

        // Not synced, so each machine keeps its own value; Log.Debug checks it for every message.
        DebugLogging = config.BindConfig(DebugSection, "DebugLogging", false, "Verbose logging for testing. Local only.",
            synced: false);

        config.Save();
        config.SaveOnConfigSet = previousSave;

        // Local edits to any entry raise Changed.
        config.SettingChanged += (_, __) => RaiseChanged();

        // Fires on the first sync after connecting and on later server updates. Both cases are
        // logged with the full settings summary and raise Changed.
        SynchronizationManager.OnConfigurationSynchronized += (_, args) =>
        {
            Log.Info(args.InitialSynchronization ? "Received server config: " + Describe() : "Server config updated: " + Describe());
            RaiseChanged();
        };
    }

    /// <summary>
    /// One-line summary for logs. The 0.# format drops a trailing zero, so 60 prints as 60s and
    /// 12.5 as 12.5s.
    /// </summary>
    public static string Describe() =>
        $"combat={CombatDurationSeconds.Value:0.#}s, extraDelay={PvpExtraRespawnDelaySeconds.Value:0.#}s, " +
        $"dot={CountDamageOverTime.Value}, traps={CountTrapsAndDefenses.Value}, tames={CountTames.Value}, " +
        $"summons={CountSummons.Value}, log={ServerCombatLog.Value}, announce={AnnounceKills.Value}, debug={DebugLogging.Value}";

    /// <summary>
    /// A throwing subscriber would stop later subscribers and escape into the config or sync
    /// callback, so the exception is logged instead of propagated.
    /// </summary>
    private static void RaiseChanged()
    {
        try
        {
            Changed?.Invoke();
        }
        catch (Exception exception)
        {
            Log.Error("Config change handler failed: " + exception);
        }
    }
}
