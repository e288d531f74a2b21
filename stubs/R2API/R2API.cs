// Replacement for R2API (the game's modding API): the parts the plug-in calls, doing the real work
// against the game stand-in. PrefabAPI clones prefabs (inactive, networked), LanguageAPI adds the
// tokens Language.GetString reads, DamageAPI carries modded damage types from an attack to its
// damage report, EliteAPI keeps the director's elite tiers, RecalculateStatsAPI's event is applied
// by the body's stat recalculation, and EliteRamp keeps each elite's ramp texture.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace R2API
{
    public static class PrefabAPI
    {
        public static GameObject InstantiateClone(this GameObject original, string name, bool registerNetwork = true)
        {
            var clone = UnityEngine.Object.Instantiate(original, StandIn.Engine.Prefabs);
            clone.name = name;
            if (registerNetwork && !clone.GetComponent<NetworkIdentity>()) clone.AddComponent<NetworkIdentity>();
            return clone;
        }
    }

    public static class LanguageAPI
    {
        internal static readonly Dictionary<string, string> tokens = new Dictionary<string, string>();
        public static void Add(string token, string text) => tokens[token] = text;
    }

    public static class DamageAPI
    {
        public enum ModdedDamageType { }
        static int reserved;
        static readonly ConditionalWeakTable<object, HashSet<ModdedDamageType>> types = new ConditionalWeakTable<object, HashSet<ModdedDamageType>>();
        public static ModdedDamageType ReserveDamageType() => (ModdedDamageType)reserved++;
        public static void AddModdedDamageType(this BulletAttack attack, ModdedDamageType type) => types.GetOrCreateValue(attack).Add(type);
        public static void AddModdedDamageType(this OverlapAttack attack, ModdedDamageType type) => types.GetOrCreateValue(attack).Add(type);
        public static bool HasModdedDamageType(this DamageInfo info, ModdedDamageType type) => types.TryGetValue(info, out var set) && set.Contains(type);
        internal static void Copy(object from, DamageInfo to)
        {
            if (types.TryGetValue(from, out var set)) types.GetOrCreateValue(to).UnionWith(set);
        }
    }

    public static class EliteAPI
    {
        public static void AddCustomEliteTier(CombatDirector.EliteTierDef tier) => CombatDirector.eliteTiers = CombatDirector.eliteTiers.Append(tier).ToArray();
        public static CombatDirector.EliteTierDef[] GetCombatDirectorEliteTiers() => CombatDirector.eliteTiers;
        public static void OverrideCombatDirectorEliteTiers(CombatDirector.EliteTierDef[] tiers) => CombatDirector.eliteTiers = tiers;
    }

    public static class EliteRamp
    {
        internal static readonly Dictionary<EliteDef, Texture2D> ramps = new Dictionary<EliteDef, Texture2D>();
        public static void AddRamp(EliteDef elite, Texture2D ramp) => ramps[elite] = ramp;
    }

    public static class RecalculateStatsAPI
    {
        public delegate void StatHookEventHandler(CharacterBody sender, StatHookEventArgs args);
        public static event StatHookEventHandler GetStatCoefficients;
        internal static StatHookEventArgs Collect(CharacterBody body)
        {
            var args = new StatHookEventArgs();
            GetStatCoefficients?.Invoke(body, args);
            return args;
        }

        public class StatHookEventArgs
        {
            public float healthMultAdd, damageMultAdd, moveSpeedMultAdd, attackSpeedMultAdd, armorAdd;
            public float healthTotalMult = 1, damageTotalMult = 1, moveSpeedTotalMult = 1, attackSpeedTotalMult = 1;
            public readonly SkillStats allSkills = new SkillStats();
        }

        public class SkillStats { public float cooldownMultiplier = 1; }
    }
}
