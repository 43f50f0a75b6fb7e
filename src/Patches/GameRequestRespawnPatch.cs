using System;
using HarmonyLib;
using PvPRespawnTimer.Core;

namespace PvPRespawnTimer.Patches;

/// <summary>
/// Core of the mod: when a respawn is requested after the player's own death, lengthen the delay if that
/// death was armed as a PvP kill. PvpDeathState decides; we modify <paramref name="delay"/> before vanilla
/// uses it.
/// </summary>
[HarmonyPatch(typeof(Game), nameof(Game.RequestRespawn))]
internal static class GameRequestRespawnPatch
{
    private static void Prefix(ref float delay, bool afterDeath)
    {
        try
        {
            PvpDeathState state = ModState.Death;
            bool wasArmed = state.Armed;
            float vanillaDelay = delay;

            delay = (float)state.OnRespawnRequested(afterDeath, vanillaDelay, PluginConfig.PvpExtraRespawnDelaySeconds.Value);

            if (wasArmed && state.Pending)
            {
                Log.Info($"PvP death: respawn in {delay:0.0}s (vanilla {vanillaDelay:0.#}s + extra "
                    + $"{state.TotalDelay - state.VanillaDelay:0.#}s), killed by {(state.KillerName.Length > 0 ? state.KillerName : "unknown")}");
            }
            else if (afterDeath)
            {
                Log.Debug($"RequestRespawn after death: {delay:0.0}s (pending={state.Pending})");
            }
        }
        catch (Exception e)
        {
            Log.Error("GameRequestRespawnPatch failed (vanilla delay kept): " + e);
        }
    }
}
