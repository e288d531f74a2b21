/*
 * Poses the character's skeleton by hand for its arrival sequence, overwriting the animated pose
 * in LateUpdate. Bone transforms and the face's resting blend-shape weights are collected once,
 * lazily, from the rest pose held by the linked PlasmaGameplayPose. While the body state machine
 * reports an arrival or seated-pod state, each frame resets every bone to that rest pose. It then
 * builds either a tumbling mid-air pose or a crouched landing that rises back to rest, with
 * two-bone solves for hands and feet. A panic face is blended in throughout and restored when
 * playback ends.
 */
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;

namespace GALVARO.Plasma {
  /// <summary>
  /// The high execution order makes this LateUpdate run after scripts with lower order values, so
  /// its pose is the one that gets rendered.
  /// </summary>
  [DefaultExecutionOrder(20030)]
  public sealed class PlasmaArrivalPose : MonoBehaviour {
    /// <summary>
    /// Read in parallel with each faceRest array; index 0 is driven to 100 and the other two to 65
    /// at full panic.
    /// </summary>
    private static readonly string[] Expressions = { "EyesReplace_o", "Mouth_Open", "Mouth_FrontOpen" };
    [SerializeField] private PlasmaGameplayPose gameplay;
    private readonly Dictionary<string, Transform> bones = new Dictionary<string, Transform>();
    /// <summary>
    /// Weights captured at initialisation, in Expressions order, and used as the panic-0 target; a
    /// missing shape stays at 0.
    /// </summary>
    private readonly Dictionary<SkinnedMeshRenderer, float[]> faceRest = new Dictionary<SkinnedMeshRenderer, float[]>();
    private EntityStateMachine machine;
    private SkinnedMeshRenderer[] faces;
    /// <summary>
    /// Set while the arrival pose is applied, so the face is restored exactly once after playback
    /// stops.
    /// </summary>
    private bool showingArrival;
    /// <summary>
    /// False when no "Body" state machine was found.
    /// </summary>
    public bool IsPlaying => machine && (machine.state is PlasmaArrivalState || machine.state is PlasmaPodSeated);

    public void Configure(PlasmaGameplayPose pose) => gameplay = pose;

    private void Awake() {
      if (!gameplay) {
        gameplay = GetComponent<PlasmaGameplayPose>();
      }
    }
    /// <summary>
    /// Returns null for unknown names; Aim and the null checks further down accept that.
    /// </summary>
    private Transform Bone(string name) { bones.TryGetValue(name, out var bone); return bone; }

    /// <summary>
    /// Bones are keyed by transform name, so a repeated name keeps the last entry. Faces are the
    /// "Body_" renderers with a mesh, inactive ones included.
    /// </summary>
    private void Initialize() {
      machine = EntityStateMachine.FindByCustomName(gameplay.body.gameObject, "Body");
      foreach (PlasmaLobbyAnimation.RestBone bone in gameplay.rest) {
        if (bone.bone) {
          bones[bone.bone.name] = bone.bone;
        }
      }
      faces = gameplay.visual.GetComponentsInChildren<SkinnedMeshRenderer>(true)
        .Where(r => r.sharedMesh && r.name.StartsWith("Body_")).ToArray();
      foreach (SkinnedMeshRenderer renderer in faces) {
        var weights = new float[Expressions.Length];
        for (int i = 0; i < weights.Length; i++) {
          int shape = renderer.sharedMesh.GetBlendShapeIndex(Expressions[i]);
          if (shape >= 0) {
            weights[i] = renderer.GetBlendShapeWeight(shape);
          }
        }
        faceRest[renderer] = weights;
      }
    }
    /// <summary>
    /// LateUpdate calls Initialize again whenever the bone map is still empty, which also covers a
    /// link assigned later through Configure.
    /// </summary>
    private void Start() { if (gameplay) { Initialize(); } }
    /// <summary>
    /// Example: panic 0.5 with a rest weight of 0 gives eyes 50 and each mouth shape 32.5. Above
    /// 0.2 panic the blink is held open.
    /// </summary>
    private void Expression(float panic) {
      foreach (SkinnedMeshRenderer renderer in faces) {
        if (!renderer || !renderer.sharedMesh) {
          continue;
        }
        for (int i = 0; i < Expressions.Length; i++) {
          int shape = renderer.sharedMesh.GetBlendShapeIndex(Expressions[i]);
          if (shape >= 0) {
            renderer.SetBlendShapeWeight(shape, Mathf.Lerp(faceRest[renderer][i], i == 0 ? 100f : 65f, panic));
          }
        }
        int blink = renderer.sharedMesh.GetBlendShapeIndex("Eyes_Blink");
        if (blink >= 0) {
          renderer.SetBlendShapeWeight(blink, panic > 0.2f ? 0f : PlasmaLobbyAnimation.Blink(Time.time));
        }
      }
    }
    /// <summary>
    /// Rotates the bone in world space by the smallest turn that lines up its bone-to-child vector
    /// with the direction.
    /// </summary>
    private static void Aim(Transform bone, Transform child, Vector3 direction) {
      if (bone && child) {
        bone.rotation = Quaternion.FromToRotation(child.position - bone.position, direction) * bone.rotation;
      }
    }
    /// <summary>
    /// Angles in degrees with a phase of 3.1 rad/s, offset 1.2 rad per side. Example: time 0 and
    /// sign 1 give phase 1.2 and an arm angle of about 12 + 32·0.93 ≈ 41.8.
    /// </summary>
    internal static void FallAngles(float time, float sign,
        out float arm, out float elbow, out float thigh, out float knee) {
      float phase = time * 3.1f + sign * 1.2f;
      arm = 12f + 32f * Mathf.Sin(phase);
      elbow = 68f + 18f * Mathf.Sin(phase + 0.8f);
      thigh = 22f * Mathf.Sin(phase + 1.1f);
      knee = 52f + 22f * Mathf.Sin(phase + 0.35f);
    }

