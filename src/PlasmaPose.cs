using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;

namespace GALVARO.Plasma
{
    /// <summary>
    /// Copies the donor rig's bone rotations onto Plasma's bones. It runs before the lobby,
    /// gameplay and arrival poses, which then layer their own offsets on top.
    /// </summary>
    [DefaultExecutionOrder(20000)]
    public sealed class PlasmaPose : MonoBehaviour
    {
        [Serializable]
        public struct Pair
        {
            public Transform source;
            public Transform target;
            public Quaternion offset;
        }

        // Donor ChildLocator names and the Plasma bones they drive, side by side.
        private static readonly string[,] names =
        {
            { "Pelvis", "hip" }, { "Stomach", "spine" }, { "Chest", "upperchest" }, { "Head", "head" },
            { "UpperArmL", "upper_arm.L" }, { "UpperArmR", "upper_arm.R" }, { "LowerArmL", "forearm.L" }, { "LowerArmR", "forearm.R" },
            { "HandL", "hand.L" }, { "HandR", "hand.R" }, { "ThighL", "thigh.L" }, { "ThighR", "thigh.R" },
            { "CalfL", "shin.L" }, { "CalfR", "shin.R" }, { "FootL", "foot.L" }, { "FootR", "foot.R" }
        };

        public Pair[] pairs = Array.Empty<Pair>();
        public SkinnedMeshRenderer[] renderers = Array.Empty<SkinnedMeshRenderer>();
        public bool animateBones = true;

        public void Configure(Transform[] bones, SkinnedMeshRenderer[] donorSkins, Transform visual, CharacterBody body)
        {
            var locator = GetComponent<ChildLocator>();
            var donorBones = new HashSet<Transform>(bones);
            // The first bone of a name wins, so a duplicate deeper in the visual is ignored.
            var targets = new Dictionary<string, Transform>();
            foreach (var bone in visual.GetComponentsInChildren<Transform>(true))
                if (!targets.ContainsKey(bone.name)) targets[bone.name] = bone;
            var found = new List<Pair>();
            for (var index = 0; locator && index < names.GetLength(0); index++)
            {
                var source = locator.FindChild(names[index, 0]);
                // Only donor bones gathered before the visual was added may drive a target.
                if (!source || !donorBones.Contains(source) || !targets.TryGetValue(names[index, 1], out var target)) continue;
                found.Add(new Pair { source = source, target = target, offset = Quaternion.Inverse(source.rotation) * target.rotation });
            }
            pairs = found.ToArray();
            // The split renderers are the enabled ones; the hidden sources are left out.
            renderers = visual.GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(r => r.enabled && !r.forceRenderingOff).ToArray();
        }

        void LateUpdate()
        {
            if (!animateBones) return;
            foreach (var pair in pairs)
                if (pair.source && pair.target) pair.target.rotation = pair.source.rotation * pair.offset;
        }
    }
}
