namespace PeldeBex.Core
{
    /// <summary>Who a mod is, and the names it goes by on the wire and in Harmony.</summary>
    internal sealed class ModInfo
    {
        public readonly string Guid;
        public readonly string Name;
        public readonly string Version;

        public ModInfo(string guid, string name, string version)
        {
            Guid = guid;
            Name = name;
            Version = version;
        }

        /// <summary>A network message name, prefixed so it cannot meet another mod's.</summary>
        public string RpcName(string bare) => Name + "_" + bare;

        /// <summary>The Harmony id of one group of patches.</summary>
        public string HarmonyId(string group) => Guid + "." + group;
    }
}
