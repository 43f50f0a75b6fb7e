using System.Collections.Generic;
using PvPRespawnTimer.Core;

namespace PvPRespawnTimer.Combat;

/// <summary>
/// Links fire, spirit and poison ticks to the player whose hit applied them. A credited hit notes the
/// kinds it carries; once the game's RPC_Damage has run, each kind whose effect is now on the local player
/// is committed to the ledger with that attacker; a later tick of that kind is credited to them.
/// </summary>
internal static class DotTracker
{
    private static readonly (DotKind Kind, int Effect)[] Kinds =
    {
        (DotKind.Fire, SEMan.s_statusEffectBurning),
        (DotKind.Spirit, SEMan.s_statusEffectSpirit),
        (DotKind.Poison, SEMan.s_statusEffectPoison),
    };

    private static readonly List<DotKind> _pendingKinds = new List<DotKind>();
    private static AttackerInfo _pendingAttacker;

    public static void NotePending(HitData hit, AttackerInfo attacker)
    {
        _pendingKinds.Clear();
        _pendingAttacker = attacker;
        foreach ((DotKind kind, int _) in Kinds)
        {
            if (Amount(hit, kind) > 0f)
            {
                _pendingKinds.Add(kind);
            }
        }
    }

    public static void CommitPending(Player local)
    {
        foreach ((DotKind kind, int effect) in Kinds)
        {
            if (_pendingKinds.Contains(kind) && local.GetSEMan().HaveStatusEffect(effect))
            {
                ModState.Ledger.SetDotSource(kind, _pendingAttacker);
                Log.Debug($"{kind} on the local player is credited to {_pendingAttacker}");
            }
        }
        Reset();
    }

    /// <summary>The kind of a tick whose effect is on the player and whose source is committed, else null.</summary>
    public static DotKind? KindToCredit(Player local, HitData hit)
    {
        foreach ((DotKind kind, int effect) in Kinds)
        {
            if (Amount(hit, kind) > 0f && local.GetSEMan().HaveStatusEffect(effect) && ModState.Ledger.GetDotSource(kind) != null)
            {
                return kind;
            }
        }
        return null;
    }

    public static void Reset()
    {
        _pendingKinds.Clear();
        _pendingAttacker = null;
    }

    private static float Amount(HitData hit, DotKind kind)
    {
        switch (kind)
        {
            case DotKind.Fire:
                return hit.m_damage.m_fire;
            case DotKind.Spirit:
                return hit.m_damage.m_spirit;
            default:
                return hit.m_damage.m_poison;
        }
    }
}