    private void LateUpdate() {
      if (!gameplay || !gameplay.body || gameplay.rest == null) {
        return;
      }
      if (bones.Count == 0) {
        Initialize();
      }
      if (!IsPlaying) {
        if (showingArrival) {
          Expression(0f);
          showingArrival = false;
        }
        return;
      }
      // A dead body is left in whatever pose it has, and the face flag is untouched.
      if (gameplay.body.healthComponent && !gameplay.body.healthComponent.alive) {
        return;
      }
      showingArrival = true;
      // Starting each frame from rest stops the rotations composed below from piling up across
      // frames.
      foreach (PlasmaLobbyAnimation.RestBone bone in gameplay.rest) {
        if (bone.bone) {
          bone.bone.localPosition = bone.position;
          bone.bone.localRotation = bone.rotation;
        }
      }
      Transform visual = gameplay.visual;
      Transform hip = Bone("hip");
      if (!hip) {
        return;
      }

      var falling = machine.state as PlasmaFallingSpawn;
      var seated = machine.state as PlasmaPodSeated;
      // This is the airborne branch: falling or seated but not landed yet, or the spawn-gate
      // state, where elapsed and progress are both 0.
      if (!(seated is { HasLanded: true }) && !(falling is { HasLanded: true })
          && (falling != null || seated != null || machine.state is PlasmaSpawnGate)) {
        float elapsed = seated?.Elapsed ?? falling?.Elapsed ?? 0f;
        float progress = seated?.Progress ?? Mathf.Clamp01(elapsed / PlasmaFallingSpawn.Duration);
        foreach (string side in new[] { "R", "L" }) {
          float sign = side == "R" ? 1f : -1f;
          FallAngles(elapsed, sign, out float arm, out float elbow, out float thigh, out float knee);
          // Each limb starts from straight sideways and swings about the forward axis by the
          // signed angle, so the two sides mirror; a small forward bias is then added.
          Vector3 upperArm = Quaternion.AngleAxis(sign * arm, visual.forward) * (visual.right * sign);
          Vector3 forearm = Quaternion.AngleAxis(sign * elbow, visual.forward) * upperArm;
          Aim(Bone("upper_arm." + side), Bone("forearm." + side), upperArm + visual.forward * 0.18f);
          Aim(Bone("forearm." + side), Bone("hand." + side), forearm + visual.forward * 0.18f);
          Vector3 leg = Quaternion.AngleAxis(thigh, visual.right) * -visual.up;
          Aim(Bone("thigh." + side), Bone("shin." + side), leg + visual.right * (sign * 0.14f));
          Aim(Bone("shin." + side), Bone("foot." + side), Quaternion.AngleAxis(knee, visual.right) * leg
              + visual.right * (sign * 0.14f));
        }
        // Over a full fall the hip makes two flips about the right axis and one turn about up,
        // plus a 28° roll that completes one cycle.
        float tumble = Mathf.SmoothStep(0f, 1f, progress);
        Transform chest = Bone("upperchest");
        Transform head = Bone("head");
        if (chest) {
          chest.rotation = Quaternion.AngleAxis(9f * Mathf.Sin(elapsed * 2.4f), visual.up) * chest.rotation;
        }
        if (head) {
          head.rotation = Quaternion.AngleAxis(18f * Mathf.Sin(elapsed * 2.1f + 0.4f), visual.up) * head.rotation;
        }
        hip.rotation = Quaternion.AngleAxis(720f * tumble, visual.right)
          * Quaternion.AngleAxis(360f * tumble, visual.up)
          * Quaternion.AngleAxis(28f * Mathf.Sin(progress * 2f * Mathf.PI), visual.forward) * hip.rotation;
        Expression(1f);
        return;
      }
      // A landed fall counts as age 0; otherwise the state is read as PlasmaLanding for its
      // elapsed time.
      float age = seated?.GroundedAge
        ?? (falling != null ? 0f : ((PlasmaLanding)machine.state).Elapsed);
      float absorb = Mathf.Clamp01((age - PlasmaLanding.HoldDuration) / PlasmaLanding.RiseDuration);
      // guide completes by absorb 0.48, ease runs from 0.35 to 1, and release spans the whole
      // rise. At absorb 0.5, guide is 1 and ease about 0.14.
      float guide = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(absorb / 0.48f));
      float ease = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((absorb - 0.35f) / 0.65f));
      float release = Mathf.SmoothStep(0f, 1f, absorb);
      Vector3 footAnchor = seated?.GroundPosition ?? gameplay.body.footPosition;
      // This is measured after the rest reset, so it is the rest hip height. The hip rises from
      // 0.286 to 0.624 above the anchor, then eases back to that height.
      float hipClearance = Vector3.Dot(hip.position - footAnchor, visual.up);
      hip.position = footAnchor + visual.up * Mathf.Lerp(
        Mathf.Lerp(0.286f, 0.624f, guide), hipClearance, ease);
      float hipSit = Mathf.Lerp(Mathf.Lerp(85f, 38f, guide), 0f, ease);
      hip.rotation = Quaternion.AngleAxis(hipSit, visual.right) * hip.rotation;

