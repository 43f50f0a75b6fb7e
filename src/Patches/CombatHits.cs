using PvPRespawnTimer.Combat;
using PvPRespawnTimer.Core;
using PvPRespawnTimer.Network;

namespace PvPRespawnTimer.Patches;

/// <summary>
/// The shared recording step for a locally verified hit - resolve facts to an attacker (Core.Attribution),
/// record it in the ledger, apply or refresh the in-combat status, and relay the hit through the
/// networking layer.
/// </summary>
internal static class CombatHits
{
    public static AttackerInfo Record(Player local, AttackFacts facts)
    {
        ModState.RefreshSelfId();

        AttackerInfo info = Attribution.Resolve(facts, ModState.Ledger.SelfPlayerId, CurrentSettings(), ModState.Ledger, ModState.Clock.Now);
        if (info == null || !ModState.Ledger.RecordHit(info))
        {
            return null;
        }

        CombatStatus.ApplyOrRefresh(local);

        Log.Debug($"In Combat: hit credited to {info}");

        // Relays the hit to the server, which logs it and passes it on to every client.
        CombatEventsRpc.OnLocalHit(local, info);
        return info;
    }

    private static AttributionSettings CurrentSettings()
    {
        return new AttributionSettings
        {
            CountDamageOverTime = PluginConfig.CountDamageOverTime.Value,
            CountTrapsAndDefenses = PluginConfig.CountTrapsAndDefenses.Value,
            CountTames = PluginConfig.CountTames.Value,
            CountSummons = PluginConfig.CountSummons.Value,
        };
    }
}
