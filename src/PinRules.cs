using System.Linq;

namespace PeldeBex.MapPins
{
    /// <summary>What a shared pin may be. The client checks before sending, the server again.</summary>
    internal static class PinRules
    {
        /// <summary>The game's world is a disc of this radius around its centre.</summary>
        public const float WorldRadius = 10500f;
        public const int MaxNameLength = 40;

        public static bool PositionOk(float x, float y, float z) =>
            float.IsFinite(x) && float.IsFinite(y) && float.IsFinite(z)
            && x * x + z * z <= WorldRadius * WorldRadius;

        /// <summary>Only the icons a player picks; death, bed and other pins of the game's own are not shared.</summary>
        public static bool TypeOk(int type) =>
            (type >= (int)Minimap.PinType.Icon0 && type <= (int)Minimap.PinType.Icon3)
            || type == (int)Minimap.PinType.Icon4;

        /// <summary>No control characters, trimmed, at most MaxNameLength long.</summary>
        public static string CleanName(string name)
        {
            string clean = new string((name ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
            return clean.Length > MaxNameLength ? clean.Substring(0, MaxNameLength).TrimEnd() : clean;
        }
    }
}
