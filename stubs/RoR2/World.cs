// Stand-in for the game's world (namespaces RoR2, RoR2.CharacterAI, RoR2.Projectile): the run,
// director spawns and elite tiers, overlap and bullet attacks, AI, projectiles, pickups and
// droplets, vehicle seats and the survivor pod's parts, camera rigs, and the console with
// [ConCommand] discovery. The game cannot be had here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using EntityStates;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public sealed class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }
        public int stageClearCount, loopClearCount;
        void OnEnable() => instance = this;
        void OnDisable() { if (instance == this) instance = null; }
    }

    public class SpawnCard : ScriptableObject
    {
        public enum EliteRules { Default, ArtifactOnly, Lunar }
        public GameObject prefab;
    }

    [Serializable] public struct ItemCountPair { public ItemDef itemDef; public int count; }

    public class CharacterSpawnCard : SpawnCard
    {
        public EquipmentDef[] equipmentToGrant = new EquipmentDef[0];
        public ItemCountPair[] itemsToGrant = new ItemCountPair[0];
    }

    public class DirectorPlacementRule
    {
        public enum PlacementMode { Direct, Approximate }
        public PlacementMode placementMode;
        public Vector3 position;
        public float minDistance, maxDistance;
    }

    public class DirectorSpawnRequest
    {
        public SpawnCard spawnCard;
        public DirectorPlacementRule placementRule;
        public Xoroshiro128Plus rng;
        public TeamIndex? teamIndexOverride;
        public bool ignoreTeamMemberLimit;
        public DirectorSpawnRequest(SpawnCard card, DirectorPlacementRule rule, Xoroshiro128Plus rng) { spawnCard = card; placementRule = rule; this.rng = rng; }
    }

    /// <summary>Spawns a card's master at its placement (no nodes: Approximate picks a point on a
    /// ring between the minimum and maximum distance), with the card's items and equipment.</summary>
    public sealed class DirectorCore : MonoBehaviour
    {
        public static DirectorCore instance { get; private set; }
        void OnEnable() => instance = this;
        void OnDisable() { if (instance == this) instance = null; }

        public GameObject TrySpawnObject(DirectorSpawnRequest request)
        {
            var rule = request.placementRule;
            var position = rule.position;
            if (rule.placementMode == DirectorPlacementRule.PlacementMode.Approximate)
            {
                float angle = request.rng.RangeFloat(0, 2 * Mathf.PI), distance = request.rng.RangeFloat(rule.minDistance, rule.maxDistance);
                position += new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * distance;
                position.y = 0;
            }
            var master = Instantiate(request.spawnCard.prefab).GetComponent<CharacterMaster>();
            master.teamIndex = request.teamIndexOverride ?? TeamIndex.Monster;
            if (request.spawnCard is CharacterSpawnCard card)
            {
                foreach (var pair in card.itemsToGrant) master.inventory.GiveItem(pair.itemDef, pair.count);
                foreach (var equipment in card.equipmentToGrant) master.inventory.SetEquipmentIndex(equipment.equipmentIndex);
            }
            master.SpawnBody(position, Quaternion.identity);
            return master.gameObject;
        }
    }

    public static class CombatDirector
    {
        public static EliteTierDef[] eliteTiers = new EliteTierDef[0];
        public class EliteTierDef
        {
            public float costMultiplier;
            public EliteDef[] eliteTypes;
            public Func<SpawnCard.EliteRules, bool> isAvailable;
            public bool canSelectWithoutAvailableEliteDef;
        }
    }

    static class Targets
    {
        internal static IEnumerable<CharacterBody> Enemies(GameObject attacker) =>
            CharacterBody.readOnlyInstancesList.ToArray().Where(b => b && b.gameObject != attacker && b.healthComponent && b.healthComponent.alive
                && TeamComponent.GetObjectTeam(b.gameObject) != TeamComponent.GetObjectTeam(attacker));

        internal static void Hit(CharacterBody victim, object attack, DamageInfo info)
        {
            R2API.DamageAPI.Copy(attack, info);
            victim.healthComponent.TakeDamage(info);
        }
    }

    /// <summary>Hits each enemy body whose core lies inside one of the group's boxes, once.</summary>
    public sealed class OverlapAttack
    {
        public GameObject attacker, inflictor, hitEffectPrefab;
        public TeamIndex teamIndex;
        public float damage, procCoefficient = 1, pushAwayForce, retriggerTimeout;
        public bool isCrit;
        public HitBoxGroup hitBoxGroup;
        public DamageTypeCombo damageType;
        /// <summary>
        /// Once a body is in this set, this attack never hits it again, and retriggerTimeout,
        /// pushAwayForce, hitEffectPrefab and teamIndex are never read; the game lets a body be hit
        /// again after the retrigger timeout.
        /// </summary>
        readonly HashSet<CharacterBody> hit = new HashSet<CharacterBody>();

        public bool Fire()
        {
            bool any = false;
            foreach (var body in Targets.Enemies(attacker))
            {
                if (hit.Contains(body) || !hitBoxGroup.hitBoxes.Any(box => Inside(box.transform, body.corePosition))) continue;
                hit.Add(body);
                any = true;
                Targets.Hit(body, this, new DamageInfo { attacker = attacker, inflictor = inflictor, damage = damage, crit = isCrit, procCoefficient = procCoefficient, position = body.corePosition, damageType = damageType });
            }
            return any;
        }

        static bool Inside(Transform box, Vector3 point)
        {
            var local = Quaternion.Inverse(box.rotation) * (point - box.position);
            var half = box.lossyScale * .5f;
            return Mathf.Abs(local.x) <= half.x && Mathf.Abs(local.y) <= half.y && Mathf.Abs(local.z) <= half.z;
        }
    }

    /// <summary>Hits the enemy bodies along the ray within its radius, nearest first, stopping at
    /// the first unless bodies are left out of the stopper mask.</summary>
    public sealed class BulletAttack
    {
        public enum FalloffModel { None }
        public GameObject owner, weapon, tracerEffectPrefab, hitEffectPrefab;
        public Vector3 origin, aimVector;
        public string muzzleName;
        public float damage, force, procCoefficient = 1, radius, minSpread, maxSpread, maxDistance = 200, trajectoryAimAssistMultiplier;
        public bool isCrit, smartCollision;
        public uint bulletCount = 1;
        public FalloffModel falloffModel;
        public LayerMask stopperMask, hitMask;
        public DamageTypeCombo damageType;

        /// <summary>
        /// One ray is cast along the aim whatever bulletCount, minSpread and maxSpread say, and
        /// hitMask is not read, unlike the game, which fires bulletCount bullets spread between the
        /// minimum and maximum.
        /// </summary>
        public void Fire()
        {
            var direction = aimVector.normalized;
            bool pierce = (stopperMask & LayerIndex.entityPrecise.mask) == 0;
            var hits = Targets.Enemies(owner)
                .Select(b => (body: b, along: Vector3.Dot(b.corePosition - origin, direction)))
                .Where(h => h.along >= 0 && h.along <= maxDistance && Vector3.Distance(origin + direction * h.along, h.body.corePosition) <= radius + h.body.radius)
                .OrderBy(h => h.along).ToArray();
            foreach (var (body, along) in pierce ? hits : hits.Take(1))
                Targets.Hit(body, this, new DamageInfo { attacker = owner, inflictor = weapon, damage = damage, crit = isCrit, procCoefficient = procCoefficient, position = origin + direction * along, force = direction * force, damageType = damageType });
        }
    }

    public sealed class VehicleSeat : MonoBehaviour
    {
        public Transform seatPosition, exitPosition;
        public bool hidePassenger, disableInteraction, shouldProximityHighlight, disablePassengerMotor, smoothPassengerPosition, inheritRotation, isEquipmentActivationAllowed, isKeyItemActivationAllowed, shouldSetIdle;
        public float exitVelocityFraction;
        public Vector3 additionalExitVelocity;
        public SerializableEntityStateType passengerState;
        public event Action<GameObject> onPassengerExit;
        public CharacterBody currentPassengerBody { get; private set; }

        /// <summary>Seats the body: it takes the passenger state and follows the seat.</summary>
        public void AssignPassenger(CharacterBody body)
        {
            currentPassengerBody = body;
            body.currentVehicle = this;
            if (disablePassengerMotor && body.characterMotor) body.characterMotor.enabled = false;
            var machine = EntityStateMachine.FindByCustomName(body.gameObject, "Body");
            if (machine && passengerState.stateType != null) machine.SetNextState(passengerState.Instantiate());
            Follow();
        }

        void Follow() { if (currentPassengerBody && seatPosition) currentPassengerBody.transform.position = seatPosition.position; }
        void FixedUpdate() => Follow();
        void LateUpdate() => Follow();

        public void EjectPassenger()
        {
            var body = currentPassengerBody;
            if (!body) return;
            currentPassengerBody = null;
            body.currentVehicle = null;
            if (exitPosition) body.transform.position = exitPosition.position;
            if (body.characterMotor) { body.characterMotor.enabled = true; body.characterMotor.velocity = additionalExitVelocity; }
            onPassengerExit?.Invoke(body.gameObject);
        }
    }

    public sealed class SurvivorPodController : MonoBehaviour { }
    public sealed class InstantiatePrefabBehavior : MonoBehaviour { public GameObject prefab; public bool instantiateOnStart; }
    public sealed class PrefabSpawner : MonoBehaviour { public GameObject prefabToSpawn; public bool spawnOnStart; }

    public sealed class GenericPickupController : MonoBehaviour { public PickupIndex pickupIndex; }

    /// <summary>A launched pickup: flies under gravity, and becomes a pickup where it lands.</summary>
    public sealed class PickupDropletController : MonoBehaviour
    {
        public PickupIndex pickupIndex;
        public Vector3 velocity;
        public static void CreatePickupDroplet(PickupIndex index, Vector3 position, Vector3 velocity)
        {
            var droplet = new GameObject("PickupDroplet").AddComponent<PickupDropletController>();
            droplet.transform.position = position;
            droplet.pickupIndex = index;
            droplet.velocity = velocity;
        }
        void FixedUpdate()
        {
            velocity += Physics.gravity * Time.fixedDeltaTime;
            transform.position += velocity * Time.fixedDeltaTime;
            // The droplet lands once it falls to height zero, with no ground collision, unlike the
            // game, where it lands on the surface it hits.
            if (transform.position.y > 0 || velocity.y > 0) return;
            var item = PickupCatalog.GetItemDef(pickupIndex);
            var pickup = new GameObject("GenericPickup" + (item ? item.name : "")).AddComponent<GenericPickupController>();
            pickup.pickupIndex = pickupIndex;
            pickup.transform.position = new Vector3(transform.position.x, 0, transform.position.z);
            Destroy(gameObject);
        }
    }

    public struct CameraState { public Vector3 position; public Quaternion rotation; public float fov; }

    public interface ICameraStateProvider
    {
        void GetCameraState(CameraRigController rig, ref CameraState state);
        bool IsUserLookAllowed(CameraRigController rig);
        bool IsUserControlAllowed(CameraRigController rig);
        bool IsHudAllowed(CameraRigController rig);
    }

    /// <summary>Follows its target from behind and above, unless an override provider gives the
    /// camera state; moves its scene camera there.</summary>
    public sealed class CameraRigController : MonoBehaviour
    {
        static readonly List<CameraRigController> instances = new List<CameraRigController>();
        public static IReadOnlyList<CameraRigController> readOnlyInstancesList => instances;
        public Camera sceneCam;
        public LocalUser localUserViewer;
        public GameObject target;
        public CharacterBody targetBody => target ? target.GetComponent<CharacterBody>() : null;
        public CameraState currentCameraState;
        ICameraStateProvider overrideCam;

        void OnEnable() => instances.Add(this);
        void OnDisable() => instances.Remove(this);

        public bool IsOverrideCam(ICameraStateProvider provider) => overrideCam == provider;
        /// <summary>
        /// The lerp duration is ignored and the switch is immediate, unlike the game, which blends
        /// to the new camera over that time.
        /// </summary>
        public void SetOverrideCam(ICameraStateProvider provider, float lerpDuration = 1) => overrideCam = provider;
        public bool hasOverride => overrideCam != null;

        void LateUpdate()
        {
            var body = targetBody;
            if (overrideCam != null) overrideCam.GetCameraState(this, ref currentCameraState);
            else if (body)
            {
                var aim = body.inputBank ? body.inputBank.aimDirection : body.transform.forward;
                currentCameraState = new CameraState { position = body.corePosition - aim * 6 + Vector3.up * 1.5f, rotation = Quaternion.LookRotation(aim), fov = 60 };
            }
            else return;
            if (sceneCam) sceneCam.transform.SetPositionAndRotation(currentCameraState.position, currentCameraState.rotation);
        }

        /// <summary>For the camera's target, the aim ray starts at the camera.</summary>
        public static Ray ModifyAimRayIfApplicable(Ray aim, GameObject target, out float extraRaycastDistance)
        {
            var rig = instances.FirstOrDefault(r => r.target == target && r.sceneCam);
            extraRaycastDistance = 0;
            if (!rig) return aim;
            var camera = rig.sceneCam.transform.position;
            extraRaycastDistance = Vector3.Distance(camera, aim.origin);
            return new Ray(camera, aim.direction);
        }
    }

    public static class FadeToBlackManager
    {
        public static float fade;
        public static float GetFadeAmount() => fade;
    }

    [Flags] public enum ConVarFlags { SenderMustBeAdmin = 2, SenderMustBeServer = 8 }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ConCommandAttribute : Attribute
    {
        public string commandName, helpText;
        public ConVarFlags flags;
    }

    public struct ConCommandArgs
    {
        public List<string> userArgs;
        public CharacterBody senderBody;
        public CharacterBody TryGetSenderBody() => senderBody;
        public void Log(string message) => Debug.Log(message);
    }

    /// <summary>The game console: finds every static [ConCommand] method of the loaded
    /// assemblies and runs one by name with the sender's body.</summary>
    public sealed class Console
    {
        public static Console instance { get; private set; }
        readonly Dictionary<string, (MethodInfo method, ConCommandAttribute attribute)> commands = new Dictionary<string, (MethodInfo, ConCommandAttribute)>();

        public static void Init()
        {
            instance = new Console();
            var game = typeof(Console).Assembly;
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies().Where(a => a == game || a.GetReferencedAssemblies().Any(n => n.Name == game.GetName().Name)))
            {
                Type[] types;
                try { types = assembly.GetTypes(); } catch (ReflectionTypeLoadException) { continue; }
                foreach (var method in types.SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)))
                {
                    ConCommandAttribute attribute;
                    try { attribute = method.GetCustomAttribute<ConCommandAttribute>(); } catch (TypeLoadException) { continue; }
                    if (attribute != null) instance.commands[attribute.commandName.ToLowerInvariant()] = (method, attribute);
                }
            }
        }

        public void SubmitCmd(CharacterBody sender, string line)
        {
            var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            if (!commands.TryGetValue(words[0].ToLowerInvariant(), out var command)) { Debug.Log("Unknown command: " + words[0]); return; }
            if ((command.attribute.flags & (ConVarFlags.SenderMustBeServer | ConVarFlags.SenderMustBeAdmin)) != 0 && !NetworkServer.active) { Debug.Log("Only the server may run " + words[0]); return; }
            var args = new ConCommandArgs { userArgs = words.Skip(1).ToList(), senderBody = sender };
            try { command.method.Invoke(null, new object[] { args }); }
            catch (TargetInvocationException e) { Debug.Log(e.InnerException.Message); }
        }
    }
}

