/*
 * Makes AI-controlled prismatic elites lead their shots against moving targets, and only on the
 * server. Runtime detours wrap BaseAI.UpdateBodyAim and ProjectileManager.FireProjectile. The aim
 * wrapper shifts the private desired aim direction toward the target's predicted position, runs
 * the original, then puts the direction back. The projectile wrapper rotates a qualifying
 * projectile toward an intercept point, solved from the target's velocity and the projectile's
 * speed. Target velocity comes from the character motor, a non-kinematic rigidbody, or a
 * PrismaticTargetMotion sampler added on demand.
 */
using MonoMod.RuntimeDetour;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Projectile;

namespace GALVARO.Plasma {
    internal static class PrismaticPrediction {
        /// <summary>
        /// AimLeadTime multiplies target velocity for aim leading, capped at MaxAimLead metres. The
        /// flight lead is capped at MaxFlightLead seconds, scaled by LeadStrength and capped at
        /// MaxProjectileLead metres.
        /// </summary>
        internal const float AimLeadTime = .18f;
        internal const float MaxAimLead = 2f;
        internal const float MaxFlightLead = .65f;
        internal const float MaxProjectileLead = 6f;
        internal const float LeadStrength = .85f;
        /// <summary>
        /// If this private field is not found, UpdateAim always falls back to the original method.
        /// </summary>
        private static readonly FieldInfo inputsField = typeof(BaseAI).GetField("bodyInputs", BindingFlags.Instance | BindingFlags.NonPublic);
        private delegate void AimOriginal(BaseAI ai, float deltaTime);
        private delegate void ProjectileOriginal(ProjectileManager manager, FireProjectileInfo info);
        private static Hook aimHook;
        private static Hook projectileHook;

        /// <summary>
        /// If creating either hook throws, Uninstall disposes whichever hook was already made
        /// before the exception is rethrown. A later Install can then try again.
        /// </summary>
        internal static void Install() {
            if (aimHook != null) return;
            try {
                aimHook = new Hook(typeof(BaseAI).GetMethod("UpdateBodyAim", BindingFlags.Instance | BindingFlags.NonPublic), typeof(PrismaticPrediction).GetMethod("UpdateAim", BindingFlags.Static | BindingFlags.NonPublic));
                projectileHook = new Hook(typeof(ProjectileManager).GetMethod("FireProjectile", new[] { typeof(FireProjectileInfo) }), typeof(PrismaticPrediction).GetMethod("FireProjectile", BindingFlags.Static | BindingFlags.NonPublic));
            } catch { Uninstall(); throw; }
        }

        internal static void Uninstall() {
            projectileHook?.Dispose();
            projectileHook = null;
            aimHook?.Dispose();
            aimHook = null;
        }

        /// <summary>
        /// Only living, non-player bodies that carry the prismatic buff qualify, and only while
        /// running as server.
        /// </summary>
        internal static bool Eligible(CharacterBody body) {
            return NetworkServer.active && body && !body.isPlayerControlled && body.healthComponent && body.healthComponent.alive && PrismaticElites.Buff && body.HasBuff(PrismaticElites.Buff);
        }

        /// <summary>
        /// A target is accepted only if it is a living enemy in line of sight on another team. Its
        /// bullseye point must also be visible from the AI.
        /// </summary>
        private static bool TryTarget(BaseAI ai, out CharacterBody target, out Vector3 point) {
            target = null;
            point = Vector3.zero;
            if (!ai || !Eligible(ai.body)) return false;
            BaseAI.Target enemy = ai.currentEnemy;
            if (enemy == null || !enemy.hasLoS) return false;
            target = enemy.characterBody;
            if (!target || !target.healthComponent || !target.healthComponent.alive || TeamComponent.GetObjectTeam(ai.body.gameObject) == TeamComponent.GetObjectTeam(target.gameObject)) return false;
            return enemy.GetBullseyePosition(out point) && ai.HasLOS(point);
        }

