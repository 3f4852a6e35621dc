// Stand-in for RoR2's content loading (content packs and their providers), the catalogs built from them, survivor defs, skins, language tokens and the application load event.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.ContentManagement
{
    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    public class ContentLoadArgs
    {
        public float progress;
        public void ReportProgress(float fraction) { progress = fraction; }
    }
    public class LoadStaticContentAsyncArgs : ContentLoadArgs { }
    public class FinalizeAsyncArgs : ContentLoadArgs { }
    public class GetContentPackAsyncArgs : ContentLoadArgs { public ContentPack output = new ContentPack(); }

    public delegate void AddContentPackProviderDelegate(IContentPackProvider provider);
    public delegate void CollectContentPackProvidersDelegate(AddContentPackProviderDelegate addContentPackProvider);

    public static class ContentManager
    {
        public static event CollectContentPackProvidersDelegate collectContentPackProviders;
        public static readonly List<ContentPack> loadedPacks = new List<ContentPack>();

        // Collects the providers and runs each one's three loading steps to the end.
        internal static void Load()
        {
            var providers = new List<IContentPackProvider>();
            collectContentPackProviders?.Invoke(p => providers.Add(p));
            loadedPacks.Clear();
            foreach (var p in providers) Run(p.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
            foreach (var p in providers)
            {
                var args = new GetContentPackAsyncArgs();
                Run(p.GenerateContentPackAsync(args));
                loadedPacks.Add(args.output);
            }
            foreach (var p in providers) Run(p.FinalizeAsync(new FinalizeAsyncArgs()));
        }

        /// <summary>
        /// Each loading step runs to its end at once, stepping into any nested enumerator, so all
        /// of loading finishes inside one call; the game spreads these steps over frames.
        /// </summary>
        static void Run(IEnumerator e) { while (e.MoveNext()) if (e.Current is IEnumerator inner) Run(inner); }
    }

    interface IAssetCollection { void CopyFrom(object source); }

    public class NamedAssetCollection<T> : IEnumerable<T>, IAssetCollection
    {
        readonly List<T> items = new List<T>();
        public void Add(T[] assets) { items.AddRange(assets); }
        public int Length { get { return items.Count; } }
        public T this[int i] { get { return items[i]; } }
        public IEnumerator<T> GetEnumerator() { return items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        void IAssetCollection.CopyFrom(object source) { items.Clear(); items.AddRange((NamedAssetCollection<T>)source); }
    }

    public class ContentPack
    {
        public string identifier { get; private set; }
        public readonly NamedAssetCollection<GameObject> bodyPrefabs = new NamedAssetCollection<GameObject>();
        public readonly NamedAssetCollection<GameObject> masterPrefabs = new NamedAssetCollection<GameObject>();
        public readonly NamedAssetCollection<GameObject> projectilePrefabs = new NamedAssetCollection<GameObject>();
        public readonly NamedAssetCollection<GameObject> networkedObjectPrefabs = new NamedAssetCollection<GameObject>();
        public readonly NamedAssetCollection<SurvivorDef> survivorDefs = new NamedAssetCollection<SurvivorDef>();
        public readonly NamedAssetCollection<SkillDef> skillDefs = new NamedAssetCollection<SkillDef>();
        public readonly NamedAssetCollection<SkillFamily> skillFamilies = new NamedAssetCollection<SkillFamily>();
        public readonly NamedAssetCollection<BuffDef> buffDefs = new NamedAssetCollection<BuffDef>();
        public readonly NamedAssetCollection<EffectDef> effectDefs = new NamedAssetCollection<EffectDef>();
        public readonly NamedAssetCollection<Type> entityStateTypes = new NamedAssetCollection<Type>();

        public static void Copy(ContentPack src, ContentPack dest)
        {
            dest.identifier = src.identifier;
            foreach (var f in typeof(ContentPack).GetFields()) ((IAssetCollection)f.GetValue(dest)).CopyFrom(f.GetValue(src));
        }
    }
}

namespace RoR2
{
    public enum BodyIndex { None = -1 }
    public enum SurvivorIndex { None = -1 }

    public static class RoR2Application
    {
        public static Action onLoad;
    }

    public static class Language
    {
        internal static readonly Dictionary<string, string> tokens = new Dictionary<string, string>();
    }

    public class SurvivorDef : ScriptableObject
    {
        public string cachedName;
        public GameObject bodyPrefab, displayPrefab;
        public string displayNameToken, descriptionToken, outroFlavorToken, mainEndingEscapeFailureFlavorToken;
        public Color primaryColor;
        public float desiredSortPosition;
        public SurvivorIndex survivorIndex = SurvivorIndex.None;
    }

    public class SkinDef : ScriptableObject
    {
        public string nameToken;
        public Sprite icon;
        public GameObject rootObject;
    }

    // The skins a model offers.
    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = new SkinDef[0];
    }

    public static class ViewablesCatalog
    {
        public class Node
        {
            public string name; public bool isFolder; public Node parent;
            public Node(string name, bool isFolder, Node parent = null) { this.name = name; this.isFolder = isFolder; this.parent = parent; }
        }
    }

    public static class BodyCatalog
    {
        static GameObject[] prefabs = new GameObject[0];
        public static GameObject GetBodyPrefab(BodyIndex i) { return (int)i >= 0 && (int)i < prefabs.Length ? prefabs[(int)i] : null; }
        public static BodyIndex FindBodyIndex(GameObject bodyObject)
        {
            var b = bodyObject ? bodyObject.GetComponent<CharacterBody>() : null;
            return b ? b.bodyIndex : BodyIndex.None;
        }
        public static BodyIndex FindBodyIndex(string bodyName) { return (BodyIndex)Array.FindIndex(prefabs, p => p.name == bodyName); }

        // A body's skins are those of its model's skin controller.
        public static SkinDef[] GetBodySkins(BodyIndex i)
        {
            var prefab = GetBodyPrefab(i);
            var skins = prefab ? prefab.GetComponent<ModelLocator>().modelTransform.GetComponent<ModelSkinController>() : null;
            return skins ? skins.skins : new SkinDef[0];
        }

        internal static void Set(List<GameObject> all)
        {
            prefabs = all.ToArray();
            for (int i = 0; i < prefabs.Length; i++) prefabs[i].GetComponent<CharacterBody>().bodyIndex = (BodyIndex)i;
        }
    }

    public static class SurvivorCatalog
    {
        static SurvivorDef[] defs = new SurvivorDef[0];
        public static SurvivorDef GetSurvivorDef(SurvivorIndex i) { return (int)i >= 0 && (int)i < defs.Length ? defs[(int)i] : null; }
        public static SurvivorIndex FindSurvivorIndex(string cachedName) { return (SurvivorIndex)Array.FindIndex(defs, d => d.cachedName == cachedName); }

        internal static void Set(List<SurvivorDef> all)
        {
            defs = all.ToArray();
            for (int i = 0; i < defs.Length; i++) defs[i].survivorIndex = (SurvivorIndex)i;
        }
    }

    public static class MasterCatalog
    {
        static GameObject[] prefabs = new GameObject[0];
        public static GameObject FindMasterPrefab(string name) { return Array.Find(prefabs, p => p.name == name); }
        internal static void Set(List<GameObject> all) { prefabs = all.ToArray(); }
    }

    public static class BuffCatalog
    {
        public static BuffDef[] buffDefs = new BuffDef[0];
    }

    // Builds every catalog from the loaded content packs, giving the defs their indices.
    internal static class Catalogs
    {
        internal static void Build(List<ContentPack> packs)
        {
            // The game's own survivor, Commando, and its body come first, as its own content pack would.
            var commando = ScriptableObject.CreateInstance<SurvivorDef>();
            commando.name = commando.cachedName = "Commando";
            commando.bodyPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody");
            commando.displayPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterDisplays/CommandoDisplay");
            // Commando is the only vanilla survivor and body in these catalogs, and no vanilla
            // master is added, whereas the game's catalogs hold all of its own survivors, bodies
            // and masters.
            var bodies = new List<GameObject> { commando.bodyPrefab }; var survivors = new List<SurvivorDef> { commando }; var masters = new List<GameObject>();
            // The game's own buffs come first, as its own content pack would.
            var buffs = typeof(RoR2Content.Buffs).GetFields().Select(f => f.GetValue(null)).OfType<BuffDef>().ToList();
            foreach (var p in packs)
            {
                bodies.AddRange(p.bodyPrefabs); survivors.AddRange(p.survivorDefs); masters.AddRange(p.masterPrefabs); buffs.AddRange(p.buffDefs);
                foreach (var e in p.effectDefs) EffectCatalog.prefabs.Add(e.prefab);
            }
            BodyCatalog.Set(bodies);
            SurvivorCatalog.Set(survivors);
            MasterCatalog.Set(masters);
            BuffCatalog.buffDefs = buffs.ToArray();
            for (int i = 0; i < buffs.Count; i++) buffs[i].buffIndex = (BuffIndex)i;
        }
    }
}