namespace RoR2.CharacterAI
{
    /// <summary>Targets the nearest enemy body, and aims its body at it through UpdateBodyAim.</summary>
    public sealed class BaseAI : MonoBehaviour
    {
        public struct BodyInputs { public Vector3 desiredAimDirection; }
        public class Target
        {
            public GameObject gameObject;
            public bool hasLoS = true;
            public CharacterBody characterBody => gameObject ? gameObject.GetComponent<CharacterBody>() : null;
            public bool GetBullseyePosition(out Vector3 position)
            {
                var body = characterBody;
                position = body ? body.corePosition : Vector3.zero;
                return body;
            }
        }

        BodyInputs bodyInputs;
        public Target currentEnemy { get; } = new Target();
        public CharacterMaster master => GetComponent<CharacterMaster>();
        public CharacterBody body => master ? master.GetBody() : null;
        public InputBankTest bodyInputBank => body ? body.inputBank : null;
        /// <summary>
        /// Line of sight is always reported here, unlike the game, which checks it.
        /// </summary>
        public bool HasLOS(Vector3 point) => true;

        void FixedUpdate()
        {
            var self = body;
            if (!self || !NetworkServer.active) return;
            currentEnemy.gameObject = Targets.Enemies(self.gameObject).OrderBy(b => (b.corePosition - self.corePosition).sqrMagnitude).FirstOrDefault()?.gameObject;
            bodyInputs.desiredAimDirection = currentEnemy.GetBullseyePosition(out var point) ? (point - bodyInputBank.aimOrigin).normalized : bodyInputBank.aimDirection;
            UpdateBodyAim(Time.fixedDeltaTime);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void UpdateBodyAim(float deltaTime)
        {
            if (bodyInputBank && bodyInputs.desiredAimDirection.sqrMagnitude > 0) bodyInputBank.aimDirection = bodyInputs.desiredAimDirection;
        }
    }
}

namespace RoR2.Projectile
{
    public struct FireProjectileInfo
    {
        public GameObject projectilePrefab, owner;
        public Vector3 position;
        public Quaternion rotation;
        public float damage, speedOverride;
        public bool crit, useSpeedOverride;
    }

