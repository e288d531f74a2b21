// Stand-in for the game's own content and assets (namespace RoR2, and the Addressables keys the
// plug-in loads), built in code, the smallest that lets the plug-in run: the Commando body (a rig
// whose ChildLocator names its bones, a skinned mesh on them, a CharacterModel with a few parented
// item display rules, a skin, "Body" and "Weapon" machines, four skill slots, its survivor pod),
// the Commando display and monster master, NullModel, tracer, hit spark, swing material,
// HGStandard shader, the Tier3 tier, the golem, lemurian and beetle with their spawn cards, and
// the game's items and buffs that the plug-in names. The game cannot be had here.
using System.Collections;
using System.Linq;
using EntityStates;
using RoR2.CharacterAI;
using RoR2.ContentManagement;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2
{
    public sealed class RoR2Content : IContentPackProvider
    {
        public static class Buffs { public static BuffDef HiddenInvincibility; }
        public static class Items { public static ItemDef BoostHp, BoostDamage; }
        public string identifier => "RoR2.BaseContent";
        readonly ContentPack pack = new ContentPack();

        public RoR2Content()
        {
            Buffs.HiddenInvincibility = Def<BuffDef>("HiddenInvincibility");
            Items.BoostHp = Def<ItemDef>("BoostHp"); Items.BoostHp.hidden = true;
            Items.BoostDamage = Def<ItemDef>("BoostDamage"); Items.BoostDamage.hidden = true;
            GameAssets.Build();
            pack.identifier = identifier;
            pack.buffDefs.Add(new[] { Buffs.HiddenInvincibility });
            pack.itemDefs.Add(new[] { Items.BoostHp, Items.BoostDamage });
            pack.bodyPrefabs.Add(GameAssets.bodies);
            pack.masterPrefabs.Add(GameAssets.masters);
        }

        static T Def<T>(string name) where T : ScriptableObject { var def = ScriptableObject.CreateInstance<T>(); def.name = name; return def; }
        /// <summary>
        /// Loads nothing because the constructor already filled the pack, whereas the game's
        /// RoR2Content loads its assets in this step.
        /// </summary>
        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args) { yield break; }
        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args) { ContentPack.Copy(pack, args.output); yield break; }
        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args) { yield break; }
    }

    static class GameAssets
    {
        internal static GameObject[] bodies, masters;
        /// <summary>The attack state each monster body fires its projectile with.</summary>
        internal static readonly System.Collections.Generic.Dictionary<string, System.Type> attacks = new System.Collections.Generic.Dictionary<string, System.Type> { ["LemurianBody"] = typeof(EntityStates.LemurianMonster.FireFireball) };
        static readonly Shader standard = new Shader { name = "HGStandard" };

        static GameObject Prefab(string name) { var go = new GameObject(name); go.transform.SetParent(StandIn.Engine.Prefabs, false); return go; }
        static Transform Child(Transform parent, string name, Vector3 position) { var t = new GameObject(name).transform; t.SetParent(parent, false); t.position = position; return t; }
        static Material Material(string name) => new Material(standard) { name = name };

        internal static void Build()
        {
            if (bodies != null) return;
            Addressables.Register("RoR2/Base/Shaders/HGStandard.shader", standard);
            Addressables.Register("RoR2/Base/Loader/matLoaderSwingBasic.mat", Material("matLoaderSwingBasic"));
            var tracer = Prefab("TracerCommandoDefault");
            tracer.AddComponent<LineRenderer>().sharedMaterial = Material("matTracer");
            Addressables.Register("RoR2/Base/Commando/TracerCommandoDefault.prefab", tracer);
            Addressables.Register("RoR2/Base/Commando/HitsparkCommando.prefab", Prefab("HitsparkCommando"));
            Addressables.Register("RoR2/Base/Core/NullModel.prefab", Prefab("NullModel"));
            var tier3 = ScriptableObject.CreateInstance<ItemTierDef>(); tier3.name = "Tier3Def"; tier3.tier = ItemTier.Tier3; tier3.colorIndex = ColorIndex.Tier3Item;
            Addressables.Register("RoR2/Base/Common/Tier3Def.asset", tier3);

            var commando = Body("CommandoBody", 110, 33, 12, 0, 7);
            var model = CommandoModel(commando.transform);
            commando.GetComponent<ModelLocator>().modelTransform = model;
            var skills = commando.GetComponent<SkillLocator>();
            var slots = new[] { "Primary", "Secondary", "Utility", "Special" }.Select(slot => { var s = commando.AddComponent<GenericSkill>(); s.skillName = slot; return s; }).ToArray();
            skills.primary = slots[0]; skills.secondary = slots[1]; skills.utility = slots[2]; skills.special = slots[3];
            commando.GetComponent<CharacterBody>().preferredPodPrefab = Pod();
            Addressables.Register("RoR2/Base/Commando/CommandoBody.prefab", commando);
            var display = Prefab("CommandoDisplay");
            CommandoModel(display.transform);
            Addressables.Register("RoR2/Base/Commando/CommandoDisplay.prefab", display);
            var commandoMaster = Master("CommandoMonsterMaster", commando);
            Addressables.Register("RoR2/Base/Commando/CommandoMonsterMaster.prefab", commandoMaster);

            var fireball = Prefab("LemurianFireball");
            fireball.AddComponent<ProjectileController>(); fireball.AddComponent<TeamComponent>();
            fireball.AddComponent<ProjectileSimple>().desiredForwardSpeed = 60;
            EntityStates.LemurianMonster.FireFireball.projectilePrefab = fireball;
            var golem = Body("GolemBody", 480, 144, 20, 20, 5);
            var lemurian = Body("LemurianBody", 80, 24, 11, 0, 8);
            var beetle = Body("BeetleBody", 80, 24, 12, 0, 6);
            bodies = new[] { commando, golem, lemurian, beetle };
            masters = new[] { commandoMaster, Card("Golem", golem), Card("Lemurian", lemurian), Card("Beetle", beetle) };
        }

        static GameObject Body(string name, float health, float levelHealth, float damage, float armor, float speed)
        {
            var go = Prefab(name);
            var body = go.AddComponent<CharacterBody>();
            body.baseNameToken = name.ToUpperInvariant() + "_NAME";
            body.baseMaxHealth = health; body.levelMaxHealth = levelHealth; body.baseDamage = damage; body.levelDamage = damage * .2f; body.baseArmor = armor; body.baseMoveSpeed = speed;
            go.AddComponent<HealthComponent>(); go.AddComponent<InputBankTest>(); go.AddComponent<TeamComponent>();
            go.AddComponent<KinematicCharacterController.KinematicCharacterMotor>(); go.AddComponent<CharacterMotor>(); go.AddComponent<CharacterDirection>();
            go.AddComponent<SkillLocator>();
            Machine(go, "Body", typeof(GenericCharacterMain));
            Machine(go, "Weapon", typeof(Idle));
            var locator = go.AddComponent<ModelLocator>();
            if (name == "CommandoBody") return go;
            var model = Child(go.transform, "mdl" + name.Replace("Body", ""), Vector3.zero);
            model.gameObject.AddComponent<MeshFilter>();
            model.gameObject.AddComponent<MeshRenderer>().sharedMaterial = Material("mat" + name);
            locator.modelTransform = model;
            return go;
        }

        static void Machine(GameObject go, string name, System.Type main)
        {
            var machine = go.AddComponent<EntityStateMachine>();
            machine.customName = name;
            machine.initialStateType = machine.mainStateType = new SerializableEntityStateType(main);
        }

        static GameObject Master(string name, GameObject body)
        {
            var go = Prefab(name);
            go.AddComponent<Inventory>();
            go.AddComponent<CharacterMaster>().bodyPrefab = body;
            go.AddComponent<BaseAI>();
            return go;
        }

        static GameObject Card(string name, GameObject body)
        {
            var master = Master(name + "Master", body);
            var card = ScriptableObject.CreateInstance<CharacterSpawnCard>();
            card.name = "csc" + name; card.prefab = master;
            Addressables.Register($"RoR2/Base/{name}/csc{name}.asset", card);
            return master;
        }

        static readonly (string name, string parent, Vector3 position)[] rig =
        {
            ("Pelvis", null, new Vector3(0, .95f, 0)), ("Stomach", "Pelvis", new Vector3(0, 1.12f, 0)), ("Chest", "Stomach", new Vector3(0, 1.3f, 0)), ("Head", "Chest", new Vector3(0, 1.55f, 0)),
            ("UpperArmL", "Chest", new Vector3(-.22f, 1.42f, 0)), ("LowerArmL", "UpperArmL", new Vector3(-.25f, 1.12f, 0)), ("HandL", "LowerArmL", new Vector3(-.27f, .86f, 0)), ("MuzzleLeft", "HandL", new Vector3(-.27f, .76f, .1f)),
            ("UpperArmR", "Chest", new Vector3(.22f, 1.42f, 0)), ("LowerArmR", "UpperArmR", new Vector3(.25f, 1.12f, 0)), ("HandR", "LowerArmR", new Vector3(.27f, .86f, 0)), ("MuzzleRight", "HandR", new Vector3(.27f, .76f, .1f)),
            ("ThighL", "Pelvis", new Vector3(-.12f, .9f, 0)), ("CalfL", "ThighL", new Vector3(-.12f, .5f, 0)), ("FootL", "CalfL", new Vector3(-.12f, .08f, .05f)),
            ("ThighR", "Pelvis", new Vector3(.12f, .9f, 0)), ("CalfR", "ThighR", new Vector3(.12f, .5f, 0)), ("FootR", "CalfR", new Vector3(.12f, .08f, .05f)),
        };

        /// <summary>The donor model: a rig, a skinned mesh with a small triangle on each bone (the
        /// head's reaching 1.8 units up, the feet's the ground), and the components on it.</summary>
        static Transform CommandoModel(Transform parent)
        {
            var model = Child(parent, "mdlCommandoDualies", parent.position);
            var armature = Child(model, "ROOT", model.position);
            var bones = new System.Collections.Generic.Dictionary<string, Transform>();
            foreach (var (name, parentName, position) in rig) bones[name] = Child(parentName == null ? armature : bones[parentName], name, model.position + position);
            var skinned = Child(model, "CommandoMesh", model.position).gameObject.AddComponent<SkinnedMeshRenderer>();
            var deform = rig.Where(b => !b.name.StartsWith("Muzzle")).ToArray();
            var vertices = deform.SelectMany(b => new[] { b.position + new Vector3(-.08f, 0, 0), b.position + new Vector3(.08f, 0, 0), b.position + new Vector3(0, b.name == "Head" ? .25f : b.name.StartsWith("Foot") ? -.08f : .1f, .06f) }).ToArray();
            var mesh = new Mesh { name = "CommandoMesh", vertices = vertices, triangles = Enumerable.Range(0, vertices.Length).ToArray() };
            mesh.boneWeights = Enumerable.Range(0, vertices.Length).Select(i => new BoneWeight { boneIndex0 = i / 3, weight0 = 1 }).ToArray();
            skinned.bones = deform.Select(b => bones[b.name]).ToArray();
            mesh.bindposes = skinned.bones.Select(b => b.worldToLocalMatrix * skinned.transform.localToWorldMatrix).ToArray();
            skinned.sharedMesh = mesh;
            skinned.rootBone = bones["Pelvis"];
            skinned.sharedMaterials = new[] { Material("matCommandoDualies") };
            var go = model.gameObject;
            var locator = go.AddComponent<ChildLocator>();
            foreach (var (name, _, _) in rig) locator.AddChild(name, bones[name]);
            go.AddComponent<Animator>();
            var character = go.AddComponent<CharacterModel>();
            character.baseRendererInfos = new[] { new CharacterModel.RendererInfo { renderer = skinned, defaultMaterial = skinned.sharedMaterial } };
            var follower = Prefab("DisplayStandIn");
            ItemDisplayRule Rule(string child, Vector3 position, float scale) => new ItemDisplayRule { ruleType = ItemDisplayRuleType.ParentedPrefab, followerPrefab = follower, childName = child, localPos = position, localScale = Vector3.one * scale };
            character.itemDisplayRuleSet = ScriptableObject.CreateInstance<ItemDisplayRuleSet>();
            character.itemDisplayRuleSet.name = "idrsCommando";
            character.itemDisplayRuleSet.keyAssetRuleGroups = new[]
            {
                new ItemDisplayRuleSet.KeyAssetRuleGroup { keyAsset = RoR2Content.Items.BoostHp, displayRuleGroup = new DisplayRuleGroup { rules = new[] { Rule("Chest", new Vector3(0, .1f, .12f), .2f), Rule("Head", new Vector3(0, .2f, 0), .15f) } } },
                new ItemDisplayRuleSet.KeyAssetRuleGroup { keyAsset = RoR2Content.Items.BoostDamage, displayRuleGroup = new DisplayRuleGroup { rules = new[] { Rule("HandR", new Vector3(0, -.05f, .05f), .1f), Rule("ThighL", new Vector3(-.05f, -.1f, 0), .12f) } } },
            };
            var skin = ScriptableObject.CreateInstance<SkinDef>(); skin.name = "skinCommandoDefault"; skin.rootObject = go;
            go.AddComponent<ModelSkinController>().skins = new[] { skin };
            return model;
        }

        /// <summary>The survivor pod: a seat, a "Main" machine that descends then lands, and a
        /// model whose Travel bone carries the shell.</summary>
        static GameObject Pod()
        {
            var pod = Prefab("SurvivorPod");
            var model = Child(pod.transform, "mdlEscapePod", Vector3.zero);
            var travel = Child(model, "Travel", Vector3.zero);
            var shell = Child(travel, "EscapePodMesh", Vector3.zero).gameObject;
            shell.AddComponent<MeshFilter>(); shell.AddComponent<MeshRenderer>().sharedMaterial = Material("matEscapePod");
            model.gameObject.AddComponent<Animator>();
            model.gameObject.AddComponent<ChildLocator>().AddChild("Travel", travel);
            pod.AddComponent<ModelLocator>().modelTransform = model;
            pod.AddComponent<VehicleSeat>().seatPosition = travel;
            var machine = pod.AddComponent<EntityStateMachine>();
            machine.customName = "Main";
            machine.initialStateType = new SerializableEntityStateType(typeof(EntityStates.SurvivorPod.Descent));
            machine.mainStateType = new SerializableEntityStateType(typeof(EntityStates.SurvivorPod.Landed));
            pod.AddComponent<SurvivorPodController>();
            pod.AddComponent<Collider>();
            pod.AddComponent<UnityEngine.Networking.NetworkIdentity>();
            return pod;
        }
    }
}

namespace EntityStates.LemurianMonster
{
    using RoR2;
    using RoR2.Projectile;

    /// <summary>The lemurian's attack: one fireball along its aim.</summary>
    public class FireFireball : BaseState
    {
        public static GameObject projectilePrefab;
        public override void OnEnter()
        {
            base.OnEnter();
            var aim = GetAimRay();
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo { projectilePrefab = projectilePrefab, owner = gameObject, position = aim.origin, rotation = Quaternion.LookRotation(aim.direction), damage = damageStat * 2, crit = RollCrit() });
            // Returns to the main state in the same step it fires, with no wind-up, animation or
            // attack duration, unlike the game's state, which waits out its duration first.
            outer.SetNextStateToMain();
        }
    }
}
