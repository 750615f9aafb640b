using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace PeldeBex.MapPins
{
    /// <summary>
    /// The server's shared list for one world, and its file: the next id on the first line, then
    /// one pin a line, tab-separated.
    /// </summary>
    internal sealed class PinStore
    {
        private readonly SortedDictionary<long, SharedPin> _pins = new SortedDictionary<long, SharedPin>();
        /// <summary>Null on a client: nothing is kept.</summary>
        private readonly string _path;
        /// <summary>Ids are never given twice in one world, not even after a removal.</summary>
        private long _nextId = 1;

        /// <summary>Changed since the last save.</summary>
        public bool Dirty { get; private set; }

        public PinStore(string path)
        {
            _path = path;
            if (path == null || !File.Exists(path)) return;
            var lines = File.ReadAllLines(path);
            _nextId = long.Parse(lines[0], CultureInfo.InvariantCulture);
            foreach (var line in lines.Skip(1))
            {
                var f = line.Split('\t');
                var pin = new SharedPin
                {
                    Id = long.Parse(f[0], CultureInfo.InvariantCulture),
                    X = float.Parse(f[1], CultureInfo.InvariantCulture),
                    Y = float.Parse(f[2], CultureInfo.InvariantCulture),
                    Z = float.Parse(f[3], CultureInfo.InvariantCulture),
                    Type = int.Parse(f[4], CultureInfo.InvariantCulture),
                    Checked = f[5] == "1",
                    Name = f[6],
                };
                _pins[pin.Id] = pin;
            }
        }

        public int Count => _pins.Count;

        public List<SharedPin> Snapshot() => _pins.Values.ToList();

        public SharedPin Get(long id) => _pins.TryGetValue(id, out var pin) ? pin : null;

        public SharedPin Add(float x, float y, float z, int type, string name)
        {
            var pin = new SharedPin { Id = _nextId++, X = x, Y = y, Z = z, Type = type, Name = name };
            _pins[pin.Id] = pin;
            Dirty = true;
            return pin;
        }

        /// <summary>Call after changing a pin that Get returned.</summary>
        public void Changed() => Dirty = true;

        public bool Remove(long id)
        {
            if (!_pins.Remove(id)) return false;
            Dirty = true;
            return true;
        }

        public void Save()
        {
            Dirty = false;
            if (_path == null) return;
            var lines = new List<string> { _nextId.ToString(CultureInfo.InvariantCulture) };
            lines.AddRange(_pins.Values.Select(p => string.Join("\t",
                p.Id.ToString(CultureInfo.InvariantCulture),
                p.X.ToString("R", CultureInfo.InvariantCulture),
                p.Y.ToString("R", CultureInfo.InvariantCulture),
                p.Z.ToString("R", CultureInfo.InvariantCulture),
                p.Type.ToString(CultureInfo.InvariantCulture),
                p.Checked ? "1" : "0",
                p.Name)));
            File.WriteAllLines(_path, lines);
        }
    }
}