        private static void UpdateAim(AimOriginal original, BaseAI ai, float deltaTime) {
            CharacterBody target;
            Vector3 point;
            if (inputsField == null || !TryTarget(ai, out target, out point) || !ai.bodyInputBank) {
                original(ai, deltaTime);
                return;
            }

            BaseAI.BodyInputs inputs = (BaseAI.BodyInputs)inputsField.GetValue(ai);
            Vector3 toTarget = point - ai.bodyInputBank.aimOrigin;
            // Leading only happens when the AI is already aiming within about 20 degrees (dot
            // 0.94) of the target point. Other aim goals are left to the original method.
            if (inputs.desiredAimDirection.sqrMagnitude < .0001f || Vector3.Dot(inputs.desiredAimDirection.normalized, toTarget.normalized) < .94f) {
                original(ai, deltaTime);
                return;
            }

            // For example, a target moving at 10 m/s gives a 1.8 m lead, while 15 m/s would give
            // 2.7 m but is clamped to 2 m.
            Vector3 lead = Vector3.ClampMagnitude(Velocity(target) * AimLeadTime, MaxAimLead);
            if (lead.sqrMagnitude < .0001f || !ai.HasLOS(point + lead)) {
                original(ai, deltaTime);
                return;
            }

            BaseAI.BodyInputs adjusted = inputs;
            adjusted.desiredAimDirection = ((point + lead) - ai.bodyInputBank.aimOrigin).normalized;
            // The adjusted direction is written into the private inputs only for the duration of
            // the original call.
            inputsField.SetValue(ai, adjusted);
            try { original(ai, deltaTime); }
            finally {
                // The finally block reads the field back and resets only the aim direction.
                // Anything else the original wrote is kept, and the AI's own desired aim carries
                // into later frames even if the original throws.
                BaseAI.BodyInputs restored = (BaseAI.BodyInputs)inputsField.GetValue(ai);
                restored.desiredAimDirection = inputs.desiredAimDirection;
                inputsField.SetValue(ai, restored);
            }
        }

        private static void FireProjectile(ProjectileOriginal original, ProjectileManager manager, FireProjectileInfo info) {
            original(manager, AdjustProjectile(info));
        }

        internal static FireProjectileInfo AdjustProjectile(FireProjectileInfo info) {
            if (!NetworkServer.active || !info.owner || !info.projectilePrefab || info.damage <= 0f) return info;
            CharacterBody body = info.owner.GetComponent<CharacterBody>();
            // Projectiles spawned more than 12 m from the owner's core are left alone.
            if (!Eligible(body) || !body.master || (info.position - body.corePosition).sqrMagnitude > 12f * 12f) return info;
            BaseAI ai = body.master.GetComponent<BaseAI>();
            CharacterBody target;
            Vector3 point;
            if (!TryTarget(ai, out target, out point)) return info;
            var simple = info.projectilePrefab.GetComponent<ProjectileSimple>();
            Rigidbody rigidbody = info.projectilePrefab.GetComponent<Rigidbody>();
            // Only straight-flying ProjectileSimple shots are adjusted. Curved, oscillating,
            // gravity-affected or steering projectiles would not follow the straight-line
            // intercept model.
            if (!simple || simple.enableVelocityOverLifetime || simple.oscillate || (rigidbody && rigidbody.useGravity) || info.projectilePrefab.GetComponent<ProjectileSteerTowardTarget>()) return info;
            float speed = info.useSpeedOverride ? info.speedOverride : simple.desiredForwardSpeed;
            if (!Finite(speed) || speed < 1f) return info;
            Vector3 toTarget = point - info.position;
            Vector3 aim = body.inputBank ? body.inputBank.aimDirection : toTarget.normalized;
            Vector3 spawned = info.rotation * Vector3.forward;
            // The spawn rotation must lie within about 16 degrees (dot 0.96) of the aim, and the
            // aim within about 20 degrees of the target. Otherwise the shot is not treated as
            // aimed at this target.
            if (aim.sqrMagnitude < .0001f || Vector3.Dot(spawned, aim.normalized) < .96f || Vector3.Dot(aim.normalized, toTarget.normalized) < .94f) return info;
            Vector3 lead = FlightOffset(toTarget, Velocity(target), speed);
            if (lead.sqrMagnitude < .0001f || !ai.HasLOS(point + lead)) return info;
            // The correction from aim to lead direction is applied on top of the spawn rotation,
            // so any spread the shot already had is preserved.
            Quaternion rotation = Quaternion.FromToRotation(aim, (toTarget + lead).normalized);
            info.rotation = rotation * info.rotation;
            return info;
        }

