// Stand-in for the game's characters (namespaces RoR2, KinematicCharacterController): bodies with
// stats recalculated from base, level, items and the stat hook; buffs (timed too); health, armor,
// crits and the death event; masters with inventories; a motor that integrates velocity with
// gravity over a ground plane at y = 0; skills with stock and cooldown. The game cannot be had here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using EntityStates;
using R2API;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum TeamIndex { None = -1, Player = 1, Monster }
    public enum DamageSource { NoneSpecified, Primary, Secondary, Utility }
    public struct DamageTypeCombo { public DamageSource damageSource; }
    public struct ProcChainMask { }

    public class DamageInfo
    {
        public GameObject attacker, inflictor;
        public float damage, procCoefficient = 1;
        public bool crit;
        public Vector3 position, force;
        public DamageTypeCombo damageType;
    }

    public class DamageReport
    {
        public DamageInfo damageInfo;
        public HealthComponent victim;
        public CharacterBody attackerBody;
        public float damageDealt;
    }

    public static class GlobalEventManager
    {
        public static event Action<DamageReport> onCharacterDeathGlobal;
        internal static void Death(DamageReport report) => onCharacterDeathGlobal?.Invoke(report);
    }

    public sealed class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.None;
        public static TeamIndex GetObjectTeam(GameObject go)
        {
            var team = go ? go.GetComponent<TeamComponent>() : null;
            return team ? team.teamIndex : TeamIndex.None;
        }
    }

    public sealed class Inventory : MonoBehaviour
    {
        readonly Dictionary<ItemIndex, int> items = new Dictionary<ItemIndex, int>();
        public EquipmentIndex currentEquipmentIndex { get; private set; } = EquipmentIndex.None;
        public event Action onInventoryChanged;
        public int GetItemCount(ItemDef item) => item && items.TryGetValue(item.itemIndex, out var n) ? n : 0;
        public int GetItemCountEffective(ItemDef item) => GetItemCount(item);
        public void GiveItem(ItemDef item, int count = 1)
        {
            if (!item || count <= 0) return;
            items[item.itemIndex] = GetItemCount(item) + count;
            onInventoryChanged?.Invoke();
        }
        public void SetEquipmentIndex(EquipmentIndex index) { currentEquipmentIndex = index; onInventoryChanged?.Invoke(); }
        public IEnumerable<KeyValuePair<ItemIndex, int>> itemStacks => items;
    }

    public sealed class InputBankTest : MonoBehaviour
    {
        public struct ButtonState { public bool down; }
        Vector3 aim = Vector3.forward;
        public Vector3 aimDirection { get => aim; set => aim = value.normalized; }
        public Vector3 aimOrigin => GetComponent<CharacterBody>().corePosition;
        public Vector3 moveVector;
        public ButtonState skill1, skill2, skill3, skill4;
    }

    public sealed class CharacterDirection : MonoBehaviour
    {
        public Vector3 forward
        {
            get => transform.forward;
            set { value.y = 0; if (value.sqrMagnitude > 1e-4f) transform.rotation = Quaternion.LookRotation(value.normalized); }
        }
    }

    public sealed class ModelLocator : MonoBehaviour { public Transform modelTransform; }

    public sealed class ChildLocator : MonoBehaviour
    {
        [Serializable] public struct NameTransformPair { public string name; public Transform transform; }
        [SerializeField] private NameTransformPair[] transformPairs = new NameTransformPair[0];
        public Transform FindChild(string name) => transformPairs.FirstOrDefault(p => p.name == name).transform;
        public void AddChild(string name, Transform child) => transformPairs = transformPairs.Append(new NameTransformPair { name = name, transform = child }).ToArray();
    }

    public sealed class HitBox : MonoBehaviour { }

    public sealed class HitBoxGroup : MonoBehaviour
    {
        public string groupName;
        public HitBox[] hitBoxes = new HitBox[0];
        public static HitBoxGroup FindByGroupName(GameObject go, string name) => go.GetComponents<HitBoxGroup>().FirstOrDefault(g => g.groupName == name);
    }

    public sealed class Highlight : MonoBehaviour
    {
        public enum HighlightColor { custom = 3 }
        public bool useForPingHighlight, isOn;
        public HighlightColor highlightColor;
        public float strength;
        public Color CustomColor;
        public List<Renderer> targetRenderers { get; } = new List<Renderer>();
        public void SetTargetRendererList(List<Renderer> renderers) { targetRenderers.Clear(); targetRenderers.AddRange(renderers); }
    }

    public sealed class CharacterModel : MonoBehaviour
    {
        [Serializable]
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public UnityEngine.Rendering.ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
        }
        [Serializable] public struct LightInfo { }
        public RendererInfo[] baseRendererInfos = new RendererInfo[0];
        public CharacterBody body;
        public ItemDisplayRuleSet itemDisplayRuleSet;
        [SerializeField] private SkinnedMeshRenderer mainSkinnedMeshRenderer;
    }

    public sealed class ModelSkinController : MonoBehaviour { public SkinDef[] skins = new SkinDef[0]; }

    public sealed class ItemDisplay : MonoBehaviour
    {
        public bool canBeEliteRecolored;
        public CharacterModel.RendererInfo[] rendererInfos;
    }

    public sealed class ModelPanelParameters : MonoBehaviour
    {
        public Transform focusPointTransform, cameraPositionTransform;
        public float minDistance, maxDistance;
        public Quaternion modelRotation;
    }

    public sealed class SkillLocator : MonoBehaviour
    {
        [Serializable] public struct PassiveSkill { public bool enabled; public string skillNameToken, skillDescriptionToken; public Sprite icon; }
        public GenericSkill primary, secondary, utility, special;
        public PassiveSkill passiveSkill;
    }

    /// <summary>A skill slot: stock recharges over the cooldown (scaled by the body's cooldown
    /// multiplier, and by attack speed where the skill says so); using it sets its state on the
    /// machine it names when that machine's state may be interrupted.</summary>
    public sealed class GenericSkill : MonoBehaviour
    {
        public string skillName;
        [SerializeField] private SkillFamily _skillFamily;
        /// <summary>
        /// In this stub this is always the family's default skill. The game's GenericSkill uses the
        /// variant chosen in the loadout and any active skill override.
        /// </summary>
        public SkillDef skillDef => _skillFamily ? _skillFamily.defaultSkillDef : null;
        public int stock { get; private set; }
        public float cooldownRemaining { get; private set; }
        internal float cooldownScale = 1;
        CharacterBody body;

        void Awake() => body = GetComponent<CharacterBody>();
        void Start() { if (skillDef) stock = skillDef.baseMaxStock; }

        float RechargeInterval => skillDef.baseRechargeInterval * cooldownScale / (skillDef.attackSpeedBuffsRestockSpeed && body ? Mathf.Max(0.1f, body.attackSpeed * skillDef.attackSpeedBuffsRestockSpeed_Multiplier) : 1);

        void FixedUpdate()
        {
            if (!skillDef || stock >= skillDef.baseMaxStock) return;
            cooldownRemaining -= Time.fixedDeltaTime;
            if (cooldownRemaining <= 0) { stock = Mathf.Min(skillDef.baseMaxStock, stock + skillDef.rechargeStock); cooldownRemaining = stock < skillDef.baseMaxStock ? RechargeInterval : 0; }
        }

        public bool ExecuteIfReady()
        {
            if (!skillDef || stock < skillDef.requiredStock) return false;
            var machine = EntityStateMachine.FindByCustomName(gameObject, skillDef.activationStateMachineName);
            if (!machine || !machine.CanInterruptState(skillDef.interruptPriority)) return false;
            machine.SetInterruptState(skillDef.activationState.Instantiate(), skillDef.interruptPriority);
            if (skillDef.cancelSprintingOnActivation && body) body.isSprinting = false;
            stock -= skillDef.stockToConsume;
            if (skillDef.stockToConsume > 0 && (cooldownRemaining <= 0 || skillDef.resetCooldownTimerOnUse)) cooldownRemaining = RechargeInterval;
            return true;
        }
    }

    public sealed class HealthComponent : MonoBehaviour
    {
        public float health;
        public CharacterBody body { get; private set; }
        public float fullHealth => body ? body.maxHealth : 0;
        public bool alive => health > 0;

        void Awake() => body = GetComponent<CharacterBody>();
        void FixedUpdate() { if (NetworkServer.active && alive && body.regen > 0 && health < fullHealth) Heal(body.regen * Time.fixedDeltaTime, default, false); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true)
        {
            if (!alive || amount <= 0) return 0;
            float before = health;
            health = Mathf.Min(fullHealth, health + amount);
            return health - before;
        }

        public void TakeDamage(DamageInfo info)
        {
            if (!alive || (RoR2Content.Buffs.HiddenInvincibility && body.HasBuff(RoR2Content.Buffs.HiddenInvincibility))) return;
            float damage = info.damage * (info.crit ? 2 : 1);
            // Damage goes straight to health here. The game's HealthComponent first takes damage
            // from barrier and shield.
            damage *= body.armor >= 0 ? 100 / (100 + body.armor) : 2 - 100 / (100 - body.armor);
            health -= damage;
            var report = new DamageReport { damageInfo = info, victim = this, attackerBody = info.attacker ? info.attacker.GetComponent<CharacterBody>() : null, damageDealt = damage };
            if (!alive)
            {
                health = 0;
                GlobalEventManager.Death(report);
                // This stub destroys the body as soon as health reaches zero. In the game, death
                // goes through the body's death behaviour, and the object is removed later.
                Destroy(gameObject);
            }
        }
    }

    /// <summary>A body: stats are recalculated from base and level, items, buffs and the stat hook
    /// whenever one of them changes.</summary>
    public class CharacterBody : MonoBehaviour
    {
        [Flags] public enum BodyFlags { IgnoreFallDamage = 1 }
        static readonly List<CharacterBody> instances = new List<CharacterBody>();
        public static IReadOnlyList<CharacterBody> readOnlyInstancesList => instances;
        public static event Action<CharacterBody> onBodyStartGlobal;
        public static event Action<CharacterBody, BuffDef> onBuffFirstStackGained;

        public string baseNameToken, subtitleNameToken;
        public float baseMaxHealth = 100, levelMaxHealth = 30, baseRegen = 1, levelRegen = .2f, baseDamage = 12, levelDamage = 2.4f;
        public float baseMoveSpeed = 7, baseAttackSpeed = 1, baseArmor, baseCrit = 1, radius = .5f;
        public Color bodyColor = Color.white;
        public Texture portraitIcon;
        public GameObject preferredPodPrefab;
        public SerializableEntityStateType preferredInitialStateType;
        public BodyFlags bodyFlags;
        public int suspendEquipmentInputCount, suspendKeyItemInputCount;
        public float level = 1;
        public bool isSprinting;

        public float maxHealth { get; private set; }
        public float regen { get; private set; }
        public float damage { get; private set; }
        public float attackSpeed { get; private set; }
        public float moveSpeed { get; private set; }
        public float armor { get; private set; }
        public float crit { get; private set; }
        public float spreadBloom { get; private set; }
        public CharacterMaster master { get; internal set; }
        public VehicleSeat currentVehicle { get; internal set; }
        public Inventory inventory => master ? master.inventory : null;
        public HealthComponent healthComponent { get; private set; }
        public InputBankTest inputBank { get; private set; }
        public CharacterMotor characterMotor { get; private set; }
        public SkillLocator skillLocator { get; private set; }
        /// <summary>
        /// Fixed to true in this stub. The game's body reports authority only on the network peer
        /// that controls it.
        /// </summary>
        public bool hasEffectiveAuthority => true;
        public bool isPlayerControlled => master && master.playerCharacterMasterController;
        public Vector3 corePosition => transform.position + Vector3.up;
        public Vector3 footPosition => transform.position;

        int[] buffs = new int[0];
        readonly List<(BuffDef buff, float remaining)> timedBuffs = new List<(BuffDef, float)>();
        bool statsDirty = true;

        void Awake()
        {
            healthComponent = GetComponent<HealthComponent>();
            inputBank = GetComponent<InputBankTest>();
            characterMotor = GetComponent<CharacterMotor>();
            skillLocator = GetComponent<SkillLocator>();
            buffs = new int[BuffCatalog.buffCount];
        }
        void OnEnable() => instances.Add(this);
        void OnDisable() => instances.Remove(this);

        void Start()
        {
            if (inventory) inventory.onInventoryChanged += InventoryChanged;
            InventoryChanged();
            RecalculateStats();
            if (healthComponent) healthComponent.health = maxHealth;
            onBodyStartGlobal?.Invoke(this);
        }

        void OnDestroy() { if (inventory) inventory.onInventoryChanged -= InventoryChanged; }

        void InventoryChanged()
        {
            var equipment = inventory ? EquipmentCatalog.GetEquipmentDef(inventory.currentEquipmentIndex) : null;
            foreach (var buff in BuffCatalog.buffDefs)
                if (buff.isElite && HasBuff(buff) != (equipment && equipment.passiveBuffDef == buff)) SetBuffCount(buff.buffIndex, HasBuff(buff) ? 0 : 1);
            statsDirty = true;
        }

        public void SetLevel(float value) { level = value; statsDirty = true; }

        public int GetBuffCount(BuffDef buff) => buff && buff.buffIndex >= 0 && (int)buff.buffIndex < buffs.Length ? buffs[(int)buff.buffIndex] : 0;
        public bool HasBuff(BuffDef buff) => GetBuffCount(buff) > 0;
        public void AddBuff(BuffDef buff) { if (buff) SetBuffCount(buff.buffIndex, buff.canStack ? GetBuffCount(buff) + 1 : 1); }
        public void RemoveBuff(BuffDef buff) { if (HasBuff(buff)) SetBuffCount(buff.buffIndex, GetBuffCount(buff) - 1); }
        public void AddTimedBuff(BuffDef buff, float duration)
        {
            if (!buff) return;
            int at = timedBuffs.FindIndex(t => t.buff == buff);
            if (!buff.canStack && at >= 0) { timedBuffs[at] = (buff, Mathf.Max(timedBuffs[at].remaining, duration)); return; }
            AddBuff(buff);
            timedBuffs.Add((buff, duration));
        }
        public void SetBuffCount(BuffIndex index, int count)
        {
            if (index < 0 || (int)index >= buffs.Length) return;
            int before = buffs[(int)index];
            buffs[(int)index] = Mathf.Max(0, count);
            statsDirty = true;
            if (before == 0 && count > 0) onBuffFirstStackGained?.Invoke(this, BuffCatalog.GetBuffDef(index));
        }
        public IEnumerable<(BuffDef buff, int count)> activeBuffs => buffs.Select((n, i) => (BuffCatalog.GetBuffDef((BuffIndex)i), n)).Where(b => b.n > 0);

        public void AddSpreadBloom(float value) => spreadBloom = Mathf.Min(1, spreadBloom + value);

        void FixedUpdate()
        {
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                var (buff, remaining) = timedBuffs[i];
                remaining -= Time.fixedDeltaTime;
                if (remaining > 0) { timedBuffs[i] = (buff, remaining); continue; }
                timedBuffs.RemoveAt(i);
                RemoveBuff(buff);
            }
            spreadBloom = Mathf.Max(0, spreadBloom - Time.fixedDeltaTime);
            if (statsDirty) RecalculateStats();
        }

        public void RecalculateStats()
        {
            statsDirty = false;
            var args = RecalculateStatsAPI.Collect(this);
            int boostHp = inventory ? inventory.GetItemCount(RoR2Content.Items.BoostHp) : 0, boostDamage = inventory ? inventory.GetItemCount(RoR2Content.Items.BoostDamage) : 0;
            float levels = level - 1, oldMax = maxHealth;
            maxHealth = (baseMaxHealth + levelMaxHealth * levels) * (1 + boostHp * .1f + args.healthMultAdd) * args.healthTotalMult;
            // Regen here comes only from base and level. The game also adds regen from items and
            // from the stat hook's arguments.
            regen = baseRegen + levelRegen * levels;
            damage = (baseDamage + levelDamage * levels) * (1 + boostDamage * .1f + args.damageMultAdd) * args.damageTotalMult;
            attackSpeed = baseAttackSpeed * (1 + args.attackSpeedMultAdd) * args.attackSpeedTotalMult;
            moveSpeed = baseMoveSpeed * (1 + args.moveSpeedMultAdd) * args.moveSpeedTotalMult * (isSprinting ? 1.45f : 1);
            armor = baseArmor + args.armorAdd;
            // Crit stays at the base value in this stub. The game adds crit chance from items and
            // from the stat hook.
            crit = baseCrit;
            if (skillLocator) foreach (var skill in GetComponents<GenericSkill>()) skill.cooldownScale = args.allSkills.cooldownMultiplier;
            if (healthComponent && oldMax > 0 && maxHealth > oldMax && healthComponent.alive) healthComponent.health += maxHealth - oldMax;
            if (healthComponent) healthComponent.health = Mathf.Min(healthComponent.health, maxHealth);
        }
    }

    public sealed class PlayerCharacterMasterController : MonoBehaviour { }

    public sealed class CharacterMaster : MonoBehaviour
    {
        public GameObject bodyPrefab;
        public TeamIndex teamIndex = TeamIndex.Monster;
        GameObject bodyInstance;
        public Inventory inventory => GetComponent<Inventory>();
        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();
        public CharacterBody GetBody() => bodyInstance ? bodyInstance.GetComponent<CharacterBody>() : null;

        /// <summary>Creates the body; a preferred initial state other than Uninitialized replaces the
        /// Body machine's own initial state.</summary>
        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            bodyInstance = Instantiate(bodyPrefab);
            bodyInstance.transform.SetPositionAndRotation(position, rotation);
            var body = bodyInstance.GetComponent<CharacterBody>();
            body.master = this;
            var team = bodyInstance.GetComponent<TeamComponent>();
            if (team) team.teamIndex = teamIndex;
            var machine = EntityStateMachine.FindByCustomName(bodyInstance, "Body");
            var preferred = body.preferredInitialStateType.stateType;
            if (machine && preferred != null && preferred != typeof(Uninitialized)) machine.initialStateType = body.preferredInitialStateType;
            return body;
        }
    }

    public sealed class LocalUser
    {
        public CharacterMaster cachedMaster;
        public CharacterBody cachedBody => cachedMaster ? cachedMaster.GetBody() : null;
    }

    public static class LocalUserManager
    {
        public static readonly List<LocalUser> readOnlyLocalUsersList = new List<LocalUser>();
        public static LocalUser GetFirstLocalUser() => readOnlyLocalUsersList.FirstOrDefault();
    }

    public static class Chat
    {
        public static readonly List<string> log = new List<string>();
        /// <summary>
        /// Messages only go to this list and the Unity log. The game sends them to the chat UI.
        /// </summary>
        public static void AddMessage(string message) { log.Add(message); Debug.Log("[chat] " + message); }
    }

    public struct LayerIndex
    {
        public int intVal;
        public LayerMask mask => 1 << intVal;
        public static readonly LayerIndex world = new LayerIndex { intVal = 11 }, entityPrecise = new LayerIndex { intVal = 22 };
        public static class CommonMasks { public static readonly LayerMask bullet = world.mask | entityPrecise.mask; }
    }

    public static class Util
    {
        /// <summary>
        /// Plays nothing and always returns 0 in this stub. The game posts the sound event through
        /// Wwise and returns its playing ID.
        /// </summary>
        public static uint PlaySound(string sound, GameObject source) => 0;
        public static bool CheckRoll(float percent) => percent > 0 && RoR2Application.rng.nextNormalizedFloat * 100 < percent;
        /// <summary>
        /// The self argument is ignored here, so hits on the caster's own colliders are returned.
        /// The game's version skips them.
        /// </summary>
        public static bool CharacterRaycast(GameObject self, Ray ray, out RaycastHit hit, float maxDistance, LayerMask mask, QueryTriggerInteraction query) =>
            Physics.Raycast(ray, out hit, maxDistance, mask, query);
    }

    public sealed class Xoroshiro128Plus
    {
        ulong s0, s1;
        public Xoroshiro128Plus(ulong seed) { s0 = seed ^ 0x9E3779B97F4A7C15UL; s1 = (seed + 1) * 0xBF58476D1CE4E5B9UL; if ((s0 | s1) == 0) s1 = 1; }
        public ulong nextUlong
        {
            get
            {
                ulong a = s0, b = s1, result = a + b;
                b ^= a; s0 = ((a << 55) | (a >> 9)) ^ b ^ (b << 14); s1 = (b << 36) | (b >> 28);
                return result;
            }
        }
        public float nextNormalizedFloat => (nextUlong >> 40) / (float)(1UL << 24);
        public float RangeFloat(float min, float max) => min + (max - min) * nextNormalizedFloat;
    }

    public static class RoR2Application { public static Xoroshiro128Plus rng = new Xoroshiro128Plus(0); }
}

