/*
 * Turns relayed combat hits and PvP kills into bytes and back. ToBytes writes a version byte, the
 * victim, the attacker, the source, then the subclass's own fields through WriteBody, and the time
 * last. Read walks the same order through ReadBody and returns null rather than a half-read
 * packet. KillEventPacket adds a final blow and a position, and CombatEventPacket adds nothing, so
 * any new field must be added at the same place in both the write and the read path.
 */
using System;
using System.IO;
using System.Text;

namespace PvPRespawnTimer.Core;

/// <summary>
/// What both relayed packets carry: victim, attacker, source and sender time, behind a format version byte.
/// </summary>
public abstract class CombatPacket
{
    private const byte FormatVersion = 1;

    public long VictimId { get; private set; }
    /// <summary>Settable: the server replaces it with its own record of the victim.</summary>
    public string VictimName { get; set; }
    public long AttackerId { get; private set; }
    public string AttackerName { get; private set; }
    public AttackSource Source { get; private set; }
    public long TimeMs { get; private set; }

    protected void Fill(long victimId, string victimName, AttackerInfo attacker, long nowMs)
    {
        VictimId = victimId;
        VictimName = victimName;
        AttackerId = attacker.PlayerId;
        AttackerName = attacker.Name;
        Source = attacker.Source;
        TimeMs = nowMs;
    }

    public byte[] ToBytes()
    {
        using (var stream = new MemoryStream())
        using (var writer = new BinaryWriter(stream, Encoding.UTF8))
        {
            writer.Write(FormatVersion);
            writer.Write(VictimId);
            // Null names go out as empty strings, so they read back as "" and never as null. Each
            // string is length-prefixed UTF-8, and an empty one takes a single byte.
            writer.Write(VictimName ?? "");
            writer.Write(AttackerId);
            writer.Write(AttackerName ?? "");
            writer.Write((byte)Source);
            // The body sits between the source byte and the time, so ReadBody must consume exactly
            // what WriteBody wrote, or the time and the length check below go wrong.
            WriteBody(writer);
            writer.Write(TimeMs);
            // Flush moves anything the writer still buffers into the stream before ToArray copies
            // it. With empty names a hit packet is 1+8+1+8+1+1+8 = 28 bytes.
            writer.Flush();
            return stream.ToArray();
        }
    }

    protected virtual void WriteBody(BinaryWriter writer)
    {
    }

    /// <summary>False when the packet's own part is out of range.</summary>
    protected virtual bool ReadBody(BinaryReader reader)
    {
        return true;
    }

    /// <summary>Null for null, truncated or longer input, an unknown version or an out-of-range value; never throws.</summary>
    protected static T Read<T>(byte[] bytes) where T : CombatPacket, new()
    {
        try
        {
            using (var stream = new MemoryStream(bytes, false))
            using (var reader = new BinaryReader(stream, Encoding.UTF8))
            {
                // Null input makes the MemoryStream constructor throw, and empty input makes
                // ReadByte throw; both land in the catch and give null.
                if (reader.ReadByte() != FormatVersion)
                {
                    return null;
                }
                // The initializer's assignments run left to right, matching the write order; the
                // private setters are reachable because this runs inside CombatPacket.
                var packet = new T { VictimId = reader.ReadInt64(), VictimName = reader.ReadString(), AttackerId = reader.ReadInt64(), AttackerName = reader.ReadString() };
                packet.Source = (AttackSource)reader.ReadByte();
                // The time is still read after a failed body check so that the stream position
                // stays aligned; validity is only judged on the next line.
                bool valid = packet.ReadBody(reader);
                packet.TimeMs = reader.ReadInt64();
                // A packet is kept only if the body was valid, the source byte names a defined
                // AttackSource, and no bytes remain, so a 28-byte hit packet with one extra byte
                // appended gives null.
                return valid && Enum.IsDefined(typeof(AttackSource), packet.Source) && stream.Position == stream.Length ? packet : null;
            }
        }
        catch (Exception)
        {
            return null;
        }
    }
}

/// <summary>A credited hit as relayed through the server.</summary>
public sealed class CombatEventPacket : CombatPacket
{
    public static CombatEventPacket FromHit(long victimId, string victimName, AttackerInfo attacker, long nowMs)
    {
        var packet = new CombatEventPacket();
        packet.Fill(victimId, victimName, attacker, nowMs);
        return packet;
    }

    public static CombatEventPacket FromBytes(byte[] bytes)
    {
        return Read<CombatEventPacket>(bytes);
    }

    public override string ToString()
    {
        return FormattableString.Invariant(
            $"{TextSanitizer.Clean(VictimName)} ({VictimId}) hit by {TextSanitizer.Clean(AttackerName)} ({AttackerId}, {Source}) at {TimeMs}");
    }
}

/// <summary>A PvP death as relayed through the server, with its final blow and position.</summary>
public sealed class KillEventPacket : CombatPacket
{
    public FinalBlow FinalBlow { get; private set; }
    public float X { get; private set; }
    public float Y { get; private set; }
    public float Z { get; private set; }

    public static KillEventPacket FromDeath(long victimId, string victimName, AttackerInfo killer, FinalBlow finalBlow, float x, float y, float z, long nowMs)
    {
        // The body fields are set here, and Fill adds the shared ones.
        var packet = new KillEventPacket { FinalBlow = finalBlow, X = x, Y = y, Z = z };
        packet.Fill(victimId, victimName, killer, nowMs);
        return packet;
    }

    public static KillEventPacket FromBytes(byte[] bytes)
    {
        return Read<KillEventPacket>(bytes);
    }

    protected override void WriteBody(BinaryWriter writer)
    {
        // The body is one FinalBlow byte and three 4-byte floats, so a kill packet with empty
        // names is 28 + 13 = 41 bytes.
        writer.Write((byte)FinalBlow);
        writer.Write(X);
        writer.Write(Y);
        writer.Write(Z);
    }

    protected override bool ReadBody(BinaryReader reader)
    {
        FinalBlow = (FinalBlow)reader.ReadByte();
        X = reader.ReadSingle();
        Y = reader.ReadSingle();
        Z = reader.ReadSingle();
        // Only the final blow is range-checked; any float, including NaN, is accepted for the
        // position.
        return Enum.IsDefined(typeof(FinalBlow), FinalBlow);
    }

    public override string ToString()
    {
        return FormattableString.Invariant(
            $"{TextSanitizer.Clean(VictimName)} ({VictimId}) killed by {TextSanitizer.Clean(AttackerName)} ({AttackerId}, {Source}), final blow {FinalBlow} at ({X:0.#}, {Y:0.#}, {Z:0.#}), {TimeMs}");
    }
}
