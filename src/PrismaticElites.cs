/*
 * Adds a prismatic elite type that the combat director can pick once at least one loop has been
 * cleared. AddContent builds the buff, equipment and elite definitions, registers them with a
 * content pack, and adds a director tier whose availability check reads the installed flag.
 * Install and Uninstall attach and detach three global hooks. While a body has the buff, those
 * hooks add stat bonuses, attach a regeneration component on the server, and attach an outline
 * component on clients. The outline component removes itself once the buff is gone or the body
 * dies.
 */
using System;
using System.Linq;
using R2API;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using RoR2.ContentManagement;
using RecalcStats = R2API.RecalculateStatsAPI;

namespace GALVARO.Plasma {
    internal static class PrismaticElites {
        /// <summary>
        /// Health and damage multipliers become the elite's boost coefficients in AddContent. The
        /// speed, attack speed and armor values are added per stat recalculation in Stats.
        /// </summary>
        internal const float HealthMultiplier = 8f;
        internal const float DamageMultiplier = 3f;
        internal const float SpeedBonus = .5f;
        internal const float AttackSpeedBonus = .5f;
        internal const float ArmorBonus = 20f;
        internal const float DirectorCost = 18f;
        /// <summary>
        /// These stay null until AddContent runs, which is why every hook below checks Buff before
        /// using it.
        /// </summary>
        internal static BuffDef Buff;
        internal static EliteDef Elite;
        internal static CombatDirector.EliteTierDef Tier;
        private static bool installed;

        /// <summary>
        /// Only Default spawn rules qualify. For example, a loop count of 0 gives false and a loop
        /// count of 1 or more gives true.
        /// </summary>
        internal static bool Eligible(int loops, SpawnCard.EliteRules rules) {
            return loops >= 1 && rules == SpawnCard.EliteRules.Default;
        }

        internal static bool Available(SpawnCard.EliteRules rules) {
            // The director tier calls this as its isAvailable check. After Uninstall it returns
            // false, even for a tier that is still referenced somewhere.
            return installed && Run.instance && Eligible(Run.instance.loopClearCount, rules) && PrismaticEliteLimit.CanSpawn();
        }

        /// <summary>
        /// The installed flag makes repeated calls harmless, so each handler is subscribed only
        /// once.
        /// </summary>
        internal static void Install() {
            if (installed) return;
            installed = true;
            RecalcStats.GetStatCoefficients += Stats;
            CharacterBody.onBodyStartGlobal += BodyStarted;
            CharacterBody.onBuffFirstStackGained += BuffGained;
        }

        internal static void Uninstall() {
            if (!installed) return;
            installed = false;
            RecalcStats.GetStatCoefficients -= Stats;
            CharacterBody.onBodyStartGlobal -= BodyStarted;
            CharacterBody.onBuffFirstStackGained -= BuffGained;

            var tiers = EliteAPI.GetCombatDirectorEliteTiers();
            // The director tier list is rebuilt without this tier, so the director stops offering
            // it after uninstall.
            if (Tier != null && tiers != null) EliteAPI.OverrideCombatDirectorEliteTiers(tiers.Where(t => t != Tier).ToArray());
        }

