using System.Collections.Generic;
using System.Linq;

namespace PeldeBex.MapPins
{
    /// <summary>A client's copy of the server's shared list, by id.</summary>
    internal sealed class PinMirror
    {
        private readonly Dictionary<long, SharedPin> _pins = new Dictionary<long, SharedPin>();

        /// <summary>Moves on every change, so the map knows when to look again.</summary>
        public int Version { get; private set; }

        public int Count => _pins.Count;

        public IEnumerable<SharedPin> Values => _pins.Values;

        public void Apply(SyncMessage message)
        {
            if (message.Mode == SyncMode.Replace) _pins.Clear();
            foreach (var pin in message.Pins) _pins[pin.Id] = pin;
            Version++;
        }

        public void Remove(long id)
        {
            if (_pins.Remove(id)) Version++;
        }

        public SharedPin Get(long id) => _pins.TryGetValue(id, out var pin) ? pin : null;

        public void Clear()
        {
            _pins.Clear();
            Version++;
        }

        /// <summary>The pins in id order.</summary>
        public IReadOnlyList<SharedPin> All() => _pins.Values.OrderBy(p => p.Id).ToList();
    }
}
