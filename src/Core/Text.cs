using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace PvPRespawnTimer.Core;

/// <summary>
/// Names and lines of the server's combat log.
/// </summary>
public static class CombatLogFormat
{
    public static string FileName(DateTime date)
    {
        return "combat-" + date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".log";
    }

    public static string HitLine(DateTime time, CombatEventPacket p)
    {
        return FormattableString.Invariant(
            $"{time:yyyy-MM-dd HH:mm:ss} HIT victim={TextSanitizer.Clean(p.VictimName)} ({p.VictimId}) attacker={TextSanitizer.Clean(p.AttackerName)} ({p.AttackerId}) source={p.Source}");
    }

    public static string KillLine(DateTime time, KillEventPacket p)
    {
        return FormattableString.Invariant(
            $"{time:yyyy-MM-dd HH:mm:ss} KILL victim={TextSanitizer.Clean(p.VictimName)} ({p.VictimId}) attacker={TextSanitizer.Clean(p.AttackerName)} ({p.AttackerId}) source={p.Source} final={p.FinalBlow} pos=({p.X:0.#},{p.Y:0.#},{p.Z:0.#})");
    }
}

/// <summary>
/// Makes player names safe for rich-text chat and single-line logs.
/// </summary>
public static class TextSanitizer
{
    /// <summary>Removes markup tags and control characters and trims; null gives "".</summary>
    public static string Clean(string name)
    {
        if (name == null)
        {
            return "";
        }
        var builder = new StringBuilder(name.Length);
        foreach (char c in Regex.Replace(name, "<[^>]*>", ""))
        {
            if (!char.IsControl(c) && c != '\u2028' && c != '\u2029')
            {
                builder.Append(c);
            }
        }
        return builder.ToString().Trim();
    }
}

/// <summary>
/// The two lines of the death overlay, filled into localized templates.
/// </summary>
public static class DeathOverlayText
{
    public static string KilledBy(string template, string name)
    {
        return (template ?? "Killed by {name}").Replace("{name}", string.IsNullOrEmpty(name) ? "unknown" : name);
    }

    public static string Countdown(string template, int seconds)
    {
        return (template ?? "Respawning in {seconds}").Replace("{seconds}", seconds.ToString(CultureInfo.InvariantCulture));
    }
}