    public sealed class ProjectileController : MonoBehaviour { public GameObject owner; public float damage; public bool crit; }
    public sealed class ProjectileSteerTowardTarget : MonoBehaviour { }

    /// <summary>Flies straight at its speed for its lifetime, and hits the first enemy body it
    /// comes within a unit of.</summary>
    public sealed class ProjectileSimple : MonoBehaviour
    {
        public float desiredForwardSpeed = 60, lifetime = 5;
        public bool enableVelocityOverLifetime, oscillate;
        float age;
        /// <summary>
        /// This stub deals the hit itself; in the game, ProjectileSimple only moves the projectile
        /// and hits come from separate impact components.
        /// </summary>
        void FixedUpdate()
        {
            transform.position += transform.forward * desiredForwardSpeed * Time.fixedDeltaTime;
            var controller = GetComponent<ProjectileController>();
            var victim = Targets.Enemies(controller.owner).FirstOrDefault(b => Vector3.Distance(b.corePosition, transform.position) <= 1 + b.radius);
            if (victim) Targets.Hit(victim, this, new DamageInfo { attacker = controller.owner, inflictor = gameObject, damage = controller.damage, crit = controller.crit, position = transform.position });
            if (victim || (age += Time.fixedDeltaTime) > lifetime) Destroy(gameObject);
        }
    }

    public sealed class ProjectileManager : MonoBehaviour
    {
        public static ProjectileManager instance { get; private set; }
        void OnEnable() => instance = this;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FireProjectile(FireProjectileInfo info)
        {
            var projectile = Instantiate(info.projectilePrefab);
            projectile.transform.SetPositionAndRotation(info.position, info.rotation);
            var controller = projectile.GetComponent<ProjectileController>();
            controller.owner = info.owner; controller.damage = info.damage; controller.crit = info.crit;
            var team = projectile.GetComponent<TeamComponent>();
            if (team) team.teamIndex = TeamComponent.GetObjectTeam(info.owner);
            if (info.useSpeedOverride) projectile.GetComponent<ProjectileSimple>().desiredForwardSpeed = info.speedOverride;
        }
    }
}
