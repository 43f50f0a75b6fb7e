using System;
using HarmonyLib;
using PvPRespawnTimer.Core;
using UnityEngine;

namespace PvPRespawnTimer.Patches;

/// <summary>
/// While the extra PvP delay is running, keeps the loading-screen fade at zero alpha, so the vanilla fade
/// only runs once the hold is released (see PvpDeathState). After an ordinary death this patch does nothing.
/// Priority Last: runs after any other UpdateBlackScreen postfix.
/// </summary>
[HarmonyPatch(typeof(Hud), "UpdateBlackScreen")]
internal static class HudUpdateBlackScreenPatch
{
    private static bool _holding;
    private static bool _errorLogged;

    [HarmonyPriority(Priority.Last)]
    private static void Postfix(Hud __instance, Player player)
    {
        try
        {
            bool hold = ShouldHold(player);
            if (hold)
            {
                CanvasGroup surface = __instance.m_loadingScreen;
                if (surface != null)
                {
                    surface.alpha = 0f;
                }
            }

            if (hold != _holding)
            {
                _holding = hold;
                LogTransition(hold);
            }
        }
        catch (Exception e)
        {
            if (!_errorLogged)
            {
                _errorLogged = true;
                Log.Error("HudUpdateBlackScreenPatch failed (vanilla fade left alone): " + e);
            }
        }
    }

    private static bool ShouldHold(Player player)
    {
        // Only the dead local player's own screen, and never while the game is shutting down.
        if (player == null || !ReferenceEquals(player, Player.m_localPlayer) || !player.IsDead())
        {
            return false;
        }

        Game game = Game.instance;
        if (game == null || game.IsShuttingDown())
        {
            return false;
        }

        return ModState.Death.ShouldHoldFade;
    }

    private static void LogTransition(bool hold)
    {
        PvpDeathState state = ModState.Death;
        if (hold)
        {
            Log.Info($"Fade held: screen stays clear for {state.TimeLeft - state.VanillaDelay:0.0}s");
        }
        else if (state.Pending)
        {
            float fadeSeconds = Game.instance != null ? Game.instance.m_fadeTimeDeath : 0f;
            Log.Info($"Fade hold released with {state.TimeLeft:0.0}s left; vanilla fade runs ({fadeSeconds:0.#}s)");
        }
    }
}
