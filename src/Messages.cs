using System.Collections.Generic;

namespace PeldeBex.MapPins
{
    /// <summary>One pin on the server's shared list, as every client holds it.</summary>
    internal sealed class SharedPin
    {
        public long Id;
        public float X, Y, Z;
        public int Type;
        public string Name;
        public bool Checked;
    }

    internal enum SyncMode
    {
        /// <summary>Whole pin records, upserted by id.</summary>
        Full,
        /// <summary>The whole list, on join or when Pins.Enabled comes back on: it replaces the mirror.</summary>
        Replace,
    }

    internal sealed class SyncMessage
    {
        public SyncMode Mode;
        /// <summary>The add request's token; 0 when the message answers no add.</summary>
        public int Token;
        public List<SharedPin> Pins = new List<SharedPin>();
        /// <summary>The session id of the client whose request this answers.</summary>
        public long Origin;
    }

    internal enum RejectReason
    {
        Disabled,
        Full,
        RateLimited,
        /// <summary>Any other refusal: the pin breaks PinRules.</summary>
        Invalid,
    }

    internal sealed class AddRequest
    {
        public int Token;
        public float X, Y, Z;
        public int Type;
        public string Name;
    }

    internal sealed class UpdateRequest
    {
        public long Id;
        public string Name;
        public bool Checked;
    }

    internal sealed class RemoveRequest
    {
        public long Id;
    }
}
