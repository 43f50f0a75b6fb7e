/*
 * Reads the game's last hit through Harmony's private field injection, and the original death
 * handling still runs in every case. Arming and kill reporting sit in separate try blocks, so a
 * failed report cannot undo the delay.
 */
using HarmonyLib;
using PvPRespawnTimer.Core;

namespace PvPRespawnTimer.Patches;

/// <summary>
/// Prefix on the local player's death: arms the PvP respawn delay when In Combat and reports the kill.
/// </summary>
[HarmonyPatch(typeof(Player), "OnDeath")]
internal static class PlayerOnDeathPatch
{
    private static void Prefix(Player __instance, HitData ___m_lastHit)
    {
        Player player = Player.m_localPlayer;
        if (player == null || __instance != player)
        {
            return;
        }

        AttackerInfo last = null;
        try
        {
            // Marked for every local death, before the combat check decides between the PvP and
            // vanilla delays.
            RespawnTiming.MarkDeath();

            if (!Combat.CombatStatus.IsActive(player))
            {
                // Clearing here drops any state left from an earlier death, so a plain death gets
                // no extra delay.
                ModState.Death.Clear();
                Log.Debug("Died, not In Combat: vanilla respawn");
                return;
            }

            last = ModState.Ledger.LastAttacker;
            // Armed even when no attacker is recorded, so the delay still applies; only the report
            // is skipped.
            ModState.Death.Arm(last);
        }
        catch (System.Exception exception)
        {
            Log.Error("PlayerOnDeathPatch (respawn) failed: " + exception);
            return;
        }

        if (last == null)
        {
            Log.Warning("Died while In Combat but no attacker is recorded; PvP timer applies, no KillEvent sent");
            return;
        }

        try
        {
            FinalBlow blow = FinalBlowClassifier.Classify(player, ___m_lastHit, last, ModState.Clock.Now);
            Log.Debug($"Died while In Combat: credit {last}, final blow {blow}");
            Network.CombatEventsRpc.SendKill(player, last, blow);
        }
        catch (System.Exception exception)
        {
            Log.Error("PlayerOnDeathPatch (KillEvent) failed: " + exception);
        }
    }
}
