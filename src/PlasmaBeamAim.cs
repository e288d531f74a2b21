/*
 * Builds the beam's firing ray from the muzzle toward whatever the camera-adjusted aim ray hits
 * within Range plus the camera distance, or toward that ray's far point.
 */
using RoR2;
using UnityEngine;

namespace GALVARO.Plasma {
  internal static class PlasmaBeamAim {
    internal const float Range = 180f;

    internal static Ray Resolve(CharacterBody body, Ray aim) {
      Ray cameraRay = CameraRigController.ModifyAimRayIfApplicable(
        aim, body.gameObject, out float cameraDistance);
      Vector3 target = Util.CharacterRaycast(body.gameObject, cameraRay, out RaycastHit hit,
        Range + cameraDistance, LayerIndex.CommonMasks.bullet, QueryTriggerInteraction.Ignore)
        ? hit.point : cameraRay.GetPoint(Range + cameraDistance);
      Transform muzzle = PlasmaAbilityVisuals.Muzzle(body);
      Vector3 origin = muzzle ? muzzle.position : aim.origin;
      Vector3 direction = target - origin;
      // This guards a target on the origin, where normalizing would give a zero vector.
      if (direction.sqrMagnitude < 0.0001f) {
        direction = aim.direction;
      }
      return new Ray(origin, direction.normalized);
    }
  }
}
