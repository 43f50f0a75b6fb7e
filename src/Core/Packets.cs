using System;
using System.IO;
using System.Text;

namespace PvPRespawnTimer.Core;

/// <summary>
/// A credited hit as relayed through the server: victim, attacker, source and sender time.
/// </summary>
public sealed class CombatEventPacket
{
    private const byte FormatVersion = 1;

    private CombatEventPacket()
    {
    }

    public long VictimId { get; private set; }
    /// <summary>Settable: the server replaces it with its own record of the victim.</summary>
    public string VictimName { get; set; }
    public long AttackerId { get; private set; }
    public string AttackerName { get; private set; }
    public AttackSource Source { get; private set; }
    public long TimeMs { get; private set; }

    public static CombatEventPacket FromHit(long victimId, string victimName, AttackerInfo attacker, long nowMs)
    {
        return new CombatEventPacket
        {
            VictimId = victimId,
            VictimName = victimName,
            AttackerId = attacker.PlayerId,
            AttackerName = attacker.Name,
            Source = attacker.Source,
            TimeMs = nowMs,
        };
    }

    public byte[] ToBytes()
    {
        using (var stream = new MemoryStream())
        using (var writer = new BinaryWriter(stream, Encoding.UTF8))
        {
            writer.Write(FormatVersion);
            writer.Write(VictimId);
            writer.Write(VictimName ?? "");
            writer.Write(AttackerId);
            writer.Write(AttackerName ?? "");
            writer.Write((byte)Source);
            writer.Write(TimeMs);
            writer.Flush();
            return stream.ToArray();
        }
    }

    /// <summary>Null for null, truncated, trailing bytes, unknown version or bad enum values.</summary>
    public static CombatEventPacket FromBytes(byte[] bytes)
    {
        if (bytes == null)
        {
            return null;
        }
        try
        {
            using (var stream = new MemoryStream(bytes, false))
            using (var reader = new BinaryReader(stream, Encoding.UTF8))
            {
                if (reader.ReadByte() != FormatVersion)
                {
                    return null;
                }
                var packet = new CombatEventPacket
                {
                    VictimId = reader.ReadInt64(),
                    VictimName = reader.ReadString(),
                    AttackerId = reader.ReadInt64(),
                    AttackerName = reader.ReadString(),
                };
                byte source = reader.ReadByte();
                packet.TimeMs = reader.ReadInt64();
                if (!Enum.IsDefined(typeof(AttackSource), (int)source) || stream.Position != stream.Length)
                {
                    return null;
                }
                packet.Source = (AttackSource)source;
                return packet;
            }
        }
        catch (Exception)
        {
            return null;
        }
    }

    public override string ToString()
    {
        return FormattableString.Invariant(
            $"{TextSanitizer.Clean(VictimName)} ({VictimId}) hit by {TextSanitizer.Clean(AttackerName)} ({AttackerId}, {Source}) at {TimeMs}");
    }
}

/// <summary>
/// A PvP death as relayed through the server: victim, killer, source, final blow, position and sender time.
/// </summary>
public sealed class KillEventPacket
{
    private const byte FormatVersion = 1;

    private KillEventPacket()
    {
    }

    public long VictimId { get; private set; }
    /// <summary>Settable: the server replaces it with its own record of the victim.</summary>
    public string VictimName { get; set; }
    public long AttackerId { get; private set; }
    public string AttackerName { get; private set; }
    public AttackSource Source { get; private set; }
    public FinalBlow FinalBlow { get; private set; }
    public float X { get; private set; }
    public float Y { get; private set; }
    public float Z { get; private set; }
    public long TimeMs { get; private set; }

    public static KillEventPacket FromDeath(long victimId, string victimName, AttackerInfo killer, FinalBlow finalBlow, float x, float y, float z, long nowMs)
    {
        return new KillEventPacket
        {
            VictimId = victimId,
            VictimName = victimName,
            AttackerId = killer.PlayerId,
            AttackerName = killer.Name,
            Source = killer.Source,
            FinalBlow = finalBlow,
            X = x,
            Y = y,
            Z = z,
            TimeMs = nowMs,
        };
    }

    public byte[] ToBytes()
    {
        using (var stream = new MemoryStream())
        using (var writer = new BinaryWriter(stream, Encoding.UTF8))
        {
            writer.Write(FormatVersion);
            writer.Write(VictimId);
            writer.Write(VictimName ?? "");
            writer.Write(AttackerId);
            writer.Write(AttackerName ?? "");
            writer.Write((byte)Source);
            writer.Write((byte)FinalBlow);
            writer.Write(X);
            writer.Write(Y);
            writer.Write(Z);
            writer.Write(TimeMs);
            writer.Flush();
            return stream.ToArray();
        }
    }

    /// <summary>Null for null, truncated, trailing bytes, unknown version or bad enum values.</summary>
    public static KillEventPacket FromBytes(byte[] bytes)
    {
        if (bytes == null)
        {
            return null;
        }
        try
        {
            using (var stream = new MemoryStream(bytes, false))
            using (var reader = new BinaryReader(stream, Encoding.UTF8))
            {
                if (reader.ReadByte() != FormatVersion)
                {
                    return null;
                }
                var packet = new KillEventPacket
                {
                    VictimId = reader.ReadInt64(),
                    VictimName = reader.ReadString(),
                    AttackerId = reader.ReadInt64(),
                    AttackerName = reader.ReadString(),
                };
                byte source = reader.ReadByte();
                byte finalBlow = reader.ReadByte();
                packet.X = reader.ReadSingle();
                packet.Y = reader.ReadSingle();
                packet.Z = reader.ReadSingle();
                packet.TimeMs = reader.ReadInt64();
                if (!Enum.IsDefined(typeof(AttackSource), (int)source) || !Enum.IsDefined(typeof(FinalBlow), (int)finalBlow)
                    || stream.Position != stream.Length)
                {
                    return null;
                }
                packet.Source = (AttackSource)source;
                packet.FinalBlow = (FinalBlow)finalBlow;
                return packet;
            }
        }
        catch (Exception)
        {
            return null;
        }
    }

    public override string ToString()
    {
        return FormattableString.Invariant(
            $"{TextSanitizer.Clean(VictimName)} ({VictimId}) killed by {TextSanitizer.Clean(AttackerName)} ({AttackerId}, {Source}), final blow {FinalBlow} at ({X:0.#}, {Y:0.#}, {Z:0.#}), {TimeMs}");
    }
}
