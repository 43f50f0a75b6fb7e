using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace PvPRespawnTimer.Combat;

/// <summary>
/// The In Combat status effect, registered once through Jotunn. It lasts CombatDurationSeconds and
/// follows every change of that setting, local or from the server.
/// </summary>
internal static class InCombatEffect
{
    public const string EffectName = "SE_PvPRT_InCombat";
    public static readonly int NameHash = EffectName.GetStableHashCode();

    private static StatusEffect _effect;

    public static void Register()
    {
        LocalizationManager.Instance.GetLocalization().AddTranslation("English", new Dictionary<string, string>
        {
            { "pvprt_in_combat", "In Combat" },
        });

        _effect = ScriptableObject.CreateInstance<StatusEffect>();
        _effect.name = EffectName;
        _effect.m_name = "$pvprt_in_combat";
        _effect.m_ttl = PluginConfig.CombatDurationSeconds.Value;
        ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(_effect, fixReference: false));

        PluginConfig.Changed += ApplyDuration;
    }

    /// <summary>The new duration goes to the registered effect and to the one on the local player.</summary>
    private static void ApplyDuration()
    {
        float duration = PluginConfig.CombatDurationSeconds.Value;
        _effect.m_ttl = duration;
        StatusEffect active = Player.m_localPlayer?.GetSEMan().GetStatusEffect(NameHash);
        if (active != null)
        {
            active.m_ttl = duration;
        }
    }
}
