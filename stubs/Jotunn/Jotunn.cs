/*
 * Stand-in for the Jotunn mod library: the calls the plugin makes to register its RPCs, translations,
 * status effect and console commands, the settings helper that remembers the synced entries, and the
 * way the server's values of those entries arrive. RPC packages travel through the game stand-in's
 * one-process network (ZNet and ZNetPeer).
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        NotEnforced,
        EveryoneMustHaveMod,
    }

    public enum VersionStrictness
    {
        None,
        Major,
        Minor,
        Patch,
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }

        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }
}

namespace Jotunn.Configs
{
    /// <summary>The tag a bound entry carries: whether only the server's value counts, and its place in the list.</summary>
    public sealed class ConfigurationManagerAttributes
    {
        public bool IsAdminOnly;
        public int? Order;
    }
}

namespace Jotunn.Extensions
{
    public static class ConfigFileExtensions
    {
        public static ConfigEntry<T> BindConfig<T>(this ConfigFile config, string section, string key, T defaultValue, string description,
            bool synced = true, int? order = null, AcceptableValueBase acceptableValues = null)
        {
            var tags = new ConfigurationManagerAttributes { IsAdminOnly = synced, Order = order };
            ConfigEntry<T> entry = config.Bind(section, key, defaultValue, new ConfigDescription(description, acceptableValues, tags));
            if (synced)
            {
                SynchronizationManager.Instance.SyncedEntries.Add(entry);
            }
            return entry;
        }
    }
}

namespace Jotunn.Entities
{
    public delegate IEnumerator CoroutineHandler(long sender, ZPackage package);

    public sealed class CustomRPC
    {
        internal CustomRPC(string name, CoroutineHandler serverReceive, CoroutineHandler clientReceive)
        {
            Name = name;
            ServerReceive = serverReceive;
            ClientReceive = clientReceive;
        }

        public string Name { get; }
        internal CoroutineHandler ServerReceive { get; }
        internal CoroutineHandler ClientReceive { get; }

        /// <summary>To this machine's own uid the package is handled here; to another peer it is kept as that peer's.</summary>
        public void SendPackage(long target, ZPackage package)
        {
            if (target == ZNet.GetUID())
            {
                NetworkManager.Instance.Receive(Name, target, new ZPackage(package.GetArray()));
            }
            else
            {
                ZNet.instance?.GetPeer(target)?.m_received.Add((Name, new ZPackage(package.GetArray())));
            }
        }

        public void SendPackage(List<ZNetPeer> peers, ZPackage package)
        {
            foreach (ZNetPeer peer in peers)
            {
                SendPackage(peer.m_uid, package);
            }
        }
    }

    public sealed class CustomLocalization
    {
        /// <summary>Words for the game's current language go straight into its Localization.</summary>
        public void AddTranslation(string language, Dictionary<string, string> words)
        {
            if (language == Localization.instance.GetSelectedLanguage())
            {
                foreach (KeyValuePair<string, string> word in words)
                {
                    Localization.instance.AddWord(word.Key, word.Value);
                }
            }
        }
    }

    public sealed class CustomStatusEffect
    {
        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference)
        {
            StatusEffect = statusEffect;
        }

        public StatusEffect StatusEffect { get; }
    }

    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }

        public abstract void Run(string[] args);
    }
}

namespace Jotunn.Managers
{
    public sealed class NetworkManager
    {
        private readonly Dictionary<string, CustomRPC> _rpcs = new Dictionary<string, CustomRPC>();

        public static NetworkManager Instance { get; } = new NetworkManager();

        public CustomRPC AddRPC(string name, CoroutineHandler serverReceive, CoroutineHandler clientReceive)
        {
            var rpc = new CustomRPC(name, serverReceive, clientReceive);
            _rpcs[name] = rpc;
            return rpc;
        }

        /// <summary>A package arriving from a peer: the server's handler runs on a server, the client's elsewhere, to its end.</summary>
        public void Receive(string rpcName, long sender, ZPackage package)
        {
            CustomRPC rpc = _rpcs[rpcName];
            IEnumerator run = (ZNet.instance.IsServer() ? rpc.ServerReceive : rpc.ClientReceive)(sender, package);
            while (run.MoveNext())
            {
            }
        }
    }

    public sealed class LocalizationManager
    {
        private readonly CustomLocalization _localization = new CustomLocalization();

        public static LocalizationManager Instance { get; } = new LocalizationManager();

        public CustomLocalization GetLocalization() => _localization;
    }

    public sealed class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        public bool AddStatusEffect(CustomStatusEffect statusEffect)
        {
            ObjectDB.instance.m_StatusEffects.Add(statusEffect.StatusEffect);
            return true;
        }
    }

    public sealed class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();

        public void AddConsoleCommand(ConsoleCommand command) => Terminal.commands[command.Name] = command.Run;
    }

    public sealed class ConfigurationSynchronizationEventArgs : EventArgs
    {
        public ConfigurationSynchronizationEventArgs(bool initialSynchronization) => InitialSynchronization = initialSynchronization;

        public bool InitialSynchronization { get; }
    }

    public sealed class SynchronizationManager
    {
        public static SynchronizationManager Instance { get; } = new SynchronizationManager();

        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        internal List<ConfigEntryBase> SyncedEntries { get; } = new List<ConfigEntryBase>();

        /// <summary>
        /// The server's values arriving, keyed "Section/Key": on connecting (initial) and on each later server change.
        /// Only synced entries take them; then the event fires.
        /// </summary>
        public void ReceiveServerValues(IDictionary<string, string> values, bool initial)
        {
            foreach (ConfigEntryBase entry in SyncedEntries)
            {
                if (values.TryGetValue(entry.Section + "/" + entry.Key, out string value))
                {
                    entry.SetSerializedValue(value);
                }
            }
            OnConfigurationSynchronized?.Invoke(this, new ConfigurationSynchronizationEventArgs(initial));
        }
    }
}
