using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace PeldeBex.Core
{
    /// <summary>
    /// A setting the server owns. It is bound in the plug-in's own file like any other; on a
    /// client in a session the server's value stands in for the local one.
    /// </summary>
    internal sealed class SyncedEntry<T>
    {
        private readonly ConfigEntry<T> _local;
        private bool _fromServer;
        private T _server;

        internal SyncedEntry(ConfigEntry<T> local)
        {
            _local = local;
        }

        public T Value => _fromServer ? _server : _local.Value;

        /// <summary>Null goes back to the local value.</summary>
        internal void SetServerValue(string text)
        {
            _fromServer = text != null;
            if (_fromServer) _server = TomlTypeConverter.ConvertToValue<T>(text);
        }
    }

    /// <summary>
    /// The server-owned settings. The server sends its values to a player whose handshake is
    /// done, and to everyone whenever one of them changes.
    /// </summary>
    internal sealed class SyncedConfig
    {
        private readonly ConfigFile _file;
        private readonly string _rpcName;

        /// <summary>Section.Key → the entry's local value and where the server's value goes.</summary>
        private readonly Dictionary<string, (ConfigEntryBase Local, Action<string> SetServerValue)> _entries =
            new Dictionary<string, (ConfigEntryBase, Action<string>)>();

        /// <summary>A value changed: on the server by a local change, on a client from the server.</summary>
        public event Action Changed;

        public SyncedConfig(ConfigFile file, ModInfo mod)
        {
            _file = file;
            _rpcName = mod.RpcName("Config");
        }

        public SyncedEntry<T> Bind<T>(string section, string key, T defaultValue, string description,
            AcceptableValueRange<T> range = null) where T : IComparable
        {
            var local = _file.Bind(section, key, defaultValue, new ConfigDescription(description, range));
            var entry = new SyncedEntry<T>(local);
            _entries[section + "." + key] = (local, entry.SetServerValue);
            local.SettingChanged += (sender, args) => OnLocalChange();
            return entry;
        }

        /// <summary>Called when the game's network starts.</summary>
        public void Register() => ZRoutedRpc.instance.Register<ZPackage>(_rpcName, OnServerValues);

        public void SendTo(long peer)
        {
            var pkg = new ZPackage();
            pkg.Write(_entries.Count);
            foreach (var kv in _entries)
            {
                pkg.Write(kv.Key);
                pkg.Write(kv.Value.Local.GetSerializedValue());
            }
            ZRoutedRpc.instance?.InvokeRoutedRPC(peer, _rpcName, pkg);
        }

        /// <summary>Leaving the server: the local values count again.</summary>
        public void Clear()
        {
            foreach (var entry in _entries.Values) entry.SetServerValue(null);
        }

        private void OnLocalChange()
        {
            var zn = ZNet.instance;
            // A client's own change waits: the server's value counts while it is linked.
            if (zn == null || !zn.IsServer()) return;
            SendTo(ZRoutedRpc.Everybody);
            Changed?.Invoke();
        }

        private void OnServerValues(long sender, ZPackage pkg)
        {
            if (ZNet.instance.IsServer()) return;
            for (int i = pkg.ReadInt(); i > 0; i--)
            {
                string key = pkg.ReadString(), value = pkg.ReadString();
                if (_entries.TryGetValue(key, out var entry)) entry.SetServerValue(value);
            }
            Changed?.Invoke();
        }
    }
}