      foreach (string side in new[] { "R", "L" }) {
        float sign = side == "R" ? 1f : -1f;
        Vector3 upperArm = Vector3.Lerp(-visual.up * 0.45f + visual.right * (sign * 0.7f),
          -visual.up + visual.right * (sign * 0.22f), ease);
        Vector3 forearm = Vector3.Lerp(visual.forward * 0.78f - visual.up * 0.12f,
          -visual.up * 0.85f + visual.forward * 0.22f + visual.right * (sign * 0.2f), ease);
        Aim(Bone("upper_arm." + side), Bone("forearm." + side), upperArm);
        Aim(Bone("forearm." + side), Bone("hand." + side), forearm);
        Transform arm = Bone("upper_arm." + side);
        Transform elbow = Bone("forearm." + side);
        Transform hand = Bone("hand." + side);
        // The hand target moves from a ground catch point ahead of the feet to the hand's aimed
        // position between absorb 0.35 and 0.65. The pole sits out to the side and slightly back.
        if (arm && elbow && hand) {
          Vector3 catchPoint = footAnchor + (visual.forward * 0.62f
            + visual.right * (sign * 0.36f) + visual.up * 0.06f) * 1.3f;
          float catchBlend = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((absorb - 0.35f) / 0.30f));
          PlasmaLobbyAnimation.Solve(arm, elbow, hand,
            Vector3.Lerp(catchPoint, hand.position, catchBlend),
            arm.position + (visual.right * (sign * 0.65f) - visual.forward * 0.2f) * 1.3f);
        }
        Transform thigh = Bone("thigh." + side);
        Transform shin = Bone("shin." + side);
        Transform foot = Bone("foot." + side);
        // The legs start folded backward, then each foot is solved toward its planted spot.
        // Example: at absorb 0.31 the right blend is 0.5 while the left is only about 0.05.
        Aim(thigh, shin, -visual.forward * 0.95f - visual.up * 0.08f + visual.right * (sign * 0.15f));
        Aim(shin, foot, -visual.forward * 0.92f + visual.up * 0.14f);
        if (thigh && shin && foot) {
          Vector3 currentFoot = foot.position;
          Vector3 restFoot = footAnchor + (visual.right * (sign * 0.15f)
            + visual.forward * (side == "R" ? 0.12f : -0.08f)) * 1.3f;
          float footBlend = Mathf.SmoothStep(0f, 1f,
            Mathf.Clamp01((absorb - (side == "R" ? 0.06f : 0.24f)) / 0.50f));
          PlasmaLobbyAnimation.Solve(thigh, shin, foot,
            Vector3.Lerp(currentFoot, restFoot, footBlend), thigh.position + visual.forward);
        }
      }

      Expression(1f - release);
    }
  }
}
