/*
 * Forwards messages to the BepInEx log source given to Init and drops them until Init runs. Debug
 * lines also need the DebugLogging setting, which stays null until the config is bound.
 */
using BepInEx.Logging;

namespace PvPRespawnTimer;

internal static class Log
{
    private static ManualLogSource _source;

    public static void Init(ManualLogSource source) => _source = source;

    public static void Info(string message) => _source?.LogInfo(message);

    public static void Warning(string message) => _source?.LogWarning(message);

    public static void Error(string message) => _source?.LogError(message);

    public static void Debug(string message)
    {
        if (PluginConfig.DebugLogging != null && PluginConfig.DebugLogging.Value)
        {
            _source?.LogInfo("[debug] " + message);
        }
    }
}