        /// <summary>
        /// This must run before Install has any effect, because the hooks and the tier depend on
        /// Buff and Elite. The language tokens must be added before the definitions that reference
        /// them are shown.
        /// </summary>
        internal static void AddContent(ContentPack pack) {
            LanguageAPI.Add("HR_ELITE_PRISMATIC_MODIFIER", "Prismatic {0}");
            LanguageAPI.Add("HR_AFFIX_PRISMATIC_NAME", "Prismatic Aspect");
            LanguageAPI.Add("HR_AFFIX_PRISMATIC_PICKUP", "Become a Prismatic elite.");
            LanguageAPI.Add("HR_AFFIX_PRISMATIC_DESCRIPTION", "Gain increased movement speed, attack speed, armor and health regeneration.");

            Sprite icon = PlasmaSkillIcons.Get("PrismaticElite");
            Buff = ScriptableObject.CreateInstance<BuffDef>();
            Buff.name = "HRPrismaticAffix";
            Buff.buffColor = Color.white;
            Buff.iconSprite = icon;
            Buff.canStack = false;
            Buff.ignoreGrowthNectar = true;

            var equipment = ScriptableObject.CreateInstance<EquipmentDef>();
            equipment.name = "HRPrismaticAspect";
            equipment.nameToken = "HR_AFFIX_PRISMATIC_NAME";
            equipment.pickupToken = "HR_AFFIX_PRISMATIC_PICKUP";
            equipment.descriptionToken = "HR_AFFIX_PRISMATIC_DESCRIPTION";
            equipment.loreToken = string.Empty;
            // Linking the equipment to the buff through passiveBuffDef is how holding the aspect
            // applies the buff that Stats and BodyStarted check for.
            equipment.passiveBuffDef = Buff;
            equipment.pickupIconSprite = icon;
            equipment.cooldown = 0f;
            equipment.canDrop = false;
            equipment.dropOnDeathChance = 0f;
            equipment.canBeRandomlyTriggered = false;
            equipment.enigmaCompatible = false;
            // Neither run mode lists this equipment, so it is expected only through the elite
            // definition.
            equipment.appearsInSinglePlayer = false;
            equipment.appearsInMultiPlayer = false;

            Elite = ScriptableObject.CreateInstance<EliteDef>();
            Elite.name = "HRPrismaticElite";
            Elite.modifierToken = "HR_ELITE_PRISMATIC_MODIFIER";
            Elite.eliteEquipmentDef = equipment;
            Elite.color = new Color32(175, 225, 255, 255);
            Elite.healthBoostCoefficient = HealthMultiplier;
            Elite.damageBoostCoefficient = DamageMultiplier;
            // Linking the buff back to the elite closes the chain from buff to equipment to elite.
            Buff.eliteDef = Elite;

            pack.buffDefs.Add(new[] { Buff });
            pack.equipmentDefs.Add(new[] { equipment });
            pack.eliteDefs.Add(new[] { Elite });
            EliteRamp.AddRamp(Elite, MakeRamp());

            // costMultiplier scales the director's credit cost for this tier by 18.
            Tier = new CombatDirector.EliteTierDef {
                costMultiplier = DirectorCost,
                eliteTypes = new[] { Elite },
                isAvailable = Available,
                canSelectWithoutAvailableEliteDef = false
            };
            EliteAPI.AddCustomEliteTier(Tier);
        }

        private static Texture2D MakeRamp() {
            // The ramp is 256 texels wide, so x / 255 spans exactly 0 to 1. At x = 0 the colour is
            // the near-black base. At x = 255 it is the full Pearl colour, and at x = 128 it is
            // roughly an even blend after the smoothstep.
            var texture = new Texture2D(256, 8, TextureFormat.RGBA32, false);
            texture.name = "HRPrismaticEliteRamp";
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            for (int y = 0; y < texture.height; y++) {
                for (int x = 0; x < texture.width; x++) {
                    float hue = x / 255f;
                    Color color = Color.Lerp(new Color(.035f, .040f, .050f), PrismaticSweep.Pearl(hue, .5f), Mathf.SmoothStep(0f, 1f, hue));
                    color.a = 1f;
                    texture.SetPixel(x, y, color);
                }
            }
            // Apply uploads the pixels without mipmaps and makes the texture unreadable, which
            // frees the CPU copy. After this call SetPixel can no longer be used on it.
            texture.Apply(false, true);
            return texture;
        }

        /// <summary>
        /// Bodies with the buff get 0.5 added to both the movement and attack speed multiplier
        /// terms, plus 20 flat armor, on every stat recalculation.
        /// </summary>
        internal static void Stats(CharacterBody body, RecalcStats.StatHookEventArgs args) {
            if (!body || !Buff || !body.HasBuff(Buff)) return;
            args.moveSpeedMultAdd += SpeedBonus;
            args.attackSpeedMultAdd += AttackSpeedBonus;
            args.armorAdd += ArmorBonus;
        }

        /// <summary>
        /// This covers bodies that gain the buff after they have already started, which
        /// onBodyStartGlobal would miss.
        /// </summary>
        private static void BuffGained(CharacterBody body, BuffDef buff) {
            if (buff == Buff) BodyStarted(body);
        }

        /// <summary>
        /// Both hooks can reach this method for the same body, so each component is added only if
        /// it is not already there.
        /// </summary>
        internal static void BodyStarted(CharacterBody body) {
            if (NetworkServer.active && body && Buff && body.HasBuff(Buff)) {
                // When the limiter refuses the claim, StripExtra is called and no regeneration is
                // attached on the server.
                if (!PrismaticEliteLimit.Claim(body)) {
                    PrismaticEliteLimit.StripExtra(body);
                    return;
                }
                if (!body.GetComponent<PrismaticRegeneration>()) body.gameObject.AddComponent<PrismaticRegeneration>();
            }
            // This check is separate from the server block, so a host, being both server and
            // client, gets the outline even when its claim was refused above.
            if (NetworkClient.active && body && Buff && body.HasBuff(Buff) && !body.GetComponent<PrismaticEliteVisual>()) body.gameObject.AddComponent<PrismaticEliteVisual>();
        }
    }

