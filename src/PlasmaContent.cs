/*
 * Registers a melee survivor with the game's content system by cloning Commando's body, master and
 * lobby display prefabs, retuning their stats and swapping the visible model for a bundled one. It
 * also adds two buffs and four single-variant skill families. LoadStaticContentAsync does all the
 * work in one pass, blocking on each Addressables load, and fills the shared pack field that
 * GenerateContentPackAsync later copies out, so loading must finish before generation.
 * PrepareModel runs twice: once on the gameplay body with its CharacterBody, and once on the lobby
 * display with null, which switches between gameplay posing and a lobby animation.
 * PlasmaForeshadowing adds two locked placeholder survivors that carry unlock text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using EntityStates;
using R2API;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace GALVARO.Plasma
{
    public sealed class PlasmaContent : IContentPackProvider
    {
        public string identifier => "com.historysretribution.plasma";
        /// <summary>
        /// Single pack that every loader step writes into; GenerateContentPackAsync copies it to
        /// the game.
        /// </summary>
        readonly ContentPack pack = new();

        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
        {
            // Sets the pack's identifier by looking the property up by name; if no such property
            // exists, GetProperty returns null and SetValue throws, aborting the load.
            typeof(ContentPack).GetProperty("identifier").SetValue(pack, identifier);
            AddLanguage();
            // Each load blocks through WaitForCompletion, so the rest of the method can use the
            // asset right away.
            Plugin.Tracer = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/TracerCommandoDefault.prefab").WaitForCompletion();
            Plugin.HitSpark = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/HitsparkCommando.prefab").WaitForCompletion();
            // Only this load is guarded; on failure a warning is logged, SwingMaterial keeps its
            // previous value and loading continues.
            try { Plugin.SwingMaterial = Addressables.LoadAssetAsync<Material>("RoR2/Base/Loader/matLoaderSwingBasic.mat").WaitForCompletion(); } catch (Exception e) { Plugin.Log.LogWarning("Plasma sweep material could not load; attacks will still animate: " + e.Message); }

            // Output can stack, so it can hold counts; Release cannot.
            Plugin.Output = Buff("PlasmaOutput", true, new Color(.55f, .95f, 1), Plugin.Icon("Primary"));
            Plugin.Release = Buff("PlasmaRelease", false, new Color(1, .65f, 1), Plugin.Icon("Special"));
            pack.buffDefs.Add(new[] { Plugin.Output, Plugin.Release });
            // Other content sets append their own entries to this same pack before the survivor is
            // built.
            PrismaticElites.AddContent(pack);
            WishCrystals.AddContent(pack);

            // The unmodified Commando prefab is kept so its pod and, later, the teaser bodies can
            // be cloned from it.
            GameObject original = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoBody.prefab").WaitForCompletion();
            var bodyObject = PrefabAPI.InstantiateClone(original, "HRPlasmaBody", true);
            var body = bodyObject.GetComponent<CharacterBody>();
            body.baseNameToken = "HR_PLASMA_NAME"; body.subtitleNameToken = "HR_PLASMA_SUBTITLE";
            body.baseMaxHealth = 110; body.levelMaxHealth = 33; body.baseRegen = 1; body.levelRegen = .2f;
            body.baseDamage = 12; body.levelDamage = 2.4f; body.baseMoveSpeed = 7; body.baseArmor = 0;
            body.bodyColor = new Color(.65f, .9f, 1); body.portraitIcon = Plugin.Icon("Portrait").texture;
            // The arrival pod is built from Commando's own pod prefab rather than loaded
            // separately.
            body.preferredPodPrefab = PlasmaArrivalPod.Create(original.GetComponent<CharacterBody>().preferredPodPrefab);
            body.preferredInitialStateType = new SerializableEntityStateType(typeof(Uninitialized));
            // The "Body" machine must exist because the Utility skill is bound to it through
            // SetSkill; without it, loading stops here with an exception.
            var bodyMachine = EntityStateMachine.FindByCustomName(bodyObject, "Body");
            if (!bodyMachine) throw new InvalidOperationException("Plasma Body state machine is missing");
            bodyMachine.initialStateType = new SerializableEntityStateType(typeof(PlasmaSpawnGate));
            bodyObject.AddComponent<OutputController>();
            // Model preparation needs the body so it picks the gameplay pose path instead of the
            // lobby path.
            PrepareModel(bodyObject.GetComponent<ModelLocator>().modelTransform.gameObject, body);
            // The hitbox child copies the body's layer and sits 1.25 units ahead of the body
            // origin, scaled to a 3.2 by 2.8 by 3.4 box.
            var punchRoot = new GameObject("PlasmaPunchHitBox"); punchRoot.transform.SetParent(bodyObject.transform, false); punchRoot.layer = bodyObject.layer;
            punchRoot.transform.localPosition = new Vector3(0, 0, 1.25f); punchRoot.transform.localScale = new Vector3(3.2f, 2.8f, 3.4f);
            var punch = bodyObject.AddComponent<HitBoxGroup>(); punch.groupName = "PlasmaFist"; punch.hitBoxes = new[] { punchRoot.AddComponent<HitBox>() };
            var skillLocator = bodyObject.GetComponent<SkillLocator>();
            skillLocator.passiveSkill = new SkillLocator.PassiveSkill { enabled = true, skillNameToken = "HR_PLASMA_PASSIVE_NAME", skillDescriptionToken = "HR_PLASMA_PASSIVE_DESC", icon = Plugin.Icon("Special") };
            // Primary passes bodyMachine false, so it runs on "Weapon" at Skill priority, cancels
            // sprinting and counts as a combat skill; key false lets it repeat while the button is
            // held.
            SetSkill(skillLocator.primary, "Primary", "Prismatic Strike", typeof(Discharge), .2f, false, false);
            SetSkill(skillLocator.secondary, "Secondary", "Focused Discharge", typeof(FocusedDischarge), 5, true, false);
            // Flashstep is the only skill with bodyMachine true: it runs on "Body" at
            // PrioritySkill and neither cancels sprinting nor counts as combat.
            SetSkill(skillLocator.utility, "Utility", "Flashstep", typeof(Flashstep), 6, true, true);
            SetSkill(skillLocator.special, "Special", "Output Release", typeof(OutputRelease), 16, true, false);
            pack.bodyPrefabs.Add(new[] { bodyObject });
            var masterOriginal = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoMonsterMaster.prefab").WaitForCompletion();
            // The monster master is added only if the Commando master loaded, and its clone is
            // pointed at the new body.
            if (masterOriginal) { var master = PrefabAPI.InstantiateClone(masterOriginal, "HRPlasmaMonsterMaster", true); master.GetComponent<CharacterMaster>().bodyPrefab = bodyObject; pack.masterPrefabs.Add(new[] { master }); }
            var displayOriginal = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoDisplay.prefab").WaitForCompletion();
            var display = PrefabAPI.InstantiateClone(displayOriginal, "HRPlasmaDisplay", false);
            var donorModel = display.GetComponentInChildren<CharacterModel>();
            // Falls back to the display root when no CharacterModel is found in its children; the
            // null body selects the lobby path in PrepareModel.
            PrepareModel(donorModel ? donorModel.gameObject : display, null);
            var survivorDef = ScriptableObject.CreateInstance<SurvivorDef>();
            survivorDef.name = "HRPlasma"; survivorDef.bodyPrefab = bodyObject; survivorDef.displayPrefab = display;
            survivorDef.displayNameToken = "HR_PLASMA_NAME"; survivorDef.descriptionToken = "HR_PLASMA_DESCRIPTION"; survivorDef.outroFlavorToken = "HR_PLASMA_OUTRO"; survivorDef.mainEndingEscapeFailureFlavorToken = "HR_PLASMA_FAILURE";
            // Sort position 100 puts this survivor just ahead of the teasers at 101 and 102.
            survivorDef.primaryColor = body.bodyColor; survivorDef.desiredSortPosition = 100;
            pack.survivorDefs.Add(new[] { survivorDef });
            PlasmaForeshadowing.Add(pack, original);
            // Every state type used as a skill activation or spawn state is listed so the game can
            // resolve it.
            pack.entityStateTypes.Add(new[] { typeof(Discharge), typeof(FocusedDischarge), typeof(Flashstep), typeof(OutputRelease), typeof(PlasmaSpawnGate), typeof(PlasmaFallingSpawn), typeof(PlasmaLanding), typeof(PlasmaArrivalWeaponLock), typeof(PlasmaPodSeated) });
            Plugin.Log.LogInfo("Plasma content setup completed; skin baking is deferred to the game's SkinCatalog.");
            // Progress is reported as complete in one step because nothing above yields.
            args.ReportProgress(1); yield break;
        }

        static BuffDef Buff(string name, bool stack, Color color, Sprite icon)
        {
            var buff = ScriptableObject.CreateInstance<BuffDef>();
            // Buffs are non-debuffs and set ignoreGrowthNectar to true.
            buff.name = name; buff.canStack = stack; buff.isDebuff = false; buff.buffColor = color; buff.iconSprite = icon; buff.ignoreGrowthNectar = true;
            return buff;
        }

        /// <summary>
        /// Builds a SkillDef and a one-variant SkillFamily for a slot; the icon argument names both
        /// the sprite and the token stem, so "Utility" yields HR_PLASMA_UTILITY_NAME and
        /// HR_PLASMA_UTILITY_DESC, matching AddLanguage's keys.
        /// </summary>
        void SetSkill(GenericSkill slot, string icon, string label, Type state, float cooldown, bool key, bool bodyMachine)
        {
            var skill = ScriptableObject.CreateInstance<SkillDef>();
            skill.name = "HRPlasma" + icon; skill.skillName = skill.name;
            skill.skillNameToken = "HR_PLASMA_" + icon.ToUpper() + "_NAME"; skill.skillDescriptionToken = "HR_PLASMA_" + icon.ToUpper() + "_DESC";
            skill.activationState = new SerializableEntityStateType(state);
            skill.activationStateMachineName = bodyMachine ? "Body" : "Weapon";
            skill.interruptPriority = bodyMachine ? InterruptPriority.PrioritySkill : InterruptPriority.Skill;
            skill.baseMaxStock = 1; skill.baseRechargeInterval = cooldown; skill.rechargeStock = 1; skill.requiredStock = 1;
            // stockToConsume is 1 only for a positive cooldown; all four calls pass one, so each
            // use spends a stock.
            skill.stockToConsume = cooldown > 0 ? 1 : 0; skill.fullRestockOnAssign = true; skill.beginSkillCooldownOnSkillEnd = true;
            skill.mustKeyPress = key; skill.resetCooldownTimerOnUse = true;
            // Only the Primary skill restocks faster with attack speed.
            skill.attackSpeedBuffsRestockSpeed = icon == "Primary"; skill.attackSpeedBuffsRestockSpeed_Multiplier = 1f;
            skill.cancelSprintingOnActivation = !bodyMachine; skill.isCombatSkill = !bodyMachine;
            skill.icon = Plugin.Icon(icon);
            skill.keywordTokens = Array.Empty<string>();
            var family = ScriptableObject.CreateInstance<SkillFamily>(); family.name = skill.skillName + "Family";
            family.variants = new[] { new SkillFamily.Variant { skillDef = skill, viewableNode = new ViewablesCatalog.Node(skill.skillNameToken, false) } };
            // Installs the family into the slot's private _skillFamily field; if that field is not
            // found, GetField returns null and the call throws.
            typeof(GenericSkill).GetField("_skillFamily", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).SetValue(slot, family);
            pack.skillDefs.Add(new[] { skill }); pack.skillFamilies.Add(new[] { family });
        }

        /// <summary>
        /// Hides the donor renderers but keeps the donor rig, attaches the bundled visual, fits it
        /// to the donor's height and feet, then rebuilds renderer info, skin, pose, item displays
        /// and muzzle around it.
        /// </summary>
        static void PrepareModel(GameObject source, CharacterBody body)
        {
            // Renderers, bones and donor skins are gathered before the visual is added, so they
            // hold only the donor's own parts.
            var oldRenderers = source.GetComponentsInChildren<Renderer>(true);
            Transform[] bones = source.GetComponentsInChildren<Transform>(true);
            // Measure the actual Commando donor mesh, before replacing it.
            var donorSkins = source.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            // AlwaysAnimate keeps the rig moving even when no renderer of it is visible.
            foreach (var animator in source.GetComponentsInChildren<Animator>(true)) animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            // Preserve the vanilla rig and replace only its visual meshes with the baked authored model.
            var visual = UnityEngine.Object.Instantiate(Plugin.Asset<GameObject>("Assets/Plasma/Generated/PlasmaVisual.prefab"), source.transform);
            visual.name = "PlasmaVisual"; visual.transform.localPosition = Vector3.zero; visual.transform.localRotation = Quaternion.identity;
            // First throws if the visual has no skinned renderer named "Model".
            var appearance = System.Linq.Enumerable.First(visual.GetComponentsInChildren<SkinnedMeshRenderer>(true), r => r.name == "Model");
            // Keys by material name, so duplicate names on "Model" throw here.
            var materialSet = System.Linq.Enumerable.ToDictionary(appearance.sharedMaterials, m => m.name, m => m);
            foreach (var r in visual.GetComponentsInChildren<SkinnedMeshRenderer>(true)) {
                r.gameObject.SetActive(true);
                r.updateWhenOffscreen = true;
                // Each material whose name matches one on "Model" is swapped for that instance;
                // null or unmatched materials stay as they are.
                r.sharedMaterials = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(r.sharedMaterials, m => m && materialSet.ContainsKey(m.name) ? materialSet[m.name] : m));
            }
            foreach (var blend in new[] { "Armor_Legs_DecreaseSize", "Armor_Panels_DecreaseExtrusion", "Armor_Legs_DecreaseScreenDiameter" }) {
                int index = appearance.sharedMesh.GetBlendShapeIndex(blend);
                // Each listed morph is set to its full weight of 100; a missing one only logs a
                // warning.
                if (index >= 0) appearance.SetBlendShapeWeight(index, 100f);
                else Plugin.Log.LogWarning("Plasma appearance morph missing: " + blend);
            }
            var donorBounds = PlasmaGeometry.Measure(donorSkins, source.transform);
            var renderers = PlasmaRenderers.Split(visual.transform);
            // Match Commando's visible standing height.
            var rawBounds = PlasmaGeometry.Measure(renderers, source.transform);
            // Example: a raw height of 1.9 gives a scale of 2.47 / 1.9 ≈ 1.3. The 0.01 floor keeps
            // an empty or flat measurement from dividing by zero.
            float scale = 2.47f / Mathf.Max(rawBounds.size.y, 0.01f);
            visual.transform.localScale *= scale;
            // Bake the measured donor feet onto Plasma's.
            var bounds = PlasmaGeometry.Measure(renderers, source.transform);
            // Centers the visual over the origin in x and z and lifts it so its lowest point meets
            // the donor's; for donor feet at 0 and Plasma feet at -0.2, y rises by 0.2.
            visual.transform.localPosition += new Vector3(-bounds.center.x, donorBounds.min.y - bounds.min.y, -bounds.center.z);
            Plugin.Log.LogInfo("Plasma fit: height=" + bounds.size.y + ", donor feet=" + donorBounds.min.y + ", Plasma feet=" + bounds.min.y + ", offset=" + visual.transform.localPosition);
            // Donor renderers stay in the hierarchy but are no longer drawn.
            foreach (var donor in oldRenderers) donor.forceRenderingOff = true;
            var characterModel = source.GetComponent<CharacterModel>();
            // The same renderer info array feeds both the CharacterModel and the skin parameters
            // below.
            var infos = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(renderers, r => new CharacterModel.RendererInfo { renderer = r, defaultMaterial = r.sharedMaterial, defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On, ignoreOverlays = false }));
            if (characterModel) {
                characterModel.baseRendererInfos = infos; characterModel.body = body;
                // Sets the private mainSkinnedMeshRenderer to the split renderer named
                // "Model_Fur"; First throws if none has that name.
                typeof(CharacterModel).GetField("mainSkinnedMeshRenderer", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(characterModel,
                    System.Linq.Enumerable.First(renderers, r => r.name == "Model_Fur"));
            }
            var controller = source.GetComponent<ModelSkinController>();
            // A replacement skin is made only when the donor already had skins, and it becomes the
            // controller's only entry; its parameters are assigned directly, with empty asset
            // addresses.
            if (controller && controller.skins.Length > 0) {
                var skin = ScriptableObject.CreateInstance<SkinDef>(); skin.name = "HRPlasmaDefault"; skin.nameToken = "HR_PLASMA_SKIN";
                skin.icon = Plugin.Icon("Portrait"); skin.rootObject = source; skin.baseSkins = Array.Empty<SkinDef>(); skin.unlockableDef = null;
                var parameters = ScriptableObject.CreateInstance<SkinDefParams>(); parameters.name = "HRPlasmaDefaultParams";
                parameters.rendererInfos = infos; parameters.gameObjectActivations = Array.Empty<SkinDefParams.GameObjectActivation>();
                parameters.meshReplacements = Array.Empty<SkinDefParams.MeshReplacement>(); parameters.projectileGhostReplacements = Array.Empty<SkinDefParams.ProjectileGhostReplacement>();
                parameters.minionSkinReplacements = Array.Empty<SkinDefParams.MinionSkinReplacement>(); parameters.lightReplacements = Array.Empty<RoR2.CharacterModel.LightInfo>();
                skin.skinDefParams = parameters; skin.optimizedSkinDefParams = parameters;
                skin.skinDefParamsAddress = new AssetReferenceT<SkinDefParams>(string.Empty);
                skin.optimizedSkinDefParamsAddress = new AssetReferenceT<SkinDefParams>(string.Empty);
                controller.skins = new[] { skin };
            }
            // The pose gets the donor bone list captured before the visual existed, and its pairs
            // are then handed to the item displays.
            var pose = source.AddComponent<PlasmaPose>(); pose.Configure(bones, donorSkins, visual.transform, body);
            PlasmaItemDisplays.Configure(source, visual.transform, donorSkins, renderers, pose.pairs);
            // With no body this is the lobby display: bone animation and every animator are turned
            // off and a lobby animation drives the visual instead.
            if (!body) {
                pose.animateBones = false;
                foreach (var animator in source.GetComponentsInChildren<Animator>(true)) animator.enabled = false;
                source.AddComponent<PlasmaLobbyAnimation>().Configure(visual.transform);
            } else {
                var gameplay = source.AddComponent<PlasmaGameplayPose>();
                gameplay.Configure(visual.transform, body);
                // The arrival pose is configured with the gameplay pose, so it is created second.
                var arrival = source.AddComponent<PlasmaArrivalPose>();
                arrival.Configure(gameplay);
            }
            var hand = System.Linq.Enumerable.FirstOrDefault(visual.GetComponentsInChildren<Transform>(true), t => t.name == "hand.R");
            var locator = source.GetComponent<ChildLocator>();
            // A "PlasmaMuzzle" child is added, slightly offset on the right hand, only when both
            // the hand bone and a ChildLocator exist.
            if (hand && locator) {
                var muzzle = new GameObject("PlasmaMuzzle").transform; muzzle.SetParent(hand, false); muzzle.localPosition = new Vector3(0, .08f, 0);
                locator.AddChild("PlasmaMuzzle", muzzle);
            }
        }

        static void AddLanguage()
        {
            var english = new Dictionary<string, string> {
                ["NAME"] = "Plasma", ["SUBTITLE"] = "The Prismatic Mentor", ["SKIN"] = "Prismatic / Umbral",
                ["DESCRIPTION"] = "Plasma is a melee survivor who builds Output with ability kills. Output increases his melee reach and empowers Output Release.\n\n<style=cSub>< ! > Line enemies up to hit several targets with Focused Discharge.\n\n< ! > Use Flashstep to close the gap or dodge attacks.\n\n< ! > Release stored Output to increase damage and movement speed.</style>",
                ["OUTRO"] = "...and so he left, carrying another world's light.", ["FAILURE"] = "...and so he vanished, his last spark still reaching for someone.",
                ["PASSIVE_NAME"] = "Rising Output", ["PASSIVE_DESC"] = "Ability kills build <style=cIsUtility>Output</style>. Capacity starts at <style=cIsUtility>20</style> and increases by <style=cIsUtility>5 per level</style>, up to <style=cIsUtility>125</style>.",
                ["PRIMARY_NAME"] = "Prismatic Strike", ["PRIMARY_DESC"] = "Punch nearby enemies for <style=cIsDamage>240% damage</style>. Gain <style=cIsUtility>1 Output per kill</style>. Reach grows with Output.",
                ["SECONDARY_NAME"] = "Focused Discharge", ["SECONDARY_DESC"] = "Focus for 0.65 seconds, then fire a piercing beam for <style=cIsDamage>800% damage</style>. Gain <style=cIsUtility>3 Output per kill</style>.",
                ["UTILITY_NAME"] = "Flashstep", ["UTILITY_DESC"] = "Dash in your aim direction. Can be used in the air.",
                ["SPECIAL_NAME"] = "Output Release", ["SPECIAL_DESC"] = "Release stored Output to increase <style=cIsDamage>damage</style>, <style=cIsUtility>movement speed</style> and <style=cIsUtility>melee reach</style> for <style=cIsUtility>8 seconds</style>. More Output grants stronger bonuses."
            };
            // Each key is registered with the "HR_PLASMA_" prefix, giving tokens such as
            // HR_PLASMA_NAME used by the body and survivor.
            foreach (var key in english) R2API.LanguageAPI.Add("HR_PLASMA_" + key.Key, key.Value);
        }

        /// <summary>
        /// Copies everything gathered during loading into the game's output pack.
        /// </summary>
        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args) { ContentPack.Copy(pack, args.output); args.ReportProgress(1); yield break; }
        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args) { args.ReportProgress(1); yield break; }
    }

    /// <summary>
    /// Adds two locked placeholder survivors, each with a Commando-clone body, the base null model
    /// as display and an unlockable.
    /// </summary>
    static class PlasmaForeshadowing
    {
        internal static void Add(ContentPack pack, GameObject original)
        {
            var nullDisplay = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Core/NullModel.prefab").WaitForCompletion();
            var astralSkillIcon = PlasmaSkillIcons.Get("AstralTeaser");
            var kidaSkillIcon = PlasmaSkillIcons.Get("KidaTeaser");
            Create(pack, original, nullDisplay, astralSkillIcon.texture, astralSkillIcon, "Astral", "Her Prison", "Free the bird from her cage.", 101f);
            Create(pack, original, nullDisplay, kidaSkillIcon.texture, kidaSkillIcon, "Kida", "His Truth", "Acquire your FREEDOM.", 102f);
        }
        /// <summary>
        /// Registers three language tokens, then builds an unlockable, a renamed clone of the given
        /// body and a survivor tied to that unlockable at the given sort position.
        /// </summary>
        internal static void Create(ContentPack pack, GameObject original, GameObject display, Texture portrait, Sprite icon, string character, string quest, string description, float order)
        {
            string token = "HR_" + character.ToUpperInvariant() + "_TEASER";
            LanguageAPI.Add(token + "_NAME", "???");
            LanguageAPI.Add(token + "_QUEST", quest);
            LanguageAPI.Add(token + "_DESCRIPTION", description);
            var unlock = ScriptableObject.CreateInstance<UnlockableDef>();
            unlock.name = "HRCharacters." + character; unlock.cachedName = unlock.name;
            unlock.nameToken = token + "_QUEST";
            unlock.achievementIcon = icon;
            // The lambdas read Language when they are called, not when they are built, so the text
            // follows the language active at display time.
            unlock.getHowToUnlockString = () => "<style=cIsUtility>" + Language.GetString(token + "_QUEST") + "</style>\n" + Language.GetString(token + "_DESCRIPTION");
            unlock.getUnlockedString = () => Language.GetString(token + "_QUEST");
            var bodyObject = PrefabAPI.InstantiateClone(original, "HR" + character + "TeaserBody", true);
            var body = bodyObject.GetComponent<CharacterBody>();
            // The body shows "???" through the _NAME token and has an empty subtitle.
            body.baseNameToken = token + "_NAME"; body.subtitleNameToken = string.Empty;
            body.portraitIcon = portrait;
            var survivor = ScriptableObject.CreateInstance<SurvivorDef>();
            survivor.name = "HR" + character + "Teaser"; survivor.bodyPrefab = bodyObject; survivor.displayPrefab = display;
            survivor.displayNameToken = token + "_NAME"; survivor.descriptionToken = token + "_DESCRIPTION";
            survivor.unlockableDef = unlock; survivor.desiredSortPosition = order; survivor.primaryColor = new Color(.65f,.7f,.8f);
            survivor.hidden = false;
            pack.bodyPrefabs.Add(new[] { bodyObject });
            pack.unlockableDefs.Add(new[] { unlock }); pack.survivorDefs.Add(new[] { survivor });
        }
    }
}
