// Stand-in for the R2API library: prefab cloning, language tokens, sound banks and the network-compatibility attribute.
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace R2API
{
    public static class PrefabAPI
    {
        static GameObject holder;

        // The clone is made under an inactive holder so none of its lifecycle runs, then kept as a prefab.
        public static GameObject InstantiateClone(this GameObject g, string nameToSet, bool registerNetwork = true)
        {
            // registerNetwork is ignored here; in R2API, true also registers the clone for
            // networking.
            if (!holder) { holder = new GameObject("PrefabAPI holder"); holder.SetActive(false); GameLoop.MakePrefab(holder); }
            var clone = UnityEngine.Object.Instantiate(g, holder.transform);
            clone.name = nameToSet;
            return GameLoop.MakePrefab(clone);
        }
    }

    public static class LanguageAPI
    {
        public static void Add(string key, string value) { Language.tokens[key] = value; }
    }

    public static class ContentAddition { }

    public static class SoundAPI
    {
        public static class SoundBanks
        {
            public static readonly List<byte[]> Loaded = new List<byte[]>();
            /// <summary>
            /// The bytes are only stored, and the id returned is the list count (the first bank
            /// gives 1), not a bank loaded into the sound engine.
            /// </summary>
            public static uint Add(byte[] bank) { Loaded.Add(bank); return (uint)Loaded.Count; }
        }
    }
}

namespace R2API.Utils
{
    public enum CompatibilityLevel { NoNeedForSync, EveryoneMustHaveMod }
    public enum VersionStrictness { DifferentModVersionsAreOk, EveryoneNeedSameModVersion }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class)]
    public class NetworkCompatibility : Attribute
    {
        public CompatibilityLevel CompatibilityLevel; public VersionStrictness VersionStrictness;
        public NetworkCompatibility(CompatibilityLevel compatibility = CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness versionStrictness = VersionStrictness.EveryoneNeedSameModVersion)
        { CompatibilityLevel = compatibility; VersionStrictness = versionStrictness; }
    }
}