namespace KinematicCharacterController
{
    public sealed class KinematicCharacterMotor : MonoBehaviour
    {
        internal float ungroundTime;
        public Vector3 TransientPosition => transform.position;
        public void SetPosition(Vector3 position, bool bypassInterpolation = true) => transform.position = position;
        public void ForceUnground(float time = .1f) => ungroundTime = Mathf.Max(ungroundTime, time);
    }
}

namespace RoR2
{
    using KinematicCharacterController;

    /// <summary>Moves by the velocity that states set, then accelerates toward the move
    /// direction (less in the air) and applies gravity; the ground is the plane y = 0.</summary>
    [DefaultExecutionOrder(-100)]
    public sealed class CharacterMotor : MonoBehaviour
    {
        public KinematicCharacterMotor Motor => GetComponent<KinematicCharacterMotor>();
        public Vector3 velocity, moveDirection;
        public float gravityScale = 1, airControl = .25f, acceleration = 80;
        public bool isGrounded { get; private set; } = true;
        public bool hasEffectiveAuthority => true;

        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            var motor = Motor;
            motor.ungroundTime -= dt;
            transform.position += velocity * dt;
            bool forcedAir = motor.ungroundTime > 0;
            // No collision is checked here. The game's motor resolves movement against scene
            // colliders through the kinematic character controller.
            if (transform.position.y <= 0 && velocity.y <= 0 && !forcedAir)
            {
                var p = transform.position; p.y = 0; transform.position = p;
                velocity.y = 0;
                isGrounded = true;
            }
            else isGrounded = false;
            var body = GetComponent<CharacterBody>();
            var horizontal = new Vector3(velocity.x, 0, velocity.z);
            var target = Vector3.ProjectOnPlane(moveDirection, Vector3.up) * (body ? body.moveSpeed : 0);
            horizontal = Vector3.MoveTowards(horizontal, target, acceleration * (isGrounded ? 1 : airControl) * dt);
            velocity = new Vector3(horizontal.x, isGrounded ? 0 : velocity.y + Physics.gravity.y * gravityScale * dt, horizontal.z);
        }
    }
}
