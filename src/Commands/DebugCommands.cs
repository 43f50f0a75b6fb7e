/*
 * Adds two console commands through Jotunn's CommandManager once Register is called, and both hand
 * off to DeathOverlay. pvprt_preview parses one number of seconds and asks DeathOverlay.Preview to
 * show the overlay for that long, while pvprt_overlay only prints DeathOverlay.Describe().
 */
using System.Globalization;
using Jotunn.Entities;
using Jotunn.Managers;
using PvPRespawnTimer.UI;

namespace PvPRespawnTimer.Commands;

/// <summary>
/// Console commands for testing the death overlay: preview it for N seconds (0 cancels) and print its state.
/// </summary>
internal static class DebugCommands
{
    public static void Register()
    {
        CommandManager.Instance.AddConsoleCommand(new PreviewCommand());
        CommandManager.Instance.AddConsoleCommand(new StateCommand());
    }

    private sealed class PreviewCommand : ConsoleCommand
    {
        public override string Name => "pvprt_preview";

        public override string Help => "Usage: pvprt_preview <seconds> - shows the death overlay for that long (0 cancels)";

        public override void Run(string[] args)
        {
            // Exactly one argument is accepted, parsed with the invariant culture so that "2.5"
            // reads the same on any locale; NumberStyles.Float also lets a sign or exponent
            // through, as in "-1" or "1e2".
            if (args.Length != 1 || !double.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds))
            {
                Console.instance.Print(Help);
                return;
            }

            // When Preview returns false, the overlay's current state is printed instead of a
            // confirmation.
            if (!DeathOverlay.Preview(seconds))
            {
                Console.instance.Print("Death overlay: " + DeathOverlay.Describe());
            }
            else
            {
                // A value above 0 is echoed with at most one decimal, so 3 shows as "3s" and 2.5
                // as "2.5s"; 0 or less reads as cancelled.
                Console.instance.Print(seconds > 0 ? $"Death overlay preview for {seconds:0.#}s" : "Death overlay preview cancelled");
            }
        }
    }

    private sealed class StateCommand : ConsoleCommand
    {
        public override string Name => "pvprt_overlay";

        public override string Help => "Usage: pvprt_overlay - prints the death overlay's state";

        public override void Run(string[] args)
        {
            Console.instance.Print("Death overlay: " + DeathOverlay.Describe());
        }
    }
}
