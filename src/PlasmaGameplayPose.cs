/*
 * Layers a procedural upper-body pose over a character model late in each frame, after scripts
 * with a lower execution order. Configure captures the rest pose of every bone under the model.
 * The first LateUpdate builds a name lookup from that pose, finds the face renderers and records
 * their neutral eye weights. Each later LateUpdate resets the head, chest and arm bones to rest
 * and derives movement, air, punch, blast and idle blends from the body's motor and input. It then
 * rotates the head and chest and passes each arm to Arm, which layers aiming and two-bone IK.
 * Punch, EndPunch, ChargeBlast and EndBlast are the outside triggers, and while an arrival pose
 * plays all posing is skipped and smoothing state is cleared.
 */
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GALVARO.Plasma;

[DefaultExecutionOrder(20020)]
public sealed class PlasmaGameplayPose : MonoBehaviour
{
    /// <summary>
    /// Maps bone names to transforms, filled from rest on the first posed frame; where names
    /// repeat, the last bone wins.
    /// </summary>
    readonly Dictionary<string, Transform> bones = new Dictionary<string, Transform>();
    /// <summary>
    /// Holds the upper-arm and forearm local rotations from the last frame for arm smoothing; it is
    /// cleared whenever the arrival pose takes over.
    /// </summary>
    readonly Dictionary<Transform, Quaternion> previous = new Dictionary<Transform, Quaternion>();
    /// <summary>
    /// Holds each face renderer's starting eye-replacement blend-shape weight, so the scratch
    /// expression can return to it.
    /// </summary>
    readonly Dictionary<SkinnedMeshRenderer, float> neutralEyes = new Dictionary<SkinnedMeshRenderer, float>();
    public CharacterBody body;
    public Transform visual;
    public PlasmaLobbyAnimation.RestBone[] rest;
    SkinnedMeshRenderer[] face;
    PlasmaArrivalPose arrival;
    /// <summary>
    /// punchAge and blastAge start at 100 so nothing is active before the first trigger: with the
    /// default 0.5 s duration the punch phase is 200, outside PunchWeight's range.
    /// </summary>
    float moveBlend, airBlend, runPhase, idleTime, lookAngle, scratchBlend, punchAge = 100, punchDuration = 0.5f, blastAge = 100f, blastDuration;
    /// <summary>
    /// Becomes true once this punch has spawned its sweep effect.
    /// </summary>
    bool sweepStarted;

    public void Configure(Transform model, CharacterBody character)
    {
        visual = model;
        body = character;
        // Snapshots the local position and rotation of every descendant except the model root,
        // inactive ones included; LateUpdate restores rotations from this snapshot.
        rest = model.GetComponentsInChildren<Transform>(true)
            .Where(t => t != model)
            .Select(t => new PlasmaLobbyAnimation.RestBone { bone = t, position = t.localPosition, rotation = t.localRotation })
            .ToArray();
    }

    Transform Bone(string name)
    {
        Transform bone;
        bones.TryGetValue(name, out bone);
        return bone;
    }

    void Initialize()
    {
        foreach (PlasmaLobbyAnimation.RestBone bone in rest)
            if (bone.bone) bones[bone.bone.name] = bone.bone;
        arrival = GetComponent<PlasmaArrivalPose>();
        // Only renderers with a mesh whose object name starts with Body_ are treated as face
        // meshes.
        face = visual.GetComponentsInChildren<SkinnedMeshRenderer>(true)
            .Where(r => r.sharedMesh && r.name.StartsWith("Body_")).ToArray();
        foreach (SkinnedMeshRenderer renderer in face)
        {
            int eyes = renderer.sharedMesh.GetBlendShapeIndex("EyesReplace_o");
            if (eyes >= 0) neutralEyes[renderer] = renderer.GetBlendShapeWeight(eyes);
        }
    }

