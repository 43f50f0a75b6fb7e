using System;
using System.IO;
using BepInEx;
using PvPRespawnTimer.Core;

namespace PvPRespawnTimer.Network;

/// <summary>
/// The server's combat log: every accepted combat packet, appended as one line to a daily file in
/// BepInEx/PvPRespawnTimer (file name from CombatLogFormat, by local date). Only written when the
/// ServerCombatLog setting is on. Best-effort: a write failure warns once and is never fatal.
/// </summary>
internal static class CombatLogFile
{
    private static readonly System.Text.Encoding Utf8NoBom = new System.Text.UTF8Encoding(false);
    private static bool _warned;

    public static string Folder
    {
        get { return Path.Combine(Paths.BepInExRootPath, "PvPRespawnTimer"); }
    }

    public static void Append(string line)
    {
        if (PluginConfig.ServerCombatLog == null || !PluginConfig.ServerCombatLog.Value)
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(Folder);
            string path = Path.Combine(Folder, CombatLogFormat.FileName(DateTime.Now));
            File.AppendAllText(path, line + Environment.NewLine, Utf8NoBom);
            _warned = false;
        }
        catch (Exception e)
        {
            if (!_warned)
            {
                _warned = true;
                Log.Warning("Could not write the combat log: " + e.Message);
            }
        }
    }
}
