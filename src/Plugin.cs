/*
 * Entry point of the BepInEx plugin. On load it sets up logging, copies an older config file into
 * place if one is needed, binds the settings, registers the effect, commands, RPCs and overlay,
 * then applies every Harmony patch in the assembly. The network compatibility attribute requires
 * everyone to have the mod at a matching minor version. Unloading removes the patches again.
 */
using System;
using System.IO;
using BepInEx;
using HarmonyLib;
using Jotunn.Utils;

namespace PvPRespawnTimer;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInDependency(Jotunn.Main.ModGuid)]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
public class Plugin : BaseUnityPlugin
{
    public const string PluginGuid = "ValvoVex.PvPRespawnTimer";

    private static readonly string LegacyPluginGuid = "evtetix" + "." + "PvPRespawnTimer";
    public const string PluginName = "PvP Respawn Timer";
    public const string PluginVersion = "1.0.2";

    internal static Plugin Instance { get; private set; }

    private readonly Harmony _harmony = new Harmony(PluginGuid);

    private void Awake()
    {
        Instance = this;
        Log.Init(Logger);
        // Runs before Bind so the entries pick up any values copied into the reloaded file.
        CarryOverLegacyConfig();
        PluginConfig.Bind(Config);

        Combat.InCombatEffect.Register();
        Commands.DebugCommands.Register();
        Network.TrapHitRpc.Register();
        Network.CombatEventsRpc.Register();
        UI.DeathOverlay.Register();

        _harmony.PatchAll(typeof(Plugin).Assembly);

        Log.Info($"{PluginName} {PluginVersion} loaded " +
                 $"(Valheim {Version.CurrentVersion}, network {42u}, " +
                 $"dedicated={IsDedicatedProcess()}). Config: {PluginConfig.Describe()}");
    }

    private void CarryOverLegacyConfig()
    {
        try
        {
            string newConfigPath = Config.ConfigFilePath;
            string legacyConfigPath = Path.Combine(Paths.ConfigPath, LegacyPluginGuid + ".cfg");
            // Never overwrites an existing config: the copy happens only when the current file is
            // missing and the file named after LegacyPluginGuid exists.
            if (File.Exists(newConfigPath) || !File.Exists(legacyConfigPath))
            {
                return;
            }

            File.Copy(legacyConfigPath, newConfigPath);
            Config.Reload();
            Log.Info("Copied settings from the config file used before 1.0.2 to " + PluginGuid + ".cfg (the old file was left in place).");
        }
        catch (Exception exception)
        {
            Log.Warning("Could not carry over the old config file, using defaults: " + exception.Message);
        }
    }

    private void OnDestroy() => _harmony.UnpatchSelf();

    /// <summary>
    /// True when the process name contains "server" in any letter case; it is only used in the load
    /// message.
    /// </summary>
    private static bool IsDedicatedProcess() => Paths.ProcessName.IndexOf("server", StringComparison.OrdinalIgnoreCase) >= 0;
}
