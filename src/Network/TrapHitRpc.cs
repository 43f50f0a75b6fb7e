using System;
using System.Collections;
using PvPRespawnTimer.Core;
using PvPRespawnTimer.Combat;
using PvPRespawnTimer.Patches;
using Jotunn.Entities;
using Jotunn.Managers;

namespace PvPRespawnTimer.Network;

/// <summary>
/// Relays a trap or defense hit to the machine that owns the victim's character.
///
/// A trap's hit is simulated on whichever machine owns the trap; when that is not the victim's machine,
/// the victim's own client never sees the hit. The hit is sent to the server, which either applies it
/// itself (when it owns the victim) or forwards it to the owning peer. The receiving machine credits it
/// only if the victim is its own living local player.
/// </summary>
internal static class TrapHitRpc
{
    /// <summary>Version byte at the head of every package.</summary>
    private const byte FormatVersion = 1;

    private static CustomRPC _rpc;

    public static void Register()
    {
        _rpc = NetworkManager.Instance.AddRPC("TrapHit", ServerReceive, ClientReceive);
    }

    /// <summary>Relays a trap or defense hit on the given player to that player's own machine.</summary>
    public static void Send(Player victim, TrapSource source)
    {
        if (_rpc == null || victim == null || ZRoutedRpc.instance == null || ZNet.instance == null)
        {
            return;
        }

        // No ZDO means no machine to aim the package at.
        ZNetView view = victim.GetComponent<ZNetView>();
        ZDO victimZdo = view != null && view.IsValid() ? view.GetZDO() : null;
        if (victimZdo == null)
        {
            return;
        }

        var package = new ZPackage();
        package.Write(FormatVersion);
        package.Write(victimZdo.GetOwner());
        package.Write(victim.GetPlayerID());
        package.Write(source.CreatorId);
        package.Write(source.CreatorName ?? string.Empty);

        // Always through the server, which routes the package to the victim's owner.
        long relay = ServerPeerId();
        if (relay == 0)
        {
            return; // no session to report into
        }

        _rpc.SendPackage(relay, package);
        Log.Debug($"TrapHit sent: {victim.GetPlayerName()} hit by {source.CreatorName}'s trap");
    }

    /// <summary>Server receive: re-delivers to the victim's owner, or applies the hit here when that is this machine.</summary>
    private static IEnumerator ServerReceive(long sender, ZPackage package)
    {
        if (!TryRead(package, out long targetPeer, out long victimId, out long creatorId, out string creatorName))
        {
            yield break;
        }

        if (targetPeer == ZNet.GetUID())
        {
            // This machine owns the victim's character.
            Apply(victimId, creatorId, creatorName);
            yield break;
        }

        var forward = new ZPackage();
        forward.Write(FormatVersion);
        forward.Write(targetPeer);
        forward.Write(victimId);
        forward.Write(creatorId);
        forward.Write(creatorName);
        _rpc.SendPackage(targetPeer, forward);
    }

    /// <summary>Client receive: applies a hit only if it is this client's player.</summary>
    private static IEnumerator ClientReceive(long sender, ZPackage package)
    {
        if (TryRead(package, out _, out long victimId, out long creatorId, out string creatorName))
        {
            Apply(victimId, creatorId, creatorName);
        }

        yield break;
    }

    /// <summary>The machine this client relays through: itself when it is the server, otherwise the server peer.</summary>
    private static long ServerPeerId()
    {
        if (ZNet.instance.IsServer())
        {
            return ZNet.GetUID();
        }

        ZNetPeer server = ZNet.instance.GetServerPeer();
        return server != null ? server.m_uid : 0L;
    }

    private static void Apply(long victimId, long creatorId, string creatorName)
    {
        Player local = Player.m_localPlayer;
        if (local == null || local.IsDead() || local.GetPlayerID() != victimId)
        {
            return;
        }

        CombatHits.Record(local, AttackFacts.FromPiece(creatorId, creatorName));
    }

    private static bool TryRead(ZPackage package, out long targetPeer, out long victimId, out long creatorId, out string creatorName)
    {
        targetPeer = victimId = creatorId = 0;
        creatorName = null;
        try
        {
            if (package.ReadByte() != FormatVersion)
            {
                return false;
            }

            targetPeer = package.ReadLong();
            victimId = package.ReadLong();
            creatorId = package.ReadLong();
            creatorName = package.ReadString();
            return true;
        }
        catch (Exception e)
        {
            Log.Warning("Bad TrapHit package: " + e.Message);
            return false;
        }
    }
}