    /// <summary>
    /// The high execution order makes this LateUpdate run after scripts with lower order values in
    /// the same frame.
    /// </summary>
    [DefaultExecutionOrder(20050)]
    public sealed class PrismaticEliteVisual : MonoBehaviour {
        private CharacterBody body;
        private Transform model;
        private Highlight outline;
        private GameObject effect;
        /// <summary>
        /// sources holds every candidate renderer of the model. visible is rebuilt each frame from
        /// sources and passed to the highlight.
        /// </summary>
        private readonly System.Collections.Generic.List<Renderer> sources = new System.Collections.Generic.List<Renderer>();
        private readonly System.Collections.Generic.List<Renderer> visible = new System.Collections.Generic.List<Renderer>();
        private float refreshAt;

        private void Awake() {
            body = GetComponent<CharacterBody>();
        }

        /// <summary>
        /// Renderers listed on the CharacterModel come first. Then skinned and plain mesh renderers
        /// found anywhere under the model, inactive ones included, are added. Contains checks stop
        /// any renderer from being added twice.
        /// </summary>
        internal static void CollectRenderers(Transform model, System.Collections.Generic.List<Renderer> result) {
            result.Clear();
            CharacterModel characterModel = model.GetComponent<CharacterModel>();
            if (characterModel && characterModel.baseRendererInfos != null) {
                foreach (CharacterModel.RendererInfo info in characterModel.baseRendererInfos) {
                    if (info.renderer && !result.Contains(info.renderer)) result.Add(info.renderer);
                }
            }
            foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true)) {
                if ((renderer is SkinnedMeshRenderer || renderer is MeshRenderer) && !result.Contains(renderer)) result.Add(renderer);
            }
        }

        private void LateUpdate() {
            // The component destroys itself as soon as the buff is lost or the body dies.
            // OnDestroy then removes the outline object.
            if (!body || !PrismaticElites.Buff || !body.HasBuff(PrismaticElites.Buff) || !body.healthComponent || !body.healthComponent.alive) {
                Destroy(this);
                return;
            }
            ModelLocator locator = body.GetComponent<ModelLocator>();
            Transform nextModel = locator ? locator.modelTransform : null;
            if (!nextModel) return;
            // The renderer list is gathered again on a model swap and every 0.5 unscaled seconds,
            // which picks up renderers added or removed since the last pass.
            if (model != nextModel || Time.unscaledTime >= refreshAt) {
                model = nextModel;
                CollectRenderers(model, sources);
                refreshAt = Time.unscaledTime + .5f;
            }
            // The Highlight lives on a child object parented to this body, so OnDestroy can delete
            // it without touching the body.
            if (!outline) {
                if (!effect) {
                    effect = new GameObject("Prismatic elite outline");
                    effect.transform.SetParent(transform, false);
                }
                if (!outline) outline = effect.AddComponent<Highlight>();
                outline.useForPingHighlight = false;
                outline.highlightColor = Highlight.HighlightColor.custom;
                outline.isOn = true;
            }

            visible.Clear();
            foreach (Renderer renderer in sources) {
                // Disabled, inactive or force-hidden renderers are skipped, so the outline never
                // draws around hidden parts.
                if (renderer && renderer.enabled && renderer.gameObject.activeInHierarchy && !renderer.forceRenderingOff) visible.Add(renderer);
            }
            outline.SetTargetRendererList(visible);
            outline.isOn = visible.Count > 0;
            // The hue moves through the full colour wheel every 1 / 0.12 ≈ 8.3 seconds and is then
            // blended 20 percent toward white.
            Color hue = Color.HSVToRGB(Mathf.Repeat(Time.time * .12f, 1f), .6f, 1f);
            outline.CustomColor = Color.Lerp(hue, Color.white, .2f);
            // The strength pulses between 1.4 and 1.7, with a period of 2π / 3 ≈ 2.1 seconds.
            outline.strength = 1.55f + .15f * Mathf.Sin(Time.time * 3f);
        }

        private void OnDisable() {
            if (outline) outline.isOn = false;
        }

        private void OnDestroy() {
            if (effect) Destroy(effect);
        }
    }
}
