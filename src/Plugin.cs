using BepInEx;
using BepInEx.Logging;
using R2API;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;

namespace GALVARO.Plasma
{
    /// <summary>
    /// The mod's start: BepInEx creates it, it registers the content with the game and installs the
    /// hooks; destroying it removes every hook and handler again.
    /// </summary>
    [BepInPlugin("com.historysretribution.plasma", "Plasma", "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;
        internal static GameObject Tracer;
        internal static GameObject HitSpark;
        internal static Material SwingMaterial;
        internal static BuffDef Output;
        internal static BuffDef Release;
        internal static DamageAPI.ModdedDamageType DirectAbilityDamage;
        private static AssetBundle bundle;

        /// <summary>
        /// Loads from the bundle embedded in this assembly, which is opened on first use.
        /// </summary>
        internal static T Asset<T>(string path) where T : Object
        {
            if (!bundle)
            {
                using (System.IO.Stream stream = typeof(Plugin).Assembly.GetManifestResourceStream("GALVARO.Plasma.plasma.bundle"))
                    bundle = AssetBundle.LoadFromStream(stream);
            }
            return bundle.LoadAsset<T>(path);
        }

        internal static Sprite Icon(string name) => name == "Portrait" ? PlasmaPortrait.Get() : PlasmaSkillIcons.Get(name);

        private void Awake()
        {
            Log = Logger;
            DirectAbilityDamage = DamageAPI.ReserveDamageType();
            ContentManager.collectContentPackProviders += AddContent;
            PrismaticElites.Install();
            PrismaticPrediction.Install();
            WishCrystalEffects.Install();
            GlobalEventManager.onCharacterDeathGlobal += GrantOutput;
            RecalculateStatsAPI.GetStatCoefficients += ReleaseStats;
        }

        private static void AddContent(AddContentPackProviderDelegate add) => add(new PlasmaContent());

        /// <summary>
        /// A kill by the primary gives its attacker 1 Output and one by the secondary 3.
        /// </summary>
        private static void GrantOutput(DamageReport report)
        {
            OutputController output = report.attackerBody ? report.attackerBody.GetComponent<OutputController>() : null;
            DamageSource source = report.damageInfo.damageType.damageSource;
            if (output && OutputController.EligibleKill(report.damageInfo.HasModdedDamageType(DirectAbilityDamage), source))
                output.Gain(source == DamageSource.Primary ? 1 : 3);
        }

        /// <summary>
        /// While Release is on, damage and move speed each rise by 0.4 × Power: 40% at 100 stacks.
        /// </summary>
        private static void ReleaseStats(CharacterBody body, RecalculateStatsAPI.StatHookEventArgs args)
        {
            if (!body || !Release || !body.HasBuff(Release)) return;
            float bonus = .4f * OutputController.Power(body);
            args.damageMultAdd += bonus;
            args.moveSpeedMultAdd += bonus;
        }

        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.F7)) PlasmaCommands.QuickSpawn();
            if (Input.GetKeyDown(KeyCode.F8)) WishCrystals.QuickSpawn();
        }

        private void OnDestroy()
        {
            ContentManager.collectContentPackProviders -= AddContent;
            GlobalEventManager.onCharacterDeathGlobal -= GrantOutput;
            RecalculateStatsAPI.GetStatCoefficients -= ReleaseStats;
            WishCrystalEffects.Uninstall();
            PrismaticPrediction.Uninstall();
            PrismaticElites.Uninstall();
        }
    }
}
