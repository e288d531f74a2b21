/*
 * Plays a scripted lobby entrance on a character model and provides a cached portrait sprite.
 * Configure records every descendant's local pose; each LateUpdate restores that pose and then
 * layers a walk-in, a confused look-around and a guarded idle on top, all timed by one clock. The
 * first frame that has bones builds name lookups, neutral rotations and hand frames, and the
 * camera is located once to fix the facing and the walk's start offset. Legs and arms use a
 * two-bone solver, upper-body bones are smoothed between frames, and face blend shapes follow the
 * same timeline. The portrait helper crops an embedded image to its opaque pixels and pads it
 * square.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace GALVARO.Plasma
{
    /// <summary>
    /// The high execution order makes this LateUpdate run after scripts with lower order values, so
    /// the pose set here is applied over theirs each frame.
    /// </summary>
    [DefaultExecutionOrder(20010)]
    public sealed class PlasmaLobbyAnimation : MonoBehaviour
    {
        /// <summary>
        /// One recorded local transform of a descendant of the model, written back every frame so
        /// the deltas below never accumulate.
        /// </summary>
        [Serializable]
        public struct RestBone
        {
            public Transform bone;
            public Vector3 position;
            public Quaternion rotation;
        }

        public Transform visual;
        public RestBone[] rest;
        /// <summary>
        /// Local position captured by Configure; the walk offset and the camera direction are both
        /// measured from this point.
        /// </summary>
        public Vector3 basePosition;
        public Quaternion baseRotation;

        /// <summary>
        /// Key times in seconds, paired index for index with lookAngles; the last key at 5 seconds
        /// is where the walk ends and lookWeight starts rising.
        /// </summary>
        private static readonly float[] lookTimes = { 0f, .7f, 1.65f, 2.6f, 3.55f, 4.35f, 5f };
        /// <summary>
        /// Head offsets in degrees: y turns about the up axis, x about the body's right axis, z
        /// about its forward axis.
        /// </summary>
        private static readonly Vector3[] lookAngles =
        {
            new Vector3(-3, -12, -2),
            new Vector3(-2, -34, -5),
            new Vector3(2, 29, 4),
            new Vector3(4, 16, 1),
            new Vector3(-3, -25, -3),
            new Vector3(-2, 8, 2),
            Vector3.zero
        };
        /// <summary>
        /// Bone lookup by name; if two descendants share a name, the later one in rest wins.
        /// </summary>
        private readonly Dictionary<string, Transform> bones = new Dictionary<string, Transform>();
        /// <summary>
        /// Each bone's rotation relative to the model's world rotation at the time Initialize runs,
        /// used to set the foot orientation independently of the leg chain.
        /// </summary>
        private readonly Dictionary<Transform, Quaternion> neutral = new Dictionary<Transform, Quaternion>();
        /// <summary>
        /// Per side, a hand-local rotation whose forward points at the middle (or index) finger and
        /// whose up points toward the thumb; Arm multiplies by its inverse to map a wanted world
        /// frame onto the hand.
        /// </summary>
        private readonly Dictionary<string, Quaternion> handFrames = new Dictionary<string, Quaternion>();
        /// <summary>
        /// Smoothed local rotation of each upper-body bone from the previous frame.
        /// </summary>
        private readonly Dictionary<Transform, Quaternion> previousUpperPose = new Dictionary<Transform, Quaternion>();
        private SkinnedMeshRenderer[] face;
        private float age;
        private bool cameraReady;
        /// <summary>
        /// Parent-space rotation looking horizontally from the base position toward the camera.
        /// </summary>
        private Quaternion facing;
        /// <summary>
        /// Parent-space offset from the base position where the walk starts; it shrinks to zero as
        /// travel reaches 1.
        /// </summary>
        private Vector3 entrance;

        /// <summary>
        /// Restarts the timeline and the camera search; bones and neutral are kept, so Initialize
        /// does not run again after re-enabling.
        /// </summary>
        private void OnEnable()
        {
            age = 0;
            cameraReady = false;
            previousUpperPose.Clear();
            face = null;
        }

        /// <summary>
        /// Must run before the animation can play, since LateUpdate does nothing while rest is
        /// empty; inactive children are included and the model itself is left out.
        /// </summary>
        public void Configure(Transform model)
        {
            visual = model;
            basePosition = model.localPosition;
            baseRotation = model.localRotation;
            rest = model.GetComponentsInChildren<Transform>(true).Where(t => t != model).Select(t => new RestBone
            {
                bone = t,
                position = t.localPosition,
                rotation = t.localRotation
            }).ToArray();
        }

        /// <summary>
        /// Returns null for a missing name, which lets callers chain a fallback with ?? and skip
        /// work with Unity's boolean check.
        /// </summary>
        private Transform Bone(string name)
        {
            bones.TryGetValue(name, out Transform value);
            return value;
        }

        private void Initialize()
        {
            foreach (RestBone entry in rest)
            {
                if (!entry.bone) continue;
                bones[entry.bone.name] = entry.bone;
                neutral[entry.bone] = Quaternion.Inverse(visual.rotation) * entry.bone.rotation;
            }

            foreach (string side in new[] { "R", "L" })
            {
                // The middle finger is preferred and the index finger is the fallback for the
                // hand's pointing direction.
                Transform hand = Bone("hand." + side), finger = Bone("fingermiddle.01." + side) ?? Bone("fingerindex.01." + side), thumb = Bone("thumb.01." + side);
                if (!hand || !finger || !thumb) continue;
                Vector3 forward = hand.InverseTransformDirection(finger.position - hand.position).normalized;
                Vector3 rawUp = hand.InverseTransformDirection(thumb.position - hand.position);
                // Projecting the thumb direction off the finger axis gives an up vector
                // perpendicular to forward; if they are nearly parallel no frame is stored and Arm
                // leaves that hand's rotation alone.
                Vector3 up = Vector3.ProjectOnPlane(rawUp, forward);
                if (up.sqrMagnitude > .000001f) handFrames[side] = Quaternion.LookRotation(forward, up.normalized);
            }
            RefreshFace();
        }

        /// <summary>
        /// Keeps only renderers named with the Body_ prefix whose mesh has the confused-eyes blend
        /// shape, including inactive ones.
        /// </summary>
        private void RefreshFace()
        {
            face = visual.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                .Where(r => r.sharedMesh &&
                    r.name.StartsWith("Body_") &&
                    r.sharedMesh.GetBlendShapeIndex("EyesReplace_o") >= 0)
                .ToArray();
        }

        private void LateUpdate()
        {
            if (!visual || rest == null || rest.Length == 0) return;
            if (bones.Count == 0)
                Initialize();
            // Rebuilds the renderer list when it is empty or any renderer in it has been
            // destroyed.
            if (face == null || face.Length == 0 || face.Any(r => !r))
                RefreshFace();
            // Resetting to the rest pose first is what makes every later rotation a fresh offset
            // rather than a growing one.
            foreach (RestBone entry in rest)
            {
                if (!entry.bone) continue;
                entry.bone.localPosition = entry.position;
                entry.bone.localRotation = entry.rotation;
            }

            // Until a camera is found the model stays at rest and age does not advance, so the
            // entrance always starts from time zero.
            if (!cameraReady)
            {
                CameraRigController rig = CameraRigController.readOnlyInstancesList
                    .FirstOrDefault(r => r && r.sceneCam && r.sceneCam.enabled);
                Camera camera = rig ? rig.sceneCam : Camera.main;
                // Fallback: the enabled perspective game camera with the highest depth whose
                // culling mask includes the model's layer.
                if (!camera || !camera.enabled || camera.orthographic)
                    camera = Camera.allCameras
                        .Where(c => c.enabled && !c.orthographic &&
                            c.cameraType == CameraType.Game &&
                            (c.cullingMask & (1 << visual.gameObject.layer)) != 0)
                        .OrderByDescending(c => c.depth)
                        .FirstOrDefault();
                if (!camera) return;
                Vector3 direction = camera.transform.position - visual.parent.TransformPoint(basePosition);
                direction.y = 0;
                // Waits when the camera is within 0.1 units horizontally, where the direction
                // would be unreliable.
                if (direction.sqrMagnitude < .01f) return;
                facing = Quaternion.Inverse(visual.parent.rotation) * Quaternion.LookRotation(direction.normalized, Vector3.up);
                Vector3 camRight = Vector3.Cross(Vector3.up, direction.normalized);
                // Start point is 2.1 units along Cross(up, direction) and 1.5 units farther from
                // the camera, about 2.58 units away, converted to parent space.
                entrance = visual.parent.InverseTransformVector(camRight * 2.1f - direction.normalized * 1.5f);
                cameraReady = true;
            }

            age += Time.deltaTime;
            // The walk covers the first 5 seconds; walkWeight fades from 4.6 to 5 seconds,
            // lookWeight rises from 5 to 5.95, and the idle loop then repeats every 1.1 seconds.
            float travel = Travel(Mathf.Clamp01(age / 5f));
            float lookWeight = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((age - 5f) / .95f));
            float walkWeight = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((age - 4.6f) / .4f));
            Quaternion entryRotation = Quaternion.LookRotation(-entrance.normalized, Vector3.up);
            float idleTime = Mathf.Max(0, age - 5f - .95f), idlePhase = Mathf.Repeat(idleTime / 1.1f, 1f), phase = idlePhase * 2f * Mathf.PI;
            // air is zero outside idle phases 0.25 to 0.75 and peaks at 1 at phase 0.5; at phase
            // 0.375 it is sin(pi/4) squared, 0.5.
            float air = Mathf.Sin(Mathf.PI * Mathf.Clamp01((idlePhase - .25f) / .5f)); air *= air;
            // The hop adds at most 0.008 × 1.3, about 0.0104 world units, and only once lookWeight
            // is up.
            visual.localPosition = basePosition + entrance * (1f - travel) + visual.parent.InverseTransformVector(Vector3.up * (air * .008f * lookWeight * 1.3f));
            // Turns from the walking direction to 32° past the camera facing, blending from 4.6 to
            // 5.95 seconds.
            visual.localRotation = Quaternion.Slerp(entryRotation, facing * Quaternion.Euler(0, 32, 0), Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((age - 5f + .4f) / 1.35f)));
            Vector3 pelvisUp = Vector3.up, rotationAxis = visual.right, facingAxis = visual.forward;
            Transform footRight = Bone("foot.R"), footLeft = Bone("foot.L");
            // Foot rest positions are read after the model has moved but before the hip drops, so
            // they serve as planted targets for the leg solver.
            Vector3 baseRight = footRight ? footRight.position : Vector3.zero, baseLeft = footLeft ? footLeft.position : Vector3.zero;
            // One full cycle per 1.118 world units walked; the 2.58-unit entrance gives about 2.31
            // cycles.
            float cycle = travel * visual.parent.TransformVector(entrance).magnitude / 1.118f * 2f * Mathf.PI;
            // Walking lowers the hip about 0.07 with a bob; the idle crouch is 0.045 plus a 0.009
            // bounce, both scaled by 1.3.
            float hipMotion = (walkWeight * WalkHip(cycle) + lookWeight * (-.045f - .009f * Mathf.Cos(phase))) * 1.3f;
            Transform hip = Bone("hip");
            if (hip)
            {
                hip.position += pelvisUp * hipMotion;
                hip.rotation = Quaternion.AngleAxis(lookWeight * Mathf.Sin(phase) * .65f, facingAxis) *
                    Quaternion.AngleAxis(walkWeight * Mathf.Sin(cycle) * 2.5f +
                        lookWeight * Mathf.Sin(phase) * .45f, pelvisUp) * hip.rotation;
            }
            // The scripted look fades out as the idle pose takes over.
            Vector3 look = ConfusedLook(age) * (1f - lookWeight);
            Transform chest = Bone("upperchest");
            if (chest)
                chest.rotation = Quaternion.AngleAxis(
                    lookWeight * 5f + walkWeight * 2f, rotationAxis) *
                    Quaternion.AngleAxis(-walkWeight * Mathf.Sin(cycle) * 4f + look.y * .08f, pelvisUp) * chest.rotation;
            Transform head = Bone("head");
            if (head)
                head.rotation = Quaternion.AngleAxis(look.y - lookWeight * 5f - walkWeight * Mathf.Sin(cycle) * 1.5f, pelvisUp) *
                    Quaternion.AngleAxis(look.x, rotationAxis) * Quaternion.AngleAxis(look.z, facingAxis) * head.rotation;
            Leg("R", 1f, cycle, walkWeight, lookWeight, idlePhase, air, baseRight);
            // The left leg runs half a cycle behind the right, so one foot swings while the other
            // is planted.
            Leg("L", -1f, cycle + Mathf.PI, walkWeight, lookWeight, idlePhase, air, baseLeft);
            if (chest)
            {
                // Guard targets are asymmetric: the right hand is low and forward, the left higher
                // and closer, both taken from the already rotated chest.
                Arm("R", 1f, chest.position + (visual.right * .23f - pelvisUp * .045f + visual.forward * .28f) * 1.3f, lookWeight, cycle, walkWeight, Mathf.Sin(phase));
                Arm("L", -1f, chest.position + (-visual.right * .17f + pelvisUp * .235f + visual.forward * .2f) * 1.3f, lookWeight, cycle + Mathf.PI, walkWeight, Mathf.Sin(phase));
            }
            // Frame-rate independent smoothing with a 0.055-second time constant; at 60 fps this
            // is 1 - e^(-0.303), about 0.26.
            float poseBlend = 1f - Mathf.Exp(-Time.deltaTime / .055f);
            foreach (RestBone entry in rest)
                if (entry.bone && SmoothUpperBone(entry.bone.name))
                {
                    // With no stored pose, as on the first frame after enabling, the bone keeps
                    // its raw pose.
                    if (previousUpperPose.TryGetValue(entry.bone, out Quaternion previousPose))
                        entry.bone.localRotation = Quaternion.Slerp(previousPose, entry.bone.localRotation, poseBlend);
                    previousUpperPose[entry.bone] = entry.bone.localRotation;
                }
            foreach (SkinnedMeshRenderer renderer in face)
            {
                int confused = renderer.sharedMesh.GetBlendShapeIndex("EyesReplace_o");
                // Confused eyes go from full at the start to off once lookWeight reaches 1.
                renderer.SetBlendShapeWeight(confused, 100f * (1f - lookWeight));
                int blink = renderer.sharedMesh.GetBlendShapeIndex("Eyes_Blink");
                if (blink >= 0)
                    renderer.SetBlendShapeWeight(blink,
                        lookWeight * Blink(idleTime));
            }
        }

        /// <summary>
        /// Smoothstep interpolation between keys; at time 1.175, halfway between 0.7 and 1.65, the
        /// result is the midpoint (0, -2.5, -0.5). Past 5 seconds it is zero.
        /// </summary>
        internal static Vector3 ConfusedLook(float time)
        {
            if (time <= 0) return lookAngles[0];
            for (int i = 1; i < lookTimes.Length; i++)
                if (time < lookTimes[i])
                    return Vector3.Lerp(lookAngles[i - 1], lookAngles[i],
                        Mathf.SmoothStep(0f, 1f,
                            (time - lookTimes[i - 1]) /
                            (lookTimes[i] - lookTimes[i - 1])));
            return Vector3.zero;
        }

        /// <summary>
        /// Returns a 0 to 100 weight: every 3.6 seconds the eyes close over 0.075 seconds, fully
        /// shut 0.9 seconds in, then reopen over 0.14 seconds; at 0.8625 the weight is 50.
        /// </summary>
        internal static float Blink(float idleTime)
        {
            float phase = Mathf.Repeat(idleTime, 3.6f) - .9f;
            if (phase < -.075f || phase > .14f) return 0f;
            return phase < 0f
                ? 100f * Mathf.SmoothStep(0f, 1f, (phase + .075f) / .075f)
                : 100f * (1f - Mathf.SmoothStep(0f, 1f, phase / .14f));
        }

        /// <summary>
        /// Ease-in over the first 18% and a mirrored ease-out over the last 18%, with a linear
        /// middle. At t = 0.18 both pieces give 0.09 / 0.82, about 0.11, so the curve is
        /// continuous.
        /// </summary>
        internal static float Travel(float t)
        {
            if (t < .18f)
            {
                float u = t / .18f;
                // The quartic term makes the slope at u = 1 equal 1/0.82, the linear part's slope,
                // so speed does not jump at the join.
                return (u * u * u - .5f * u * u * u * u) * .18f / .82f;
            }
            // Point symmetry about (0.5, 0.5) reuses the ease-in as the ease-out, so Travel(1) is
            // 1 - Travel(0) = 1.
            if (t > .82f) return 1f - Travel(1f - t);
            return (t - .09f) / .82f;
        }

        /// <summary>
        /// Returns the foot's forward (x) and lift (y) offset before the 1.3 scale: for 60% of the
        /// cycle it slides from 0.25 to -0.25, then swings back.
        /// </summary>
        internal static Vector2 WalkFoot(float cycle)
        {
            float phase = Mathf.Repeat(cycle / (Mathf.PI * 2f), 1f);
            if (phase < .6f)
                return new Vector2(Mathf.Lerp(.25f, -.25f, phase / .6f), 0f);

            float swing = (phase - .6f) / .4f;
            float height = Mathf.Sin(Mathf.PI * swing);
            float blend = swing * swing, smoothSwing = blend * swing * (10f - 15f * swing + 6f * blend);
            // The swing starts at -0.25 and ends at 0.25; its starting speed, -1/3 per swing unit,
            // equals the stance speed of -0.833 per cycle, so the foot does not jerk. Lift peaks
            // at 0.075 mid-swing.
            return new Vector2(-.25f - swing / 3f + 5f / 6f * smoothSwing,
                .075f * height * height * height * height);
        }

        /// <summary>
        /// guard and phase receive lookWeight and the idle phase; in guard the right foot steps
        /// 0.11 forward and the left 0.11 back, spread 0.065 sideways, all times 1.3.
        /// </summary>
        private void Leg(string side, float sign, float cycle, float walk, float guard,
            float phase, float air, Vector3 baseFoot)
        {
            Transform thigh = Bone("thigh." + side), shin = Bone("shin." + side), foot = Bone("foot." + side);
            if (!thigh || !shin || !foot) return;
            Vector2 step = WalkFoot(cycle);
            // A bump from 0 to 1 and back over idle phases 0.1 to 0.3 that tilts the foot; the
            // kick peaks near 6°, lifting the foot about 0.1 × sin(6°), 0.0105.
            float cross = Mathf.Sin(Mathf.PI * Mathf.Clamp01((phase - .1f) / .2f));
            float kick = guard * (cross * 4f + air * 2f);
            Vector3 target = baseFoot + (visual.forward * (step.x * walk + guard * sign * .11f) +
                Vector3.up * (step.y * walk + .1f * Mathf.Sin(kick * Mathf.Deg2Rad)) +
                visual.right * (sign * .065f * guard)) * 1.3f;
            // A pole in front of the thigh makes the knee bend forward.
            Vector3 pole = thigh.position + visual.forward * .5f;
            Solve(thigh, shin, foot, target, pole);
            // The foot keeps its neutral orientation relative to the body, only tilted by the
            // kick.
            foot.rotation = Quaternion.AngleAxis(kick, visual.right) * visual.rotation * neutral[foot];
        }

        /// <summary>
        /// Hip and leg bones are not listed, so they are not smoothed.
        /// </summary>
        private static bool SmoothUpperBone(string name)
        {
            return name == "spine" || name == "spine.001" || name == "upperchest" ||
                name == "neck" || name == "head" ||
                name.StartsWith("shoulder.") || name.StartsWith("upper_arm.") ||
                name.StartsWith("forearm.") || name.StartsWith("hand.") ||
                name.StartsWith("finger") || name.StartsWith("thumb");
        }

        /// <summary>
        /// Dips twice per cycle, once for each step.
        /// </summary>
        internal static float WalkHip(float cycle) { return -.07f - .012f * Mathf.Cos(cycle * 2f); }

        /// <summary>
        /// Body-space unit direction (x right, y up, z forward) hanging down, pitched ±18° with the
        /// cycle and pushed outward by sign.
        /// </summary>
        internal static Vector3 WalkUpperDirection(float phase, float sign)
        {
            float pitch = Mathf.Sin(phase) * 18f * Mathf.Deg2Rad;
            return new Vector3(sign * .34f, -Mathf.Cos(pitch), Mathf.Sin(pitch)).normalized;
        }

        internal static Vector3 WalkForeDirection(float phase, float sign)
        {
            // The forearm is bent a further 19° forward and lags the upper arm by 0.12 radians.
            float pitch = (Mathf.Sin(phase - .12f) * 18f + 19f) * Mathf.Deg2Rad;
            return new Vector3(sign * .36f, -Mathf.Cos(pitch), Mathf.Sin(pitch)).normalized;
        }

        /// <summary>
        /// Uses the model's right and forward but world up, so the body axes stay level even if the
        /// model tilts.
        /// </summary>
        private Vector3 BodyDirection(Vector3 direction)
        {
            return visual.right * direction.x + Vector3.up * direction.y + visual.forward * direction.z;
        }

        private static void Aim(Transform bone, Transform child, Vector3 direction)
        {
            // Turns the bone so its child lies along direction, without changing bone lengths.
            bone.rotation = Quaternion.FromToRotation(child.position - bone.position, direction) * bone.rotation;
        }

        /// <summary>
        /// Builds the walk swing first, then blends toward a solved guard pose by the guard weight,
        /// orients the hand and curls the fingers.
        /// </summary>
        private void Arm(string side, float sign, Vector3 guardTarget, float guard, float cycle, float walk, float bounce)
        {
            Transform upper = Bone("upper_arm." + side), lower = Bone("forearm." + side), hand = Bone("hand." + side);
            if (!upper || !lower || !hand) return;
            Transform shoulder = Bone("shoulder." + side);
            if (shoulder)
                shoulder.rotation = Quaternion.AngleAxis(walk * Mathf.Sin(cycle) * 4f, visual.right) * shoulder.rotation;
            Aim(upper, lower, BodyDirection(WalkUpperDirection(cycle, sign)));
            Aim(lower, hand, BodyDirection(WalkForeDirection(cycle, sign)));
            Quaternion walkUpper = upper.localRotation, walkLower = lower.localRotation;
            if (guard > 0f)
            {
                Vector3 normalElbow = upper.position + (visual.right * (sign * .12f) - Vector3.up * .5f - visual.forward * .1f) * 1.3f;
                Solve(upper, lower, hand, guardTarget + Vector3.up * (bounce * .002f * 1.3f), normalElbow);
                // Blending in local space keeps the walk pose when guard is 0 and the full solve
                // when it is 1.
                upper.localRotation = Quaternion.Slerp(walkUpper, upper.localRotation, guard);
                lower.localRotation = Quaternion.Slerp(walkLower, lower.localRotation, guard);
            }
            Quaternion normalHand;
            if (handFrames.TryGetValue(side, out normalHand))
            {
                Vector3 forward = (hand.position - lower.position).normalized;
                Vector3 up = Vector3.ProjectOnPlane(Vector3.Lerp(visual.forward, Vector3.up, guard), forward);
                // When the wanted up lies along the forearm, the side axis pointing away from the
                // body is used instead.
                if (up.sqrMagnitude < .01f) up = Vector3.ProjectOnPlane(-sign * visual.right, forward);
                hand.rotation = Quaternion.LookRotation(forward, up.normalized) *
                    Quaternion.Inverse(normalHand);
            }
            foreach (RestBone entry in rest)
            {
                if (!entry.bone || !entry.bone.name.EndsWith("." + side)) continue;
                string name = entry.bone.name;
                if (name.StartsWith("finger") || name.StartsWith("thumb"))
                {
                    bool thumb = name.StartsWith("thumb");
                    // Fingers curl from 14° to 72° and thumbs from 10° to 35° past rest as guard
                    // rises.
                    entry.bone.localRotation = entry.rotation * Quaternion.Euler(Mathf.Lerp(thumb ? 10 : 14, thumb ? 35 : 72, guard), 0, 0);
                }
            }
        }

        /// <summary>
        /// Two-bone solver using the law of cosines; bone lengths are taken from the current joint
        /// positions and a degenerate chain or target leaves the bones unchanged.
        /// </summary>
        internal static void Solve(Transform upper, Transform lower, Transform end, Vector3 target, Vector3 pole)
        {
            Vector3 a = upper.position, b = lower.position, c = end.position;
            float upperLength = (b - a).magnitude, lowerLength = (c - b).magnitude;
            if (upperLength < .0001f || lowerLength < .0001f) return;
            Vector3 reach = target - a;
            float distance = reach.magnitude;
            if (distance < .0001f) return;
            reach /= distance;
            // Clamping keeps the triangle valid, so an out-of-reach target fully extends the chain
            // toward it.
            distance = Mathf.Clamp(distance, Mathf.Abs(upperLength - lowerLength) + .0001f, upperLength + lowerLength - .0001f);
            Vector3 bend = Vector3.ProjectOnPlane(pole - a, reach).normalized;
            // A pole on the reach line gives a zero bend, so world up projected off the reach is
            // used instead.
            if (bend.sqrMagnitude < .01f) bend = Vector3.ProjectOnPlane(Vector3.up, reach).normalized;
            // For upper 0.3, lower 0.3 and distance 0.4: along is 0.2 and the elbow sits sqrt(0.09
            // - 0.04), about 0.224, off the line.
            float along = (upperLength * upperLength - lowerLength * lowerLength + distance * distance) / (2f * distance);
            Vector3 elbow = a + reach * along + bend * Mathf.Sqrt(Mathf.Max(0f, upperLength * upperLength - along * along));
            upper.rotation = Quaternion.FromToRotation(b - a, elbow - a) * upper.rotation;
            Vector3 hand = a + reach * distance;
            // The lower bone is aimed after the upper rotation has moved it, toward the clamped
            // point rather than the raw target.
            lower.rotation = Quaternion.FromToRotation(end.position - lower.position, hand - lower.position) * lower.rotation;
        }
    }

    /// <summary>
    /// Builds the portrait sprite once and caches it in a static field.
    /// </summary>
    internal static class PlasmaPortrait
    {
        private static Sprite portrait;

        internal static Sprite Get()
        {
            if (portrait) return portrait;
            using (System.IO.Stream stream = typeof(Plugin).Assembly.GetManifestResourceStream(
                "GALVARO.Plasma.Portrait.png"))
            {
                if (stream == null)
                    return Plugin.Asset<Sprite>("Assets/Plasma/Generated/Portrait.png");
                byte[] data;
                using (System.IO.MemoryStream memory = new System.IO.MemoryStream())
                {
                    stream.CopyTo(memory);
                    data = memory.ToArray();
                }
                Texture2D source = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                // LoadImage resizes the 2 by 2 placeholder to the image's own size.
                if (!ImageConversion.LoadImage(source, data))
                {
                    UnityEngine.Object.Destroy(source);
                    return Plugin.Asset<Sprite>("Assets/Plasma/Generated/Portrait.png");
                }
                Color32[] pixels = source.GetPixels32();
                int width = source.width, height = source.height, left = width, bottom = height,
                    right = -1, top = -1;
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < width; x++)
                        if (pixels[y * width + x].a > 8)
                        {
                            left = Mathf.Min(left, x);
                            bottom = Mathf.Min(bottom, y);
                            right = Mathf.Max(right, x);
                            top = Mathf.Max(top, y);
                        }
                // A fully transparent image keeps its whole area.
                if (right < left)
                {
                    left = 0;
                    bottom = 0;
                    right = width - 1;
                    top = height - 1;
                }
                int cropWidth = right - left + 1, cropHeight = top - bottom + 1, size = Mathf.Max(cropWidth, cropHeight);
                Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
                {
                    name = "PlasmaPortrait",
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp
                };
                Color32[] output = new Color32[size * size];
                // Centers the crop in a square; a 300 by 200 crop gives size 300 with 50 empty
                // rows above and below, left fully transparent.
                int offsetX = (size - cropWidth) / 2, offsetY = (size - cropHeight) / 2;
                for (int y = 0; y < cropHeight; y++)
                    for (int x = 0; x < cropWidth; x++)
                        output[(y + offsetY) * size + x + offsetX] = pixels[(y + bottom) * width + x + left];
                texture.SetPixels32(output);
                // No mipmaps are built and the texture is made non-readable after upload.
                texture.Apply(false, true);
                UnityEngine.Object.Destroy(source);
                portrait = Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(.5f, .5f), 100f, 0, SpriteMeshType.FullRect);
                portrait.name = "PlasmaPortrait";
                return portrait;
            }
        }
    }
}
