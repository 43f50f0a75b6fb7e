using System.Collections.Generic;
using PvPRespawnTimer.Core;
using PvPRespawnTimer.Network;
using PvPRespawnTimer.Patches;
using UnityEngine;

namespace PvPRespawnTimer.Combat;

/// <summary>The builder of a trap or defense.</summary>
internal sealed class TrapSource
{
    public TrapSource(long creatorId, string creatorName)
    {
        CreatorId = creatorId;
        CreatorName = creatorName;
    }

    public long CreatorId { get; }
    public string CreatorName { get; }
}

/// <summary>
/// Finds who built a trap or turret. The builder's name is stamped on the piece's ZDO when its creator is
/// set, so it outlives the builder's stay; a turret's source is kept per projectile until the bolt hits.
/// </summary>
internal static class TrapSources
{
    private const string CreatorNameKey = "pvprt_creator_name";

    private static readonly Dictionary<GameObject, TrapSource> _projectiles = new Dictionary<GameObject, TrapSource>();

    public static void StampCreatorName(Piece piece, long uid)
    {
        Player creator = Player.GetAllPlayers().Find(p => p.GetPlayerID() == uid);
        ZNetView view = piece.GetComponent<ZNetView>();
        if (creator != null && view != null && view.IsValid())
        {
            view.GetZDO().Set(CreatorNameKey, creator.GetPlayerName());
        }
    }

    /// <summary>The piece that an area effect or turret belongs to, with its creator; false without either.</summary>
    public static bool TryGetSource(Component trap, out TrapSource source)
    {
        source = null;
        Piece piece = trap.GetComponentInParent<Piece>();
        ZNetView view = piece != null ? piece.GetComponent<ZNetView>() : null;
        long creatorId = view != null && view.IsValid() ? piece.GetCreator() : 0L;
        if (creatorId == 0L)
        {
            return false;
        }

        source = new TrapSource(creatorId, view.GetZDO().GetString(CreatorNameKey));
        return true;
    }

    public static void RememberProjectile(GameObject projectile, TrapSource source)
    {
        _projectiles[projectile] = source;
    }

    public static bool TryTakeProjectile(GameObject projectile, out TrapSource source)
    {
        return _projectiles.Remove(projectile, out source);
    }

    /// <summary>Credits the hit here for this machine's local player, otherwise relays it to the victim's machine.</summary>
    public static void Deliver(Player victim, TrapSource source)
    {
        if (ReferenceEquals(victim, Player.m_localPlayer))
        {
            CombatHits.Record(victim, AttackFacts.FromPiece(source.CreatorId, source.CreatorName));
        }
        else
        {
            TrapHitRpc.Send(victim, source);
        }
    }
}