    /// <summary>
    /// Reaches full expression once the scratch blend hits 0.15; for example, 0.075 gives
    /// SmoothStep(0.5) = 0.5. Any interruption drops the expression to zero at once.
    /// </summary>
    internal static float ScratchFaceWeight(float scratch, bool interrupted) =>
        interrupted ? 0f : Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(scratch / 0.15f));

    void ApplyScratchFace(float expression)
    {
        if (face == null) return;
        foreach (SkinnedMeshRenderer renderer in face)
        {
            if (!renderer || !renderer.sharedMesh) continue;
            int eyes = renderer.sharedMesh.GetBlendShapeIndex("EyesReplace_o");
            if (eyes >= 0 && neutralEyes.TryGetValue(renderer, out float restWeight))
                renderer.SetBlendShapeWeight(eyes, Mathf.Lerp(restWeight, 100f, expression));
            int blink = renderer.sharedMesh.GetBlendShapeIndex("Eyes_Blink");
            if (blink >= 0)
                renderer.SetBlendShapeWeight(blink, (1f - expression) * PlasmaLobbyAnimation.Blink(Time.time));
        }
    }

    /// <summary>
    /// Returns the eyes to their neutral weight and brings back full blinking when the component
    /// stops.
    /// </summary>
    void OnDisable() => ApplyScratchFace(0f);

    public void Punch(float duration)
    {
        punchAge = 0f;
        punchDuration = duration;
        // Lets the sweep effect spawn again for this new punch.
        sweepStarted = false;
        idleTime = 0f;
    }

    /// <summary>
    /// An age of 100 makes the phase at least 1 for any duration up to 100, so PunchWeight returns
    /// 0.
    /// </summary>
    public void EndPunch() => punchAge = 100f;

    public void ChargeBlast(float duration)
    {
        blastAge = 0f;
        blastDuration = duration;
        idleTime = 0f;
    }

    /// <summary>
    /// An age of 100 exceeds any blastDuration below 100, so LateUpdate sees no blast.
    /// </summary>
    public void EndBlast() => blastAge = 100f;

    /// <summary>
    /// Turns bone in world space by the shortest rotation that makes the bone-to-child vector point
    /// along direction; the length of direction does not matter.
    /// </summary>
    static void Aim(Transform bone, Transform child, Vector3 direction) =>
        bone.rotation = Quaternion.FromToRotation(child.position - bone.position, direction) * bone.rotation;

    /// <summary>
    /// Envelope over the normalised punch phase: eases in over the first 0.16, holds 1 until 0.6,
    /// then eases out to 0 at 1. For example, phase 0.8 gives 1 − SmoothStep(0.5) = 0.5.
    /// </summary>
    public static float PunchWeight(float phase)
    {
        if (phase < 0f || phase >= 1f) return 0f;
        if (phase < 0.16f) return Mathf.SmoothStep(0f, 1f, phase / 0.16f);
        if (phase < 0.6f) return 1f;
        return 1f - Mathf.SmoothStep(0f, 1f, (phase - 0.6f) / 0.4f);
    }

    public static float IdleLook(float elapsed)
    {
        // The head turn starts after 3 s idle and fades in over 1.5 s, and the main sine has a 6 s
        // period. At 4.5 s the phase is 1.5 and the angle π/2, giving (1 + 0.25·0)·18·1 = 18
        // degrees.
        float delay = 3f, ease = 1.5f, phase = Mathf.Max(0f, elapsed - delay), angle = phase * Mathf.PI / 3f;
        return (Mathf.Sin(angle) + 0.25f * Mathf.Sin(angle * 2f)) * 18f * Mathf.SmoothStep(0f, 1f, phase / ease);
    }

    /// <summary>
    /// Gives the striking arm's directions as visual right/up/forward parts. The windup holds until
    /// 0.22, eases to the forward strike by 0.4, then eases to the recoil by 0.6 and stays there,
    /// since SmoothStep clamps its input.
    /// </summary>
    public static void StrikeDirections(float phase, out Vector3 upper, out Vector3 lower)
    {
        Vector3 windupUpper = new Vector3(0.24f, -0.75f, -0.12f), windupLower = new Vector3(-0.08f, 0.4f, 0.55f);
        Vector3 forwardUpper = new Vector3(0.1f, -0.18f, 0.9f), forwardLower = new Vector3(-0.13f, 0.06f, 1f);
        Vector3 recoilUpper = new Vector3(-0.12f, -0.2f, 0.88f), recoilLower = new Vector3(-0.45f, 0.04f, 0.9f);
        if (phase < 0.22f) { upper = windupUpper; lower = windupLower; return; }
        if (phase < 0.4f) { float eased = Mathf.SmoothStep(0f, 1f, (phase - 0.22f) / 0.18f); upper = Vector3.Lerp(windupUpper, forwardUpper, eased); lower = Vector3.Lerp(windupLower, forwardLower, eased); return; }
        { float eased = Mathf.SmoothStep(0f, 1f, (phase - 0.4f) / 0.2f); upper = Vector3.Lerp(forwardUpper, recoilUpper, eased); lower = Vector3.Lerp(forwardLower, recoilLower, eased); }
    }

    /// <summary>
    /// Gives the hand's offset from the shoulder in visual right/up/forward units, with the forward
    /// part swinging as sin(phase). At phase 0 without sprint this is about (0.2·sign, −0.30,
    /// 0.08); sprinting lifts the hand and widens the swing.
    /// </summary>
    internal static Vector3 RunHand(float phase, float sign, bool sprint)
    {
        float side = Mathf.Sin(phase), down = Mathf.Cos(phase + 0.35f);
        return new Vector3(sign * (0.18f + 0.02f * Mathf.Cos(phase)), (sprint ? -0.27f : -0.32f) + down * 0.02f,
            0.08f + side * (sprint ? 0.22f : 0.18f));
    }

    internal static Vector3 AirHand(float sign) => new Vector3(sign * 0.24f, -0.25f, 0.15f);

    void LateUpdate()
    {
        if (!body || !visual || rest == null) return;
        if (body.healthComponent && !body.healthComponent.alive) return;
        if (bones.Count == 0) Initialize();
        if (arrival && arrival.IsPlaying)
        {
            // Clearing previous stops arm smoothing from blending out of a stale pose once the
            // arrival ends.
            previous.Clear();
            idleTime = 0f;
            lookAngle = 0f;
            scratchBlend = 0f;
            return;
        }
        foreach (PlasmaLobbyAnimation.RestBone item in rest)
        {
            if (!item.bone) continue;
            string restName = item.bone.name;
            if (restName == "upperchest" || restName == "neck" || restName == "head" || restName.StartsWith("shoulder.")
                || restName.StartsWith("upper_arm.") || restName.StartsWith("forearm.") || restName.StartsWith("hand."))
                item.bone.localRotation = item.rotation;
        }

        CharacterMotor motor = body.characterMotor;
        Vector3 velocity = motor ? motor.velocity : Vector3.zero;
        velocity.y = 0f;
        // Horizontal speed as a 0–1 fraction of moveSpeed; the 0.1 floor avoids dividing by zero,
        // and any real move input forces at least 0.5.
        float target = Mathf.Clamp01(velocity.magnitude / Mathf.Max(body.moveSpeed, 0.1f));
        if (body.inputBank && body.inputBank.moveVector.sqrMagnitude > 0.1f)
            target = Mathf.Max(target, 0.5f);
        // moveBlend moves 7 units per second, so 0 to 1 takes about 0.14 s; airBlend moves at 9.
        moveBlend = Mathf.MoveTowards(moveBlend, target, Time.deltaTime * 7f);
        bool airborne = motor && !motor.isGrounded;
        airBlend = Mathf.MoveTowards(airBlend, airborne ? 1f : 0f, Time.deltaTime * 9f);
        float grounded = moveBlend * (1f - airBlend);
        punchAge += Time.deltaTime;
        blastAge += Time.deltaTime;
        float punch = punchAge / punchDuration;
        float attack = PunchWeight(punch);
        bool blast = blastAge < blastDuration;
        // Any movement, air time, punch or blast restarts the idle clock that drives the look and
        // the scratch.
        if ((moveBlend > 0.08f || airborne || attack > 0f) || blast) idleTime = 0f;
        else idleTime += Time.deltaTime;
        // Swing frequency rises from 1.3 Hz to 1.85 Hz walking or 2.25 Hz sprinting as moveBlend
        // goes to 1.
        runPhase += Time.deltaTime * 2f * Mathf.PI * Mathf.Lerp(1.3f, body.isSprinting ? 2.25f : 1.85f, moveBlend);
        float cycle = idleTime % 16f;
        // Within each 16 s idle cycle a scratch runs from 8 s to 11 s as a half sine peaking at
        // 9.5 s.
        float scheduled = cycle >= 8f && cycle < 11f ? Mathf.Sin(Mathf.PI * (cycle - 8f) / 3f) : 0f;
        // Smooths at any frame rate with a 0.12 s time constant.
        scratchBlend = Mathf.Lerp(scratchBlend, scheduled, 1f - Mathf.Exp(-Time.deltaTime / 0.12f));

        Transform chest = Bone("upperchest"), head = Bone("head");
        // Without both bones nothing else runs this frame, including the face and the sweep.
        if (!chest || !head) return;
        lookAngle = Mathf.Lerp(lookAngle, IdleLook(idleTime), 1f - Mathf.Exp(-Time.deltaTime / 0.16f));
        head.rotation = Quaternion.AngleAxis(lookAngle, visual.up) * Quaternion.AngleAxis(scratchBlend * 7f, visual.forward) * head.rotation;
        // Turns the chest from −10 to 14 degrees as the punch phase goes from 0.22 to 0.6, scaled
        // by the punch weight.
        float twist = attack * Mathf.Lerp(-10f, 14f, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((punch - 0.22f) / 0.38f)));
        chest.rotation = Quaternion.AngleAxis(twist, visual.up) * chest.rotation;
        // Adds run sway only while no punch, blast or scratch is shaping the chest.
        if (attack <= 0f && !blast && scratchBlend < 0.01f)
            chest.rotation = Quaternion.AngleAxis(Mathf.Sin(runPhase) * 6f * grounded, visual.up) *
                Quaternion.AngleAxis(Mathf.Sin(runPhase * 2f) * 1.5f * grounded, visual.forward) * chest.rotation;

        // Only the right arm takes the blast and only the left the scratch; the left arm swings
        // half a cycle out of phase.
        Arm("R", 1f, runPhase, chest, head, attack, punch, 0f, blast);
        Arm("L", -1f, runPhase + Mathf.PI, chest, head, attack, punch, scratchBlend, false);

        // Eases the arms toward this frame's pose with a 0.018 s time constant during a punch and
        // 0.05 s otherwise.
        float lag = 1f - Mathf.Exp(-Time.deltaTime / (attack > 0f ? 0.018f : 0.05f));
        foreach (PlasmaLobbyAnimation.RestBone item in rest)
        {
            if (!item.bone) continue;
            string name = item.bone.name;
            if (!name.StartsWith("upper_arm.") && !name.StartsWith("forearm.")) continue;
            if (previous.TryGetValue(item.bone, out Quaternion old))
                item.bone.localRotation = Quaternion.Slerp(old, item.bone.localRotation, lag);
            previous[item.bone] = item.bone.localRotation;
        }
        ApplyScratchFace(ScratchFaceWeight(scratchBlend, moveBlend > 0.08f || airborne || attack > 0f || blast));
        // Spawns the sweep once per punch when the phase passes 0.24; it lasts 40% of the punch
        // duration, but at least 0.1 s.
        if (attack > 0f && !sweepStarted && punch >= 0.24f)
        {
            sweepStarted = true;
            PrismaticSweep.Spawn(body, Mathf.Max(0.1f, punchDuration * 0.4f));
        }
    }

    void Arm(string side, float sign, float phase, Transform chest, Transform head, float attack, float punch, float scratch, bool blast)
    {
        Transform upper = Bone("upper_arm." + side), lower = Bone("forearm." + side), hand = Bone("hand." + side);
        if (!upper || !lower || !hand) return;
        // Base pose: the upper arm hangs down and slightly out, and the forearm bends a little
        // forward.
        Aim(upper, lower, -visual.up + visual.right * (sign * 0.22f));
        Aim(lower, hand, -visual.up * 0.95f + visual.forward * 0.24f + visual.right * (sign * 0.2f));
        // Full weight in the air; on the ground it follows moveBlend.
        float run = moveBlend * (1f - airBlend) + airBlend;
        if (run > 0f)
        {
            Quaternion beforeUpper = upper.localRotation, beforeLower = lower.localRotation;
            // Blends the running hand target into the airborne one and scales it by 1.3; the hint
            // sits out, down and behind the shoulder.
            Vector3 offset = Vector3.Lerp(RunHand(phase, sign, body.isSprinting), AirHand(sign), airBlend) * 1.3f;
            Vector3 target = upper.position + visual.right * offset.x + visual.up * offset.y + visual.forward * offset.z;
            Vector3 hint = upper.position + (visual.right * (sign * 0.32f) - visual.up * 0.24f - visual.forward * 0.32f) * 1.3f;
            PlasmaLobbyAnimation.Solve(upper, lower, hand, target, hint);
            upper.localRotation = Quaternion.Slerp(beforeUpper, upper.localRotation, run);
            lower.localRotation = Quaternion.Slerp(beforeLower, lower.localRotation, run);
        }
        // Keeps the pose after the running layer as the base that the punch, scratch and blast
        // layers blend from.
        Quaternion restUpper = upper.localRotation, restLower = lower.localRotation;
        float blend = 0f;
        Vector3 goal = hand.position, goalHint = upper.position + visual.right * (sign * 0.22f) - visual.up * 0.35f;
        // A punch wins over the scratch and the scratch over the blast; only the first that
        // applies is used.
        if (attack > 0f)
        {
            Vector3 upperDirection, lowerDirection;
            if (side == "R") StrikeDirections(punch, out upperDirection, out lowerDirection);
            else { upperDirection = new Vector3(-0.22f, -0.75f, 0.22f); lowerDirection = new Vector3(0.05f, 0.55f, 0.55f); }
            Aim(upper, lower, visual.right * upperDirection.x + visual.up * upperDirection.y + visual.forward * upperDirection.z);
            Aim(lower, hand, visual.right * lowerDirection.x + visual.up * lowerDirection.y + visual.forward * lowerDirection.z);
            upper.localRotation = Quaternion.Slerp(restUpper, upper.localRotation, attack);
            lower.localRotation = Quaternion.Slerp(restLower, lower.localRotation, attack);
        }
        else if (scratch > 0f)
        {
            blend = Mathf.SmoothStep(0f, 1f, scratch);
            // The scratch target sits to the model's left of the head and jitters forward and back
            // at 15 rad/s.
            goal = head.position + (-visual.right * 0.19f +
                visual.up * 0.13f + visual.forward * 0.015f +
                visual.forward * (Mathf.Sin(idleTime * 15f) * 0.018f)) * 1.3f;
            goalHint = upper.position + (-visual.right * 0.38f + visual.forward * 0.1f) * 1.3f;
        }
        else if (blast)
        {
            // The blast reach ramps in over 0.18 s after ChargeBlast.
            blend = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(blastAge / 0.18f));
            Vector3 forward = body.inputBank ? body.inputBank.aimDirection : visual.forward;
            // Reaches 0.559 units from the shoulder along the aim direction, or along the model's
            // forward without an input bank.
            goal = upper.position + forward * 0.559f;
            goalHint = upper.position + (visual.right * 0.3f - visual.up * 0.2f) * 1.3f;
        }
        if (blend > 0f)
        {
            PlasmaLobbyAnimation.Solve(upper, lower, hand, goal, goalHint);
            upper.localRotation = Quaternion.Slerp(restUpper, upper.localRotation, blend);
            lower.localRotation = Quaternion.Slerp(restLower, lower.localRotation, blend);
        }
        foreach (PlasmaLobbyAnimation.RestBone item in rest)
        {
            if (!item.bone || !item.bone.name.EndsWith("." + side)) continue;
            string name = item.bone.name;
            if (name.StartsWith("finger") || name.StartsWith("thumb"))
            {
                // Curl in degrees about local x: fingers go from 12 to 30 with movement and up to
                // 72 in a punch, thumbs from 8 to 16 and up to 35.
                float curl = name.StartsWith("thumb") ? Mathf.Lerp(Mathf.Lerp(8f, 16f, moveBlend), 35f, attack) : Mathf.Lerp(Mathf.Lerp(12f, 30f, moveBlend), 72f, attack);
                if (scratch > 0f && name.StartsWith("finger"))
                    curl = Mathf.Lerp(curl, 15f + Mathf.Sin(idleTime * 15f) * 7f, blend);
                item.bone.localRotation = item.rotation * Quaternion.Euler(curl, 0f, 0f);
            }
        }
    }
}
