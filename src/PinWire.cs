/*
 * Converts each pin message to and from a ZPackage. Fields carry no tags, so each decoder must
 * read the same types in the same order its encoder wrote them, and a change to one side needs the
 * same change to the other. Null names go out as empty strings, so a decoded name is never null.
 * Remove and Gone share one layout, a single long id.
 */
namespace PeldeBex.MapPins
{
    /// <summary>The mod's messages on the game's ZPackage. Each decoder reads what its encoder wrote.</summary>
    internal static class PinWire
    {
        public static ZPackage EncodeAdd(AddRequest request)
        {
            var pkg = new ZPackage();
            pkg.Write(request.Token);
            pkg.Write(request.X); pkg.Write(request.Y); pkg.Write(request.Z);
            pkg.Write(request.Type);
            pkg.Write(request.Name ?? "");
            return pkg;
        }

        public static AddRequest DecodeAdd(ZPackage pkg) => new AddRequest
        {
            Token = pkg.ReadInt(),
            X = pkg.ReadSingle(), Y = pkg.ReadSingle(), Z = pkg.ReadSingle(),
            Type = pkg.ReadInt(),
            Name = pkg.ReadString(),
        };

        public static ZPackage EncodeUpdate(UpdateRequest request)
        {
            var pkg = new ZPackage();
            pkg.Write(request.Id);
            pkg.Write(request.Name ?? "");
            pkg.Write(request.Checked);
            return pkg;
        }

        public static UpdateRequest DecodeUpdate(ZPackage pkg) => new UpdateRequest
        {
            Id = pkg.ReadLong(), Name = pkg.ReadString(), Checked = pkg.ReadBool(),
        };

        /// <summary>
        /// Reuses the gone layout, so DecodeRemove and DecodeGone read the same single long.
        /// </summary>
        public static ZPackage EncodeRemove(RemoveRequest request) => EncodeGone(request.Id);

        public static RemoveRequest DecodeRemove(ZPackage pkg) => new RemoveRequest { Id = pkg.ReadLong() };

        public static ZPackage EncodeSync(SyncMessage message)
        {
            var pkg = new ZPackage();
            // Mode and reason travel as their int values, so both ends need the same enum
            // numbering.
            pkg.Write((int)message.Mode);
            pkg.Write(message.Token);
            pkg.Write(message.Origin);
            // The count goes first so DecodeSync knows how many seven-field records follow; an
            // empty list writes just the 0.
            pkg.Write(message.Pins.Count);
            foreach (var pin in message.Pins)
            {
                pkg.Write(pin.Id);
                pkg.Write(pin.X); pkg.Write(pin.Y); pkg.Write(pin.Z);
                pkg.Write(pin.Type);
                pkg.Write(pin.Name ?? "");
                pkg.Write(pin.Checked);
            }
            return pkg;
        }

        public static SyncMessage DecodeSync(ZPackage pkg)
        {
            var message = new SyncMessage
            {
                Mode = (SyncMode)pkg.ReadInt(), Token = pkg.ReadInt(), Origin = pkg.ReadLong(),
            };
            // Reads the count once and counts down, so a count of 0, or a negative one, yields an
            // empty list.
            for (int i = pkg.ReadInt(); i > 0; i--)
            {
                message.Pins.Add(new SharedPin
                {
                    Id = pkg.ReadLong(),
                    X = pkg.ReadSingle(), Y = pkg.ReadSingle(), Z = pkg.ReadSingle(),
                    Type = pkg.ReadInt(), Name = pkg.ReadString(), Checked = pkg.ReadBool(),
                });
            }
            return message;
        }

        public static ZPackage EncodeGone(long id)
        {
            var pkg = new ZPackage();
            pkg.Write(id);
            return pkg;
        }

        public static long DecodeGone(ZPackage pkg) => pkg.ReadLong();

        public static ZPackage EncodeReject(int token, RejectReason reason)
        {
            var pkg = new ZPackage();
            pkg.Write(token);
            pkg.Write((int)reason);
            return pkg;
        }

        /// <summary>
        /// The int is cast to RejectReason with no check that it names a defined member.
        /// </summary>
        public static (int Token, RejectReason Reason) DecodeReject(ZPackage pkg) =>
            (pkg.ReadInt(), (RejectReason)pkg.ReadInt());
    }
}