        /// <summary>
        /// Solves |relative + velocity·t| = speed·t as a quadratic in t. For example, relative
        /// (20,0,0), velocity (0,0,5) and speed 20 give quadratic −375, linear 0, constant 400. The
        /// roots are ±1.033, so the result is 1.033 seconds.
        /// </summary>
        internal static float InterceptTime(Vector3 relative, Vector3 velocity, float speed) {
            if (!Finite(speed) || speed < 1f || !Finite(relative) || !Finite(velocity)) return 0f;
            float quadratic = Vector3.Dot(velocity, velocity) - speed * speed;
            float linear = 2f * Vector3.Dot(relative, velocity);
            float constant = Vector3.Dot(relative, relative);
            if (constant < .0001f) return 0f;
            // When target speed and projectile speed are nearly equal, the equation becomes
            // linear. Its root is used if it is positive, and otherwise the result is 0.
            if (Mathf.Abs(quadratic) < .001f) return Mathf.Abs(linear) > .001f ? Mathf.Max(0f, -constant / linear) : 0f;
            float discriminant = linear * linear - 4f * quadratic * constant;
            if (discriminant < 0f) return 0f;
            float root = Mathf.Sqrt(discriminant);
            float a = (-linear - root) / (2f * quadratic);
            float b = (-linear + root) / (2f * quadratic);
            // The smallest positive root is chosen. With no positive root the result is infinity,
            // which is turned into 0, meaning no lead.
            float time = Mathf.Min(a > 0f ? a : float.PositiveInfinity, b > 0f ? b : float.PositiveInfinity);
            return Finite(time) ? time : 0f;
        }

        internal static Vector3 FlightOffset(Vector3 relative, Vector3 velocity, float speed) {
            if (!Finite(relative) || !Finite(velocity)) return Vector3.zero;
            // In the example above, 1.033 seconds is clamped to 0.65, giving an offset of 5 × 0.65
            // × 0.85 ≈ 2.76 m along z.
            float time = Mathf.Clamp(InterceptTime(relative, velocity, speed), 0f, MaxFlightLead);
            return Vector3.ClampMagnitude(velocity * time * LeadStrength, MaxProjectileLead);
        }

        internal static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        internal static bool Finite(Vector3 value) { return Finite(value.x) && Finite(value.y) && Finite(value.z); }

        private static Vector3 Velocity(CharacterBody target) {
            Vector3 velocity;
            // The motor's velocity is used only when this side has authority over it. Otherwise a
            // non-kinematic rigidbody is read, and failing that, positions are sampled.
            if (target.characterMotor && target.characterMotor.hasEffectiveAuthority) {
                velocity = target.characterMotor.velocity;
            } else {
                Rigidbody rigidbody = target.GetComponent<Rigidbody>();
                if (rigidbody && !rigidbody.isKinematic) velocity = rigidbody.velocity;
                else {
                    var sampler = target.GetComponent<PrismaticTargetMotion>();
                    if (!sampler) sampler = target.gameObject.AddComponent<PrismaticTargetMotion>();
                    velocity = sampler.Read(target.transform.position);
                }
            }
            // Non-finite velocities become zero, and speeds are capped at 40 m/s before any lead
            // is computed.
            return Finite(velocity) ? Vector3.ClampMagnitude(velocity, 40f) : Vector3.zero;
        }
    }

    public sealed class PrismaticTargetMotion : MonoBehaviour {
        private Vector3 position;
        private Vector3 velocity;
        private float sampledAt;
        private bool initialized;

        /// <summary>
        /// Estimates velocity from successive positions on the fixed-time clock. The first call, or
        /// a gap over 0.5 seconds, resets the sampler and returns zero.
        /// </summary>
        internal Vector3 Read(Vector3 current) {
            float now = Time.fixedTime;
            float dt = now - sampledAt;
            if (!initialized || dt > .5f) {
                initialized = true;
                position = current;
                sampledAt = now;
                velocity = Vector3.zero;
                return velocity;
            }
            // Calls made again within the same fixed step return the cached estimate, avoiding a
            // division by zero.
            if (dt <= 0f) return velocity;
            Vector3 delta = current - position;
            // A jump of more than 5 m is treated as a teleport and gives zero velocity. Otherwise
            // the estimate is smoothed with factor 1 − e^(−dt/0.1), about 0.18 at dt = 0.02.
            velocity = delta.sqrMagnitude > 25f ? Vector3.zero : Vector3.Lerp(velocity, delta / dt, 1f - Mathf.Exp(-dt / .1f));
            position = current;
            sampledAt = now;
            return velocity;
        }
    }
}
