/*
 * Brings a character into a stage in one of two ways: a scripted drop from above, or a ride on a
 * reused survivor pod. PlasmaArrivalPod.Create clones the pod prefab, hides its shell and fuel
 * parts, and seats the passenger in PlasmaPodSeated. While the passenger rides, the pod drives the
 * camera, and on the server it ejects the passenger once the seat bone comes down to the landing
 * point. Both paths end in PlasmaLanding, which holds the body for a fixed time before returning
 * to the main state, and PlasmaArrivalRecovery starts that landing if nothing else did. Movement
 * and state changes run on the authority, while buffs and pod removal run on the server.
 */
using System;
using EntityStates;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GALVARO.Plasma
{
    /// <summary>
    /// Drop entry: lifts the body by a measured height, then drives it down at rising speed with
    /// gravity off until it lands or a timeout passes.
    /// </summary>
    public sealed class PlasmaFallingSpawn : PlasmaArrivalState
    {
        /// <summary>
        /// Time the drop is tuned to take: the downward acceleration is chosen so that falling from
        /// rest covers dropHeight in this many seconds.
        /// </summary>
        public const float Duration = 0.95f;
        /// <summary>
        /// Height to rise and fall. On the authority it is the upper limit passed to
        /// MeasureDropHeight unless alreadyRaised is set, and OnSerialize sends it to other peers.
        /// </summary>
        public float dropHeight = 10f;
        /// <summary>
        /// When true, the body is taken to be already at the top: neither the measurement nor the
        /// upward move is done, and dropHeight is used as given.
        /// </summary>
        public bool alreadyRaised;
        private float previousGravity;
        private bool changedGravity;
        /// <summary>
        /// Set on every peer once the motor reports not grounded, so a body that starts the state
        /// on the ground doesn't count as landed straight away.
        /// </summary>
        private bool seenAirborne;
        public bool HasLanded => seenAirborne && characterMotor && characterMotor.isGrounded;

        /// <summary>
        /// Returns how far the body can rise without hitting world geometry, at most maximum. A
        /// sphere of at least 0.25 radius is cast straight up from the core for maximum + 1. With
        /// no hit the full maximum is used; otherwise the result is the hit distance less one unit
        /// of headroom. Example: maximum 10 and a ceiling 6 away give 5, and a ceiling 0.8 away
        /// gives 0.
        /// </summary>
        internal static float MeasureDropHeight(CharacterBody body, float maximum)
        {
            float radius = Mathf.Max(.25f, body.radius);
            Vector3 from = body.corePosition;
            if (!Physics.SphereCast(from, radius, Vector3.up, out RaycastHit hit, maximum + 1f,
                    LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                return maximum;
            }
            return Mathf.Clamp(hit.distance - 1f, 0f, maximum);
        }

        public override void OnEnter()
        {
            base.OnEnter();
            if (NetworkServer.active && characterBody)
            {
                // Server-side cover of 5.2 s, equal to the 1.45 s drop timeout plus
                // PlasmaLanding's 3.75 s.
                characterBody.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, 5.2f);
            }
            if (isAuthority && characterMotor)
            {
                if (!alreadyRaised)
                {
                    dropHeight = MeasureDropHeight(characterBody, dropHeight);
                }
                // Gravity is saved and zeroed so that the velocity FixedUpdate sets alone moves
                // the body. OnExit puts it back only when changedGravity shows it was taken here.
                previousGravity = characterMotor.gravityScale;
                changedGravity = true;
                characterMotor.gravityScale = 0f;
                characterMotor.velocity = Vector3.zero;
                // With under half a unit of room there is no drop to play, so the state goes
                // straight to PlasmaLanding.
                if (dropHeight > .5f)
                {
                    if (!alreadyRaised)
                    {
                        characterMotor.Motor.SetPosition(characterMotor.Motor.TransientPosition + Vector3.up * dropHeight);
                    }
                    // The body is ungrounded for a short time after the move, so the motor doesn't
                    // count it as grounded at the raised spot and end the drop at once.
                    characterMotor.Motor.ForceUnground(.12f);
                }
                else
                {
                    outer.SetNextState(new PlasmaLanding());
                }
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Runs on every peer, not just the authority, so HasLanded can be read on any peer.
            if (characterMotor && !characterMotor.isGrounded)
            {
                seenAirborne = true;
            }
            if (!isAuthority)
            {
                return;
            }
            // Landing needs both seenAirborne and a grounded motor, so grounded start-up frames
            // don't end the drop.
            if (HasLanded)
            {
                outer.SetNextState(new PlasmaLanding());
                return;
            }
            if (characterMotor)
            {
                // Constant acceleration from rest covers 0.5·a·t², so a = 2h/D² reaches the ground
                // at t = Duration. Example: h = 10 gives a ≈ 22.2 and a speed of about 21 at 0.95
                // s.
                float acceleration = 2f * dropHeight / (Duration * Duration);
                // Velocity is set, not added, each tick. The speed stops growing after 1.35 s, so
                // a long fall keeps a bounded speed.
                characterMotor.velocity = Vector3.down * (acceleration * Mathf.Min(fixedAge, 1.35f));
            }
            // Fallback: after 1.45 s the state moves on to landing even if no grounding was seen.
            if (fixedAge >= 1.45f)
            {
                outer.SetNextState(new PlasmaLanding());
            }
        }

        public override void OnExit()
        {
            if (changedGravity && characterMotor)
            {
                characterMotor.gravityScale = previousGravity;
            }
            base.OnExit();
        }

        /// <summary>
        /// Writes dropHeight, then alreadyRaised; OnDeserialize must read them in the same order
        /// and with the same types.
        /// </summary>
        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(dropHeight);
            writer.Write(alreadyRaised);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            dropHeight = reader.ReadSingle();
            alreadyRaised = reader.ReadBoolean();
        }
    }

    /// <summary>
    /// Post-arrival hold: zeroes velocity on entry and, on the authority, returns the Body machine
    /// to its main state once Duration has passed.
    /// </summary>
    public sealed class PlasmaLanding : PlasmaArrivalState
    {
        public const float HoldDuration = 2.1f;
        public const float RiseDuration = 1.65f;
        /// <summary>
        /// Total time before control returns to the main state: HoldDuration plus RiseDuration, so
        /// the rise ends as control returns.
        /// </summary>
        public const float Duration = 3.75f;

        public override void OnEnter()
        {
            base.OnEnter();
            if (isAuthority && characterMotor)
            {
                characterMotor.velocity = Vector3.zero;
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= Duration && isAuthority)
            {
                outer.SetNextStateToMain();
            }
        }
    }

    /// <summary>
    /// Pod component: takes over the camera while its passenger rides, reports descent progress and
    /// touchdown, and on the server ejects the passenger and destroys the pod after landing.
    /// </summary>
    public sealed class PlasmaArrivalPod : MonoBehaviour, ICameraStateProvider
    {
        private VehicleSeat seat;
        private EntityStateMachine machine;
        private Animator animator;
        private SurvivorPodController cinematic;
        /// <summary>
        /// Server-side latch set once the passenger is ejected; from then on, FixedUpdate only
        /// counts down to destroying the pod.
        /// </summary>
        private bool released;
        /// <summary>
        /// Seconds counted toward destroying the pod, either after release or while a landed pod
        /// has no passenger.
        /// </summary>
        private float emptyAge;
        private float fuelCheckTimer;
        private bool seenAirborne;
        /// <summary>
        /// Latched by HasLanded the first time contact is reached; impactTime holds Time.time at
        /// that moment.
        /// </summary>
        private bool impact;
        private float impactTime;
        /// <summary>
        /// Passenger whose bones are cached in focusHip and focusChest; a different passenger
        /// triggers a new bone search.
        /// </summary>
        private CharacterBody trackedBody;
        private Transform focusHip;
        private Transform focusChest;

        /// <summary>
        /// Builds the networked arrival pod prefab from the survivor pod prefab. Returns null for a
        /// missing original and throws when the clone lacks a VehicleSeat or a Travel child, since
        /// the seat rides that bone.
        /// </summary>
        internal static GameObject Create(GameObject original)
        {
            if (!original)
            {
                return null;
            }
            GameObject root = original.InstantiateClone("HRPlasmaArrivalPod", true);
            VehicleSeat vanillaSeat = root.GetComponent<VehicleSeat>();
            ModelLocator locator = root.GetComponent<ModelLocator>();
            ChildLocator childLocator = locator && locator.modelTransform
                ? locator.modelTransform.GetComponent<ChildLocator>()
                : root.GetComponentInChildren<ChildLocator>();
            Transform travelSocket = childLocator ? childLocator.FindChild("Travel") : null;
            if (!vanillaSeat || !travelSocket)
            {
                throw new InvalidOperationException("Plasma arrival needs the survivor pod's Travel bone and VehicleSeat.");
            }
            // Shell and fuel parts are stripped on the prefab here, and again in Awake on every
            // instance.
            HideShell(root);
            SuppressFuelArray(root);
            root.GetComponent<SurvivorPodController>().enabled = false;

            foreach (Animator animation in root.GetComponentsInChildren<Animator>(true))
            {
                // With the renderers hidden, a culling mode tied to visibility could stop the
                // animators. AlwaysAnimate keeps the Travel bone, and the progress read from
                // normalized time, moving.
                animation.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            }

            // The seat socket is a child of the animated Travel bone, so the passenger follows the
            // descent. It starts at the pod root, where the landing point also sits, so the
            // measured height is zero until the animation lifts it.
            Transform seatSocket = new GameObject("PlasmaFlightSeat").transform;
            seatSocket.SetParent(travelSocket, false);
            seatSocket.position = root.transform.position;
            Transform landing = new GameObject("PlasmaLandingPoint").transform;
            landing.SetParent(root.transform, false);

            vanillaSeat.seatPosition = seatSocket;
            // The exit position is the pod root, the ground reference that HasLanded measures the
            // seat height against.
            vanillaSeat.exitPosition = landing;
            vanillaSeat.hidePassenger = false;
            vanillaSeat.disableInteraction = true;
            vanillaSeat.shouldProximityHighlight = false;
            // With the passenger motor off, only the pod moves the rider; with zero exit velocity,
            // ejection leaves the rider standing rather than thrown.
            vanillaSeat.disablePassengerMotor = true;
            vanillaSeat.smoothPassengerPosition = true;
            vanillaSeat.inheritRotation = false;
            vanillaSeat.isEquipmentActivationAllowed = false;
            vanillaSeat.isKeyItemActivationAllowed = false;
            vanillaSeat.shouldSetIdle = false;
            vanillaSeat.exitVelocityFraction = 0f;
            vanillaSeat.additionalExitVelocity = Vector3.zero;
            // A seated passenger's Body machine runs PlasmaPodSeated for the ride.
            vanillaSeat.passengerState = new SerializableEntityStateType(typeof(PlasmaPodSeated));

            root.AddComponent<PlasmaArrivalPod>();
            return root;
        }

        /// <summary>
        /// Caches the seat, the machine and the animator used by Progress and HasLanded. The
        /// animator comes from the model when a ModelLocator has one, otherwise from any child.
        /// </summary>
        private void Awake()
        {
            seat = GetComponent<VehicleSeat>();
            machine = GetComponent<EntityStateMachine>();
            cinematic = GetComponent<SurvivorPodController>();
            if (cinematic)
            {
                cinematic.enabled = false;
            }
            ModelLocator locator = GetComponent<ModelLocator>();
            animator = locator && locator.modelTransform
                ? locator.modelTransform.GetComponent<Animator>()
                : GetComponentInChildren<Animator>();
            HideShell(gameObject);
            SuppressFuelArray(gameObject);
            if (seat)
            {
                // Unsubscribed in OnDestroy.
                seat.onPassengerExit += PassengerExit;
            }
        }

        /// <summary>
        /// On leaving the seat, cameras are handed back first. Then, only for a living passenger
        /// this peer controls, its Body machine is sent to PlasmaLanding.
        /// </summary>
        private void PassengerExit(GameObject passenger)
        {
            ReleaseCameras();
            CharacterBody body = passenger ? passenger.GetComponent<CharacterBody>() : null;
            if (!body || !body.hasEffectiveAuthority || !body.healthComponent || !body.healthComponent.alive)
            {
                return;
            }
            EntityStateMachine bodyMachine = EntityStateMachine.FindByCustomName(passenger, "Body");
            if (bodyMachine)
            {
                bodyMachine.SetNextState(new PlasmaLanding());
            }
        }

        private void OnDestroy()
        {
            ReleaseCameras();
            if (seat)
            {
                seat.onPassengerExit -= PassengerExit;
            }
        }

        private void OnDisable()
        {
            ReleaseCameras();
        }

        private void ReleaseCameras()
        {
            foreach (CameraRigController camera in CameraRigController.readOnlyInstancesList)
            {
                if (camera && camera.IsOverrideCam(this))
                {
                    camera.SetOverrideCam(null, .45f);
                }
            }
        }

        /// <summary>
        /// Each frame, claims every rig a local user has aimed at the current passenger, blending
        /// in over 0.1 s. Any other rig it holds is handed back over 0.45 s, so an empty seat frees
        /// every camera.
        /// </summary>
        private void Update()
        {
            CharacterBody passenger = seat ? seat.currentPassengerBody : null;
            foreach (CameraRigController camera in CameraRigController.readOnlyInstancesList)
            {
                if (!camera)
                {
                    continue;
                }
                if (passenger && camera.localUserViewer != null && camera.target == passenger.gameObject)
                {
                    if (!camera.IsOverrideCam(this))
                    {
                        camera.SetOverrideCam(this, .1f);
                    }
                }
                else if (camera.IsOverrideCam(this))
                {
                    camera.SetOverrideCam(null, .45f);
                }
            }
        }

        /// <summary>
        /// Places the camera at the pivot plus an offset in the pod's rotated frame, looking back
        /// at the pivot. The field of view widens from 52 to 60 as progress eases from 0 to 1.
        /// </summary>
        public void GetCameraState(CameraRigController rig, ref CameraState state)
        {
            // Without a seat socket, the rig's current state is handed back unchanged.
            if (!seat || !seat.seatPosition)
            {
                state = rig.currentCameraState;
                return;
            }
            float t = Mathf.SmoothStep(0f, 1f, Progress);
            Vector3 pivot = PassengerFocus();
            Vector3 cameraOffset = transform.rotation * CameraOffset(Progress);
            // A 0.2 sphere cast from the pivot toward the camera pulls the camera in front of any
            // wall, keeping 0.15 of clearance and at least 0.3 from the pivot. Example: an offset
            // of 4 that hits at 2 becomes 1.85.
            if (Physics.SphereCast(pivot, .2f, cameraOffset.normalized, out RaycastHit hit,
                cameraOffset.magnitude, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                cameraOffset = cameraOffset.normalized * Mathf.Max(.3f, hit.distance - .15f);
            }

            state = new CameraState
            {
                position = pivot + cameraOffset,
                rotation = Quaternion.LookRotation(-cameraOffset, Vector3.up),
                fov = Mathf.Lerp(52f, 60f, t)
            };
        }

        /// <summary>
        /// SmoothStep eases the move between the two offsets; at progress 0.5 the result is the
        /// midpoint (2.1, 2.4, -5.5).
        /// </summary>
        internal static Vector3 CameraOffset(float progress)
        {
            // Authored in the pod's local plane so the angle follows its roll:
            // behind, above, and slightly to the side rather than straight up.
            Vector3 start = new Vector3(1.2f, 1.8f, -3.6f);
            Vector3 finish = new Vector3(3.0f, 3f, -7.4f);
            return Vector3.Lerp(start, finish, Mathf.SmoothStep(0f, 1f, progress));
        }

        /// <summary>
        /// Finds the point the camera aims at. Bones are searched only when the passenger changes,
        /// and if several bones share a name the last one found wins.
        /// </summary>
        private Vector3 PassengerFocus()
        {
            CharacterBody body = seat.currentPassengerBody;
            if (body != trackedBody)
            {
                trackedBody = body;
                focusHip = null;
                focusChest = null;
                PlasmaGameplayPose pose = body ? body.GetComponentInChildren<PlasmaGameplayPose>() : null;
                if (pose && pose.visual)
                {
                    foreach (Transform bone in pose.visual.GetComponentsInChildren<Transform>(true))
                    {
                        if (bone.name == "hip")
                        {
                            focusHip = bone;
                        }
                        if (bone.name == "upperchest")
                        {
                            focusChest = bone;
                        }
                    }
                }
            }
            if (body && focusHip)
            {
                // A torso focus, not the origin joint, keeps the whole character in the frame.
                return focusChest ? Vector3.Lerp(focusHip.position, focusChest.position, .35f) : focusHip.position;
            }
            // Fallback pivot: 0.9 above the seat socket.
            return seat.seatPosition.position + Vector3.up * .9f;
        }

        /// <summary>
        /// Look and control stay locked while the pod owns a camera; the HUD stays on.
        /// </summary>
        public bool IsUserLookAllowed(CameraRigController rig) => false;
        public bool IsUserControlAllowed(CameraRigController rig) => false;
        public bool IsHudAllowed(CameraRigController rig) => true;
        /// <summary>
        /// Case-insensitive substring match, so any name containing it counts, clone suffixes
        /// included.
        /// </summary>
        private static bool IsFuel(string name) =>
            !string.IsNullOrEmpty(name) && name.IndexOf("QuestVolatileBattery", StringComparison.OrdinalIgnoreCase) >= 0;

        private static bool IsPodAttachment(string name) =>
            IsFuel(name) || (!string.IsNullOrEmpty(name) && name.IndexOf("SurvivorPodBatteryPanel", StringComparison.OrdinalIgnoreCase) >= 0);

        /// <summary>
        /// Stops the pod's fuel and battery-panel parts from appearing. Spawners for them are
        /// disabled and lose their prefab, battery attachment points are deactivated, and fuel
        /// pickups are hidden. On the server, a fuel pickup that carries a NetworkIdentity is also
        /// destroyed across the network. Spawners already stripped no longer match on later calls.
        /// </summary>
        private static void SuppressFuelArray(GameObject root)
        {
            foreach (InstantiatePrefabBehavior behavior in root.GetComponentsInChildren<InstantiatePrefabBehavior>(true))
            {
                if (behavior.prefab && IsPodAttachment(behavior.prefab.name))
                {
                    behavior.instantiateOnStart = false;
                    behavior.enabled = false;
                    behavior.prefab = null;
                }
            }
            foreach (PrefabSpawner spawner in root.GetComponentsInChildren<PrefabSpawner>(true))
            {
                if (spawner.prefabToSpawn && IsPodAttachment(spawner.prefabToSpawn.name))
                {
                    spawner.spawnOnStart = false;
                    spawner.enabled = false;
                    spawner.prefabToSpawn = null;
                }
            }
            foreach (ChildLocator locator in root.GetComponentsInChildren<ChildLocator>(true))
            {
                Transform attachment = locator.FindChild("BatteryAttachmentPoint");
                if (attachment)
                {
                    attachment.gameObject.SetActive(false);
                }
            }
            foreach (GenericPickupController pickup in root.GetComponentsInChildren<GenericPickupController>(true))
            {
                if (IsFuel(pickup.name))
                {
                    pickup.enabled = false;
                    pickup.gameObject.SetActive(false);
                    if (NetworkServer.active && pickup.GetComponent<NetworkIdentity>())
                    {
                        NetworkServer.Destroy(pickup.gameObject);
                    }
                }
            }
        }

        /// <summary>
        /// Hides the pod's mesh and skinned renderers, sparing any under a CharacterBody so a
        /// passenger stays visible. Meshes are cleared too, so a re-enabled renderer has nothing to
        /// draw.
        /// </summary>
        private static void HideShell(GameObject root)
        {
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                if ((renderer is MeshRenderer || renderer is SkinnedMeshRenderer) &&
                    !renderer.GetComponentInParent<CharacterBody>())
                {
                    renderer.forceRenderingOff = true;
                    renderer.enabled = false;
                    if (renderer is SkinnedMeshRenderer skinned)
                    {
                        skinned.sharedMesh = null;
                    }
                    MeshFilter filter = renderer.GetComponent<MeshFilter>();
                    if (filter)
                    {
                        filter.sharedMesh = null;
                    }
                }
            }
        }

        /// <summary>
        /// Descent progress in 0..1. It is 1 once the pod machine has left SurvivorPod.Descent;
        /// otherwise it is the layer-0 normalized animation time, or 0 with no animator.
        /// </summary>
        public float Progress
        {
            get
            {
                if (machine && !(machine.state is SurvivorPod.Descent))
                {
                    return 1f;
                }
                return animator ? Mathf.Clamp01(animator.GetCurrentAnimatorStateInfo(0).normalizedTime) : 0f;
            }
        }

        /// <summary>
        /// Touchdown test on the seat's height above the landing point. A height over 0.75 arms
        /// seenAirborne; after that, a height at or below 0.2 counts, and the Landed state counts
        /// at any time. Example: 0.1 before arming gives false, 2.0 arms, then 0.15 gives true.
        /// </summary>
        internal static bool ContactReached(float height, bool landedState, ref bool seenAirborne)
        {
            if (height > .75f)
            {
                // A dedicated server can validly receive the first client height
                // below the tether. Upward flight proves the authored descent has
                // begun, after which low height is a real landing, not startup.
                seenAirborne = true;
            }
            return landedState || (seenAirborne && height <= .2f);
        }

        /// <summary>
        /// The getter has side effects. The first true result latches impact and records
        /// impactTime, so later reads stay true and GroundedAge counts from that moment.
        /// </summary>
        public bool HasLanded
        {
            get
            {
                if (impact)
                {
                    return true;
                }
                if (!seat || !seat.seatPosition || !seat.exitPosition)
                {
                    return false;
                }
                // The height is the seat socket's vertical offset from the landing point, measured
                // along world up.
                bool reached = ContactReached(Vector3.Dot(
                        seat.seatPosition.position - seat.exitPosition.position, Vector3.up),
                    machine && machine.state is SurvivorPod.Landed, ref seenAirborne);
                if (reached)
                {
                    impact = true;
                    impactTime = Time.time;
                }
                return impact;
            }
        }

        // Locomotion and wobble begin on the visible touchdown frame.
        public float GroundedAge => HasLanded ? Mathf.Max(0f, Time.time - impactTime) : 0f;
        /// <summary>
        /// Ground reference for the passenger: the landing point, or the pod root when the seat has
        /// none.
        /// </summary>
        public Vector3 GroundPosition =>
            seat && seat.exitPosition ? seat.exitPosition.position : transform.position;

        /// <summary>
        /// Fuel suppression runs on all peers every 0.25 s. The rest runs only on the server: wait
        /// for landing, eject, then destroy.
        /// </summary>
        private void FixedUpdate()
        {
            fuelCheckTimer -= Time.fixedDeltaTime;
            if (fuelCheckTimer <= 0f)
            {
                // GenericPickupController Start can run after the first clone
                // frame, so no-fuel recovery remains suppressed on a timer too.
                SuppressFuelArray(gameObject);
                fuelCheckTimer = .25f;
            }
            if (!NetworkServer.active)
            {
                return;
            }
            // After release, the pod lingers for 1 s and is then destroyed across the network.
            if (released)
            {
                emptyAge += Time.fixedDeltaTime;
                if (emptyAge > 1f)
                {
                    NetworkServer.Destroy(gameObject);
                }
                return;
            }
            if (!seat || !machine)
            {
                return;
            }
            if (HasLanded)
            {
                // A pod that lands empty is removed after 2 s.
                if (!seat.currentPassengerBody)
                {
                    emptyAge += Time.fixedDeltaTime;
                    if (emptyAge > 2f)
                    {
                        NetworkServer.Destroy(gameObject);
                    }
                    return;
                }
                // Ejecting raises onPassengerExit, which sends the passenger into PlasmaLanding.
                // The colliders are then disabled, so the lingering pod no longer collides with
                // anything.
                seat.EjectPassenger();
                foreach (Collider collider in GetComponentsInChildren<Collider>())
                {
                    collider.enabled = false;
                }
                released = true;
            }
        }
    }

    /// <summary>
    /// Passenger state while riding the pod. It exposes the pod's progress, touchdown and ground
    /// point, with fallbacks when no pod is found, keeps the rider protected and unable to fire,
    /// and moves on to PlasmaLanding once off the seat.
    /// </summary>
    public sealed class PlasmaPodSeated : GenericCharacterVehicleSeated
    {
        private PlasmaArrivalPod pod;
        private float protectionTimer;
        private bool wasIgnoreFall;
        public float Elapsed => age;
        /// <summary>
        /// Without a pod, progress is the state's age over 4 s, clamped; for example, 2 s gives
        /// 0.5.
        /// </summary>
        public float Progress => pod ? pod.Progress : Mathf.Clamp01(age / 4f);
        public bool HasLanded => pod && pod.HasLanded;
        public float GroundedAge => pod ? pod.GroundedAge : 0f;
        public Vector3 GroundPosition => pod ? pod.GroundPosition : characterBody.footPosition;

        public override void OnEnter()
        {
            base.OnEnter();
            if (isAuthority)
            {
                PlasmaSpawnGate.MarkArrived(characterBody);
            }
            if (vehicleSeat)
            {
                pod = vehicleSeat.GetComponent<PlasmaArrivalPod>();
            }
            if (characterBody)
            {
                // The flag's prior value is kept, so OnExit clears it only if this state set it.
                wasIgnoreFall = (characterBody.bodyFlags & CharacterBody.BodyFlags.IgnoreFallDamage) != 0;
                characterBody.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;
            }
            LockWeapon();
        }

        /// <summary>
        /// Authority only: interrupts the Weapon machine with PlasmaArrivalWeaponLock at Vehicle
        /// priority. The interrupt is skipped when that lock is already running, so it isn't
        /// restarted every tick.
        /// </summary>
        private void LockWeapon()
        {
            if (!isAuthority)
            {
                return;
            }
            EntityStateMachine weaponMachine = EntityStateMachine.FindByCustomName(gameObject, "Weapon");
            if (weaponMachine && !(weaponMachine.state is PlasmaArrivalWeaponLock))
            {
                weaponMachine.SetInterruptState(new PlasmaArrivalWeaponLock(), InterruptPriority.Vehicle);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            LockWeapon();
            // The pod is looked up again through currentVehicle when OnEnter found no seat.
            if (!pod && characterBody && characterBody.currentVehicle)
            {
                pod = characterBody.currentVehicle.GetComponent<PlasmaArrivalPod>();
            }
            if (isAuthority)
            {
                PlasmaSpawnGate.MarkArrived(characterBody);
            }
            // The timer starts at 0, so the first server tick grants cover. Each 0.5 s buff is
            // renewed every 0.4 s, giving 0.1 s of overlap.
            protectionTimer -= Time.fixedDeltaTime;
            if (NetworkServer.active && characterBody && protectionTimer <= 0f)
            {
                characterBody.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, .5f);
                protectionTimer = .4f;
            }
            // After a 0.3 s grace period, losing the vehicle moves the authority on to
            // PlasmaLanding.
            if (isAuthority && fixedAge > .3f && characterBody && !characterBody.currentVehicle)
            {
                outer.SetNextState(new PlasmaLanding());
            }
        }

        public override void OnExit()
        {
            // Fall immunity is removed only when it wasn't on before entry.
            if (characterBody && !wasIgnoreFall)
            {
                characterBody.bodyFlags &= ~CharacterBody.BodyFlags.IgnoreFallDamage;
            }
            // For a living body this peer controls, arms a PlasmaArrivalRecovery, reusing one
            // already present, to confirm the landing after the seat is gone.
            if (isAuthority && characterBody && characterBody.healthComponent && characterBody.healthComponent.alive)
            {
                PlasmaArrivalRecovery recovery = gameObject.GetComponent<PlasmaArrivalRecovery>();
                if (!recovery)
                {
                    recovery = gameObject.AddComponent<PlasmaArrivalRecovery>();
                }
                recovery.pending = true;
            }
            base.OnExit();
        }
    }

    // VehicleSeat clears currentVehicle before the exiting state has necessarily
    // finished this frame. Later SurvivorPod.Descent probes can also overwrite a
    // landing state. Retry briefly until Body, rather than Seated, owns the actor.
    public sealed class PlasmaArrivalRecovery : MonoBehaviour
    {
        /// <summary>
        /// Set by PlasmaPodSeated.OnExit; while it is false, FixedUpdate does nothing and the
        /// component stays.
        /// </summary>
        public bool pending;
        private float elapsed;

        /// <summary>
        /// A dead or missing body removes the component, and while the body is still in a vehicle
        /// it waits without counting time. Once the body is off, elapsed grows each tick. As soon
        /// as the authority's Body machine has left PlasmaPodSeated, it starts PlasmaLanding unless
        /// an arrival state already runs, then removes itself; after 2 s without that, it gives up.
        /// </summary>
        private void FixedUpdate()
        {
            if (!pending)
            {
                return;
            }
            CharacterBody body = GetComponent<CharacterBody>();
            if (!body || !body.healthComponent || !body.healthComponent.alive)
            {
                UnityEngine.Object.Destroy(this);
                return;
            }
            if (body.currentVehicle)
            {
                return;
            }
            elapsed += Time.fixedDeltaTime;
            EntityStateMachine bodyMachine = EntityStateMachine.FindByCustomName(gameObject, "Body");
            if (body.hasEffectiveAuthority && bodyMachine && !(bodyMachine.state is PlasmaPodSeated))
            {
                pending = false;
                // PlasmaFallingSpawn and PlasmaLanding both derive from PlasmaArrivalState, so a
                // landing already started by PassengerExit isn't restarted.
                if (!(bodyMachine.state is PlasmaArrivalState))
                {
                    bodyMachine.SetInterruptState(new PlasmaLanding(), InterruptPriority.Vehicle);
                }
                UnityEngine.Object.Destroy(this);
            }
            else if (elapsed > 2f)
            {
                UnityEngine.Object.Destroy(this);
            }
        }
    }
}
