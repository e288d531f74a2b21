// Stand-in for the game's content definitions, content manager, catalogs and language (namespaces
// RoR2, RoR2.ContentManagement, RoR2.Skills): the game cannot be had here. The content manager runs
// every provider to completion and fills the catalogs, giving each definition its index.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2.ContentManagement
{
    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    public class ProgressArgs
    {
        public float progress { get; private set; }
        public void ReportProgress(float value) => progress = value;
    }
    public sealed class LoadStaticContentAsyncArgs : ProgressArgs { }
    public sealed class FinalizeAsyncArgs : ProgressArgs { }
    public sealed class GetContentPackAsyncArgs : ProgressArgs { public ContentPack output = new ContentPack(); }

    public sealed class NamedAssetCollection<T> : IEnumerable<T>
    {
        readonly List<T> items = new List<T>();
        public void Add(T[] assets) => items.AddRange(assets);
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class ContentPack
    {
        public string identifier { get; internal set; }
        public readonly NamedAssetCollection<GameObject> bodyPrefabs = new NamedAssetCollection<GameObject>(), masterPrefabs = new NamedAssetCollection<GameObject>();
        public readonly NamedAssetCollection<SurvivorDef> survivorDefs = new NamedAssetCollection<SurvivorDef>();
        public readonly NamedAssetCollection<Skills.SkillDef> skillDefs = new NamedAssetCollection<Skills.SkillDef>();
        public readonly NamedAssetCollection<Skills.SkillFamily> skillFamilies = new NamedAssetCollection<Skills.SkillFamily>();
        public readonly NamedAssetCollection<Type> entityStateTypes = new NamedAssetCollection<Type>();
        public readonly NamedAssetCollection<BuffDef> buffDefs = new NamedAssetCollection<BuffDef>();
        public readonly NamedAssetCollection<ItemDef> itemDefs = new NamedAssetCollection<ItemDef>();
        public readonly NamedAssetCollection<EquipmentDef> equipmentDefs = new NamedAssetCollection<EquipmentDef>();
        public readonly NamedAssetCollection<EliteDef> eliteDefs = new NamedAssetCollection<EliteDef>();
        public readonly NamedAssetCollection<UnlockableDef> unlockableDefs = new NamedAssetCollection<UnlockableDef>();

        public static void Copy(ContentPack from, ContentPack to)
        {
            to.identifier = from.identifier;
            foreach (var field in typeof(ContentPack).GetFields())
            {
                var source = (IEnumerable)field.GetValue(from);
                var items = source.Cast<object>().ToArray();
                var array = Array.CreateInstance(field.FieldType.GetGenericArguments()[0], items.Length);
                for (int i = 0; i < items.Length; i++) array.SetValue(items[i], i);
                field.FieldType.GetMethod("Add").Invoke(field.GetValue(to), new object[] { array });
            }
        }
    }

    public delegate void AddContentPackProviderDelegate(IContentPackProvider provider);

    public static class ContentManager
    {
        public static event Action<AddContentPackProviderDelegate> collectContentPackProviders;

        /// <summary>
        /// Each yielded nested enumerator is run to completion at once, so loading finishes inside
        /// one call; the game spreads this loading over frames.
        /// </summary>
        static void Run(IEnumerator routine) { while (routine.MoveNext()) if (routine.Current is IEnumerator inner) Run(inner); }

        /// <summary>Runs every provider's three steps in order, then builds the catalogs.</summary>
        public static void LoadContent(params IContentPackProvider[] gameProviders)
        {
            var providers = new List<IContentPackProvider>(gameProviders);
            collectContentPackProviders?.Invoke(providers.Add);
            var packs = new List<ContentPack>();
            foreach (var provider in providers)
            {
                Run(provider.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
                var args = new GetContentPackAsyncArgs();
                Run(provider.GenerateContentPackAsync(args));
                Run(provider.FinalizeAsync(new FinalizeAsyncArgs()));
                if (args.output.identifier != provider.identifier) throw new InvalidOperationException("Content pack identifier does not match its provider: " + provider.identifier);
                packs.Add(args.output);
            }
            Catalogs.Build(packs);
        }
    }
}

namespace RoR2
{
    using RoR2.ContentManagement;
    using RoR2.Skills;

    public enum BuffIndex { None = -1 }
    public enum ItemIndex { None = -1 }
    public enum EquipmentIndex { None = -1 }
    public enum EliteIndex { None = -1 }
    public enum ItemTier { Tier3, NoTier }
    public enum ItemTag { Damage, Healing, Utility }
    public enum ColorIndex { Tier3Item = 3 }

    public class BuffDef : ScriptableObject
    {
        public BuffIndex buffIndex = BuffIndex.None;
        public bool canStack, isDebuff, ignoreGrowthNectar;
        public Color buffColor = Color.white;
        public Sprite iconSprite;
        public EliteDef eliteDef;
        public bool isElite => eliteDef;
    }

    public class ItemTierDef : ScriptableObject
    {
        public ItemTier tier;
        public ColorIndex colorIndex;
    }

    public class ItemDef : ScriptableObject
    {
        public ItemIndex itemIndex = ItemIndex.None;
        public string nameToken, pickupToken, descriptionToken, loreToken;
        [SerializeField] private ItemTierDef _itemTierDef;
        public ItemTier tier => _itemTierDef ? _itemTierDef.tier : ItemTier.NoTier;
        public bool hidden, canRemove = true;
        public ItemTag[] tags = new ItemTag[0];
        public Sprite pickupIconSprite;
        public GameObject pickupModelPrefab;
    }

    public class EquipmentDef : ScriptableObject
    {
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
        public string nameToken, pickupToken, descriptionToken, loreToken;
        public BuffDef passiveBuffDef;
        public Sprite pickupIconSprite;
        public float cooldown, dropOnDeathChance;
        public bool canDrop, canBeRandomlyTriggered, enigmaCompatible, appearsInSinglePlayer, appearsInMultiPlayer;
    }

    public class EliteDef : ScriptableObject
    {
        public EliteIndex eliteIndex = EliteIndex.None;
        public string modifierToken;
        public EquipmentDef eliteEquipmentDef;
        public Color32 color;
        public float healthBoostCoefficient = 1, damageBoostCoefficient = 1;
    }

    public class UnlockableDef : ScriptableObject
    {
        public string cachedName, nameToken;
        public Sprite achievementIcon;
        public Func<string> getHowToUnlockString, getUnlockedString;
    }

    public class SurvivorDef : ScriptableObject
    {
        public GameObject bodyPrefab, displayPrefab;
        public string displayNameToken, descriptionToken, outroFlavorToken, mainEndingEscapeFailureFlavorToken;
        public Color primaryColor;
        public float desiredSortPosition;
        public UnlockableDef unlockableDef;
        public bool hidden;
    }

    public class SkinDef : ScriptableObject
    {
        public string nameToken;
        public Sprite icon;
        public GameObject rootObject;
        public SkinDef[] baseSkins;
        public UnlockableDef unlockableDef;
        public SkinDefParams skinDefParams, optimizedSkinDefParams;
        public AssetReferenceT<SkinDefParams> skinDefParamsAddress, optimizedSkinDefParamsAddress;
    }

    public class SkinDefParams : ScriptableObject
    {
        public CharacterModel.RendererInfo[] rendererInfos;
        public GameObjectActivation[] gameObjectActivations;
        public MeshReplacement[] meshReplacements;
        public ProjectileGhostReplacement[] projectileGhostReplacements;
        public MinionSkinReplacement[] minionSkinReplacements;
        public CharacterModel.LightInfo[] lightReplacements;
        [Serializable] public struct GameObjectActivation { }
        [Serializable] public struct MeshReplacement { }
        [Serializable] public struct ProjectileGhostReplacement { }
        [Serializable] public struct MinionSkinReplacement { }
    }

    public enum ItemDisplayRuleType { ParentedPrefab }

    [Serializable]
    public struct ItemDisplayRule
    {
        public ItemDisplayRuleType ruleType;
        public GameObject followerPrefab;
        public string childName;
        public Vector3 localPos, localScale;
    }

    [Serializable] public struct DisplayRuleGroup { public ItemDisplayRule[] rules; }

    public class ItemDisplayRuleSet : ScriptableObject
    {
        public KeyAssetRuleGroup[] keyAssetRuleGroups;
        [Serializable] public struct KeyAssetRuleGroup { public UnityEngine.Object keyAsset; public DisplayRuleGroup displayRuleGroup; }
    }

    public static class ColorCatalog
    {
        /// <summary>
        /// In this stub only Tier3Item has its own colour and any other index gives white, while
        /// the game's catalog holds a colour for every index.
        /// </summary>
        public static Color GetColor(ColorIndex index) => index switch
        {
            ColorIndex.Tier3Item => new Color32(231, 84, 58, 255),
            _ => Color.white
        };
    }

    public struct PickupIndex : IEquatable<PickupIndex>
    {
        public readonly int value;
        public PickupIndex(int value) => this.value = value;
        public static readonly PickupIndex none = new PickupIndex(-1);
        public bool Equals(PickupIndex other) => value == other.value;
        public override bool Equals(object other) => other is PickupIndex p && Equals(p);
        public override int GetHashCode() => value;
        public static bool operator ==(PickupIndex a, PickupIndex b) => a.value == b.value;
        public static bool operator !=(PickupIndex a, PickupIndex b) => a.value != b.value;
    }

    public static class PickupCatalog
    {
        /// <summary>
        /// Here a pickup index is just the item index, and equipment gets no pickup index, unlike
        /// the game, whose pickups also cover equipment.
        /// </summary>
        public static PickupIndex FindPickupIndex(ItemIndex index) => index >= 0 && (int)index < ItemCatalog.itemDefs.Length ? new PickupIndex((int)index) : PickupIndex.none;
        public static ItemDef GetItemDef(PickupIndex index) => index.value >= 0 && index.value < ItemCatalog.itemDefs.Length ? ItemCatalog.itemDefs[index.value] : null;
    }

    public static class BuffCatalog
    {
        public static BuffDef[] buffDefs = new BuffDef[0];
        public static int buffCount => buffDefs.Length;
        public static BuffDef GetBuffDef(BuffIndex index) => index >= 0 && (int)index < buffDefs.Length ? buffDefs[(int)index] : null;
    }

    public static class ItemCatalog
    {
        public static ItemDef[] itemDefs = new ItemDef[0];
        public static ItemDef FindItemDef(string name) => itemDefs.FirstOrDefault(d => d.name == name);
    }

    public static class EquipmentCatalog
    {
        public static EquipmentDef[] equipmentDefs = new EquipmentDef[0];
        public static EquipmentDef GetEquipmentDef(EquipmentIndex index) => index >= 0 && (int)index < equipmentDefs.Length ? equipmentDefs[(int)index] : null;
    }

    public static class BodyCatalog
    {
        public static GameObject[] bodyPrefabs = new GameObject[0];
        public static GameObject FindBodyPrefab(string name) => bodyPrefabs.FirstOrDefault(b => b.name == name);
    }

    public static class MasterCatalog
    {
        public static GameObject[] masterPrefabs = new GameObject[0];
        public static GameObject FindMasterPrefab(string name) => masterPrefabs.FirstOrDefault(m => m.name == name);
    }

    public static class SurvivorCatalog
    {
        public static SurvivorDef[] orderedSurvivorDefs = new SurvivorDef[0];
        public static SurvivorDef FindSurvivorDef(string name) => orderedSurvivorDefs.FirstOrDefault(s => s.name == name);
    }

    public static class SkillCatalog
    {
        public static SkillDef[] allSkillDefs = new SkillDef[0];
        public static SkillFamily[] allSkillFamilies = new SkillFamily[0];
    }

    public static class EntityStateCatalog
    {
        public static Type[] stateTypes = new Type[0];
    }

    public static class EliteCatalog
    {
        public static EliteDef[] eliteDefs = new EliteDef[0];
    }

    public static class UnlockableCatalog
    {
        public static UnlockableDef[] unlockableDefs = new UnlockableDef[0];
    }

    static class Catalogs
    {
        internal static void Build(List<ContentPack> packs)
        {
            T[] All<T>(Func<ContentPack, NamedAssetCollection<T>> pick) => packs.SelectMany(pick).ToArray();
            BuffCatalog.buffDefs = All(p => p.buffDefs);
            for (int i = 0; i < BuffCatalog.buffDefs.Length; i++) BuffCatalog.buffDefs[i].buffIndex = (BuffIndex)i;
            ItemCatalog.itemDefs = All(p => p.itemDefs);
            for (int i = 0; i < ItemCatalog.itemDefs.Length; i++) ItemCatalog.itemDefs[i].itemIndex = (ItemIndex)i;
            EquipmentCatalog.equipmentDefs = All(p => p.equipmentDefs);
            for (int i = 0; i < EquipmentCatalog.equipmentDefs.Length; i++) EquipmentCatalog.equipmentDefs[i].equipmentIndex = (EquipmentIndex)i;
            EliteCatalog.eliteDefs = All(p => p.eliteDefs);
            for (int i = 0; i < EliteCatalog.eliteDefs.Length; i++) EliteCatalog.eliteDefs[i].eliteIndex = (EliteIndex)i;
            BodyCatalog.bodyPrefabs = All(p => p.bodyPrefabs);
            MasterCatalog.masterPrefabs = All(p => p.masterPrefabs);
            SurvivorCatalog.orderedSurvivorDefs = All(p => p.survivorDefs).OrderBy(s => s.desiredSortPosition).ToArray();
            SkillCatalog.allSkillDefs = All(p => p.skillDefs);
            SkillCatalog.allSkillFamilies = All(p => p.skillFamilies);
            EntityStateCatalog.stateTypes = All(p => p.entityStateTypes);
            UnlockableCatalog.unlockableDefs = All(p => p.unlockableDefs);
        }
    }

    /// <summary>English only: tokens come from the game's own list and LanguageAPI.</summary>
    public static class Language
    {
        internal static readonly Dictionary<string, string> english = new Dictionary<string, string>();
        public static string GetString(string token) =>
            token != null && R2API.LanguageAPI.tokens.TryGetValue(token, out var text) ? text
            : token != null && english.TryGetValue(token, out text) ? text : token;
    }
}

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillName, skillNameToken, skillDescriptionToken, activationStateMachineName;
        public SerializableEntityStateType activationState;
        public InterruptPriority interruptPriority = InterruptPriority.Skill;
        public int baseMaxStock = 1, rechargeStock = 1, requiredStock = 1, stockToConsume = 1;
        public float baseRechargeInterval, attackSpeedBuffsRestockSpeed_Multiplier = 1;
        public bool fullRestockOnAssign = true, beginSkillCooldownOnSkillEnd, mustKeyPress, resetCooldownTimerOnUse, attackSpeedBuffsRestockSpeed, cancelSprintingOnActivation = true, isCombatSkill = true;
        public Sprite icon;
        public string[] keywordTokens;
    }

    public class SkillFamily : ScriptableObject
    {
        public Variant[] variants = new Variant[0];
        /// <summary>
        /// This is always the first variant, where the game takes the variant at the family's
        /// default variant index.
        /// </summary>
        public SkillDef defaultSkillDef => variants.Length > 0 ? variants[0].skillDef : null;
        [Serializable] public struct Variant { public SkillDef skillDef; public ViewablesCatalog.Node viewableNode; }
    }
}

namespace RoR2
{
    public static class ViewablesCatalog
    {
        public class Node
        {
            public string name;
            public bool isFolder;
            public Node(string name, bool isFolder) { this.name = name; this.isFolder = isFolder; }
        }
    }
}
