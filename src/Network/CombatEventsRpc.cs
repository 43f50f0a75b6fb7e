/*
 * Carries a victim client's credited hits and PvP deaths to the server as byte payloads, each
 * wrapped in a ZPackage, and lets the server check, log and fan them out to every ready peer.
 * Register must run first, because SendToServer does nothing while the RPC fields are still null.
 * A host never sends to itself: it calls the server handler directly with its own UID. Because
 * Broadcast only reaches remote peers, a non-dedicated server then also runs the client handler
 * for its own player. On clients, a CombatEvent is recorded in ModState.Replicated, while a
 * KillEvent removes that victim's entry and may announce the kill.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using PvPRespawnTimer.Combat;
using PvPRespawnTimer.Core;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace PvPRespawnTimer.Network;

/// <summary>
/// Relays combat facts from the victim's client through the server to every client: CombatEvent for each
/// credited hit (throttled per attacker) and KillEvent for a PvP death. The server accepts a packet only
/// from the machine that controls the claimed victim, takes the victim's name from its own records rather
/// than from the packet, writes the combat log and rebroadcasts.
/// </summary>
internal static class CombatEventsRpc
{
    /// <summary>Sender throttle per attacker, in seconds.</summary>
    public const double ThrottleSeconds = 2.0;
    /// <summary>
    /// Localization key. Register adds its English text, and Announce looks it up with a leading
    /// "$".
    /// </summary>
    private const string AnnounceToken = "pvprt_announce_kill";

    /// <summary>
    /// Both stay null until Register runs, and SendToServer checks for that before sending
    /// anything.
    /// </summary>
    private static CustomRPC _combatRpc;
    private static CustomRPC _killRpc;

    public static void Register()
    {
        _combatRpc = NetworkManager.Instance.AddRPC("CombatEvent", ServerReceiveCombat, ClientReceiveCombat);
        _killRpc = NetworkManager.Instance.AddRPC("KillEvent", ServerReceiveKill, ClientReceiveKill);

        CustomLocalization localization = LocalizationManager.Instance.GetLocalization();
        localization.AddTranslation("English", new Dictionary<string, string>
        {
            { AnnounceToken, "{0} was killed by {1}" },
        });
    }

    /// <summary>Called on the victim's machine after it records a locally verified hit: relays it to the server.</summary>
    public static void OnLocalHit(Player local, AttackerInfo attacker)
    {
        // If the throttle refuses this attacker, the hit is dropped without sending. The throttle
        // is only asked after both arguments are known to be non-null.
        if (local == null || attacker == null || !ModState.EventThrottle.TryAcquire(attacker.PlayerId))
        {
            return;
        }

        // The timestamp is UTC Unix milliseconds. The victim name sent here is later overwritten
        // by the server with its own record.
        CombatEventPacket packet = CombatEventPacket.FromHit(local.GetPlayerID(), local.GetPlayerName(), attacker, NowMs());
        SendToServer(_combatRpc, packet.ToBytes(), HandleCombatOnServer);
        Log.Debug("CombatEvent sent: " + packet);
    }

    /// <summary>Called on the victim's machine when its death is credited to a killer: reports the kill to the server.</summary>
    public static void SendKill(Player local, AttackerInfo killer, FinalBlow finalBlow)
    {
        if (local == null || killer == null)
        {
            return;
        }

        // The death position is read from the transform at the moment the kill is sent.
        Vector3 pos = local.transform.position;
        KillEventPacket packet = KillEventPacket.FromDeath(local.GetPlayerID(), local.GetPlayerName(), killer, finalBlow, pos.x, pos.y, pos.z, NowMs());
        SendToServer(_killRpc, packet.ToBytes(), HandleKillOnServer);
        Log.Debug("KillEvent sent: " + packet);
    }

    private static void SendToServer(CustomRPC rpc, byte[] bytes, Action<long, byte[]> serverHandler)
    {
        if (rpc == null || ZNet.instance == null)
        {
            return;
        }

        // On the host, the handler runs with the host's own UID, so TryAuthorize takes its
        // local-player branch.
        if (ZNet.instance.IsServer())
        {
            // The server handles its own report in place.
            serverHandler(ZNet.GetUID(), bytes);
        }
        else
        {
            ZNetPeer server = ZNet.instance.GetServerPeer();
            // A client with no server peer drops the report silently.
            if (server != null)
            {
                rpc.SendPackage(server.m_uid, Wrap(bytes));
            }
        }
    }

    // ------------------------------------------------------------------ server

    private static IEnumerator ServerReceiveCombat(long sender, ZPackage package)
    {
        HandleCombatOnServer(sender, Unwrap(package));
        yield break;
    }

    private static IEnumerator ServerReceiveKill(long sender, ZPackage package)
    {
        HandleKillOnServer(sender, Unwrap(package));
        yield break;
    }

    private static void HandleCombatOnServer(long sender, byte[] bytes)
    {
        try
        {
            CombatEventPacket packet = CombatEventPacket.FromBytes(bytes);
            if (packet == null)
            {
                Log.Warning($"Dropped a malformed CombatEvent from peer {sender}");
                return;
            }

            // Authorization happens before any logging or relaying. After it, the logged and
            // announced victim name comes from the server's records, never from the packet.
            if (!TryAuthorize(sender, packet.VictimId, out string victimName))
            {
                Log.Warning($"Dropped a CombatEvent from peer {sender}: it does not control victim {packet.VictimId}");
                return;
            }

            packet.VictimName = victimName;

            // Each accepted hit goes to the combat log file (when enabled) and to the debug log.
            string hitLine = CombatLogFormat.HitLine(DateTime.Now, packet);
            CombatLogFile.Append(hitLine);
            Log.Debug("[server] " + hitLine);

            // The packet is re-serialized after the name replacement, so every relayed copy
            // carries the server's version of the name.
            byte[] relayed = packet.ToBytes();
            Broadcast(_combatRpc, relayed);
            // A dedicated server has no local player, so it needs no local copy. A host does,
            // because Broadcast skips the host itself.
            if (!ZNet.instance.IsDedicated())
            {
                HandleCombatOnClient(relayed);
            }
        }
        catch (Exception e)
        {
            Log.Error("CombatEvent server handler failed: " + e);
        }
    }

    private static void HandleKillOnServer(long sender, byte[] bytes)
    {
        try
        {
            KillEventPacket packet = KillEventPacket.FromBytes(bytes);
            if (packet == null)
            {
                Log.Warning($"Dropped a malformed KillEvent from peer {sender}");
                return;
            }

            if (!TryAuthorize(sender, packet.VictimId, out string victimName))
            {
                Log.Warning($"Dropped a KillEvent from peer {sender}: it does not control victim {packet.VictimId}");
                return;
            }

            packet.VictimName = victimName;

            string line = CombatLogFormat.KillLine(DateTime.Now, packet);
            CombatLogFile.Append(line);
            // Kills are logged at Info level, while hits only reach the debug log.
            Log.Info("[server] " + line); // one line per death

            byte[] relayed = packet.ToBytes();
            Broadcast(_killRpc, relayed);
            if (!ZNet.instance.IsDedicated())
            {
                HandleKillOnClient(relayed);
            }
        }
        catch (Exception e)
        {
            Log.Error("KillEvent server handler failed: " + e);
        }
    }

    /// <summary>The sender must control the claimed victim: the host itself for its own local player, otherwise the connected peer whose character holds that player ID.</summary>
    private static bool TryAuthorize(long sender, long victimId, out string victimName)
    {
        victimName = null;
        // A victim ID of 0 is rejected before any lookup.
        if (victimId == 0 || ZNet.instance == null)
        {
            return false;
        }

        // A host's own report arrives with its own UID, so it must name the host's current local
        // player.
        if (sender == ZNet.GetUID())
        {
            Player local = Player.m_localPlayer;
            if (local == null || local.GetPlayerID() != victimId)
            {
                return false;
            }

            victimName = local.GetPlayerName();
            return true;
        }

        ZNetPeer peer = ZNet.instance.GetPeer(sender);
        if (peer == null || ZDOMan.instance == null)
        {
            return false;
        }

        // The peer's character ZDO must store the claimed player ID. For example, a peer whose
        // character stores 42 may only report victim 42. A missing character ZDO fails the check.
        ZDO characterZdo = ZDOMan.instance.GetZDO(peer.m_characterID);
        if (characterZdo == null || characterZdo.GetLong(ZDOVars.s_playerID, 0L) != victimId)
        {
            return false;
        }

        // The name comes from the peer record kept by the server.
        victimName = peer.m_playerName;
        return true;
    }

    private static void Broadcast(CustomRPC rpc, byte[] bytes)
    {
        var peers = new List<ZNetPeer>();
        // Null and not-yet-ready peers are skipped. If no peer qualifies, nothing is sent.
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
        {
            if (peer != null && peer.IsReady())
            {
                peers.Add(peer);
            }
        }

        if (peers.Count > 0)
        {
            rpc.SendPackage(peers, Wrap(bytes));
        }
    }

    // ------------------------------------------------------------------ client

    private static IEnumerator ClientReceiveCombat(long sender, ZPackage package)
    {
        HandleCombatOnClient(Unwrap(package));
        yield break;
    }

    private static IEnumerator ClientReceiveKill(long sender, ZPackage package)
    {
        HandleKillOnClient(Unwrap(package));
        yield break;
    }

    private static void HandleCombatOnClient(byte[] bytes)
    {
        try
        {
            CombatEventPacket packet = CombatEventPacket.FromBytes(bytes);
            if (packet == null)
            {
                return;
            }

            ModState.Replicated.Record(packet);
            Log.Debug("CombatEvent received: " + packet);
        }
        catch (Exception e)
        {
            Log.Error("CombatEvent client handler failed: " + e);
        }
    }

    private static void HandleKillOnClient(byte[] bytes)
    {
        try
        {
            KillEventPacket packet = KillEventPacket.FromBytes(bytes);
            if (packet == null)
            {
                return;
            }

            // A death clears the victim's replicated combat entry, whether or not the announcement
            // setting is on.
            ModState.Replicated.Remove(packet.VictimId);
            Log.Debug("KillEvent received: " + packet);

            if (PluginConfig.AnnounceKills.Value)
            {
                Announce(packet);
            }
        }
        catch (Exception e)
        {
            Log.Error("KillEvent client handler failed: " + e);
        }
    }

    private static void Announce(KillEventPacket packet)
    {
        // When no Localization instance exists, the same English format is used directly.
        string format = Localization.instance != null
            ? Localization.instance.Localize("$" + AnnounceToken)
            : "{0} was killed by {1}";
        // The names are passed as format arguments, not spliced into the format string, so braces
        // inside a name are printed as they are. Both names are cleaned first.
        string text = string.Format(format,
            TextSanitizer.Clean(packet.VictimName),
            TextSanitizer.Clean(packet.AttackerName));

        if (Chat.instance != null)
        {
            Chat.instance.AddString(text);
        }

        if (MessageHud.instance != null)
        {
            // The announcement goes to chat and to the top-left HUD, each only when its instance
            // exists.
            MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, text, 0, null, false, true);
        }
    }

    private static long NowMs()
    {
        return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }

    private static ZPackage Wrap(byte[] bytes)
    {
        // Wrap and Unwrap must stay paired: the payload is written as a single byte array and read
        // back as one.
        var package = new ZPackage();
        package.Write(bytes);
        return package;
    }

    private static byte[] Unwrap(ZPackage package)
    {
        try
        {
            return package.ReadByteArray();
        }
        catch (Exception e)
        {
            // An unreadable package yields null. The handlers then pass that null to FromBytes
            // inside their try blocks.
            Log.Warning("Unreadable PvP Respawn Timer package: " + e.Message);
            return null;
        }
    }
}
