/*
 * Entity states that stage the plasma character's arrival on the first stage of a run. The base
 * state runs on the Body machine. It keeps the Weapon machine in PlasmaArrivalWeaponLock, grants
 * fall-damage immunity and repeated server-side invincibility, suspends equipment and key-item
 * input, and cancels horizontal movement; OnExit undoes the flag and counters. PlasmaSpawnGate
 * waits, checks that this player's master is arriving for the first time this run, lifts the body
 * by a measured drop height with gravity off, and waits for the local camera. It then hands off to
 * PlasmaFallingSpawn or PlasmaLanding. The weapon lock returns to main once the Body machine
 * leaves arrival states and PlasmaPodSeated.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GALVARO.Plasma
{
    public abstract class PlasmaArrivalState : BaseState
    {
        bool previousIgnoreFall;
        float protectionTimer;
        public float Elapsed => age;

        /// <summary>
        /// Repeated every FixedUpdate, so any weapon state entered later is interrupted again at
        /// Death priority.
        /// </summary>
        void LockWeapon()
        {
            if (!isAuthority)
                return;
            var weapon = EntityStateMachine.FindByCustomName(gameObject, "Weapon");
            if (weapon && weapon.state != null && !(weapon.state is PlasmaArrivalWeaponLock))
                weapon.SetInterruptState(new PlasmaArrivalWeaponLock(), InterruptPriority.Death);
        }

        public override void OnEnter()
        {
            base.OnEnter();
            if (characterBody)
            {
                // Remembering the earlier flag lets OnExit clear it only if this state set it.
                previousIgnoreFall = (characterBody.bodyFlags & CharacterBody.BodyFlags.IgnoreFallDamage) != 0;
                characterBody.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;
                // Incremented here and decremented in OnExit, so the pair always balances.
                characterBody.suspendEquipmentInputCount++;
                characterBody.suspendKeyItemInputCount++;
            }
            LockWeapon();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            LockWeapon();
            protectionTimer -= Time.fixedDeltaTime;
            // A 0.5 s buff refreshed every 0.4 s overlaps by 0.1 s. The timer starts at 0, so the
            // first tick grants it.
            if (NetworkServer.active && characterBody && protectionTimer <= 0f)
            {
                characterBody.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, 0.5f);
                protectionTimer = 0.4f;
            }
            if (!isAuthority || !characterMotor)
                return;
            // Only horizontal movement is zeroed; vertical velocity is kept so falling subclasses
            // still fall.
            characterMotor.moveDirection = Vector3.zero;
            var velocity = characterMotor.velocity;
            velocity.x = 0f;
            velocity.z = 0f;
            characterMotor.velocity = velocity;
        }

        public override void OnExit()
        {
            if (characterBody)
            {
                if (!previousIgnoreFall)
                    characterBody.bodyFlags &= ~CharacterBody.BodyFlags.IgnoreFallDamage;
                characterBody.suspendEquipmentInputCount--;
                characterBody.suspendKeyItemInputCount--;
            }
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
            => InterruptPriority.Death;
    }

    public sealed class PlasmaSpawnGate : PlasmaArrivalState
    {
        bool prepared;
        bool changedGravity;
        float height;
        float previousGravity;
        float visibleAge;
        /// <summary>
        /// Static state keyed to the current run. When Run.instance changes, the set of master
        /// instance IDs is cleared.
        /// </summary>
        static Run trackedRun;
        static readonly System.Collections.Generic.HashSet<int> enteredMasters = new();

        internal static bool MarkArrived(CharacterBody body)
        {
            var run = Run.instance;
            if (trackedRun != run)
            {
                trackedRun = run;
                enteredMasters.Clear();
            }
            // HashSet.Add returns false for a duplicate, so this is true only the first time a
            // master arrives in a run.
            return body && body.master && enteredMasters.Add(body.master.GetInstanceID());
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority)
                return;
            if (characterBody && characterBody.currentVehicle)
                return;
            if (fixedAge < 0.75f)
                return;
            if (!prepared)
            {
                var master = characterBody ? characterBody.master : null;
                // Waits up to 1 s for master and run to appear; after that, a missing one sends
                // the state to main.
                if ((!master || !Run.instance) && fixedAge < 1f)
                    return;
                var run = Run.instance;
                if (!run || run.stageClearCount != 0 || !master || !master.playerCharacterMasterController || !MarkArrived(characterBody))
                {
                    outer.SetNextStateToMain();
                    return;
                }
                height = PlasmaFallingSpawn.MeasureDropHeight(characterBody, 10f);
                if (characterMotor)
                {
                    previousGravity = characterMotor.gravityScale;
                    changedGravity = true;
                    characterMotor.gravityScale = 0f;
                    characterMotor.velocity = Vector3.zero;
                    // The body is raised only for drops above 0.5. ForceUnground then stops it
                    // snapping straight back onto the ground.
                    if (height > 0.5f)
                        characterMotor.Motor.SetPosition(characterMotor.Motor.TransientPosition + Vector3.up * height, true);
                    characterMotor.Motor.ForceUnground(0.12f);
                }
                prepared = true;
            }

            // Held still every tick while waiting for the camera.
            if (characterMotor)
                characterMotor.velocity = Vector3.zero;
            var watching = false;
            foreach (var controller in CameraRigController.readOnlyInstancesList)
            {
                if (controller && controller.localUserViewer != null && controller.targetBody == characterBody)
                {
                    watching = true;
                    break;
                }
            }
            // The camera counts only while a local viewer targets this body and the fade-to-black
            // is under 0.05. Any break resets the count, so it needs 0.2 s of continuous
            // visibility.
            if (watching && FadeToBlackManager.GetFadeAmount() < 0.05f)
                visibleAge += Time.fixedDeltaTime;
            else
                visibleAge = 0f;
            // The 8 s limit lets the entrance proceed even if the camera never becomes ready.
            if (visibleAge >= 0.2f || fixedAge >= 8f)
            {
                Plugin.Log.LogInfo(visibleAge >= 0.2f ? "Plasma initial body state: camera ready, beginning falling entrance." : "Plasma camera wait timed out; releasing entrance to restore control.");
                // alreadyRaised tells the falling state the body was lifted here. Short drops go
                // straight to landing.
                if (height > 0.5f)
                    outer.SetNextState(new PlasmaFallingSpawn { dropHeight = height, alreadyRaised = true });
                else
                    outer.SetNextState(new PlasmaLanding());
            }
        }

        public override void OnExit()
        {
            // Gravity is restored only if this state changed it.
            if (changedGravity && characterMotor)
                characterMotor.gravityScale = previousGravity;
            base.OnExit();
        }
    }

    public sealed class PlasmaArrivalWeaponLock : EntityStates.EntityState
    {
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            var body = EntityStateMachine.FindByCustomName(gameObject, "Body");
            if (!isAuthority)
                return;
            // Ends the lock when the Body machine is missing or has left the arrival states and
            // PlasmaPodSeated.
            if (!body || (!(body.state is PlasmaArrivalState) && !(body.state is PlasmaPodSeated)))
                outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
            => InterruptPriority.Death;
    }
}
