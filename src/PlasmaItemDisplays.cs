/*
 * Moves a character's item display mounts from its original rig onto Plasma's rig and refits the
 * display rules to Plasma's shape. Configure walks each ChildLocator entry up to its nearest
 * mapped source bone and creates a holder under that pair's target bone. It then swaps the entry's
 * transform for the holder. Measure gives each mount donor and target mesh bounds, which set
 * per-axis ratios and a uniform scale. Fit and FitLegacy then move ParentedPrefab rules in a
 * copied rule set, and the copy replaces the model's own.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace GALVARO.Plasma
{
    internal static class PlasmaItemDisplays
    {
        /// <summary>
        /// Per-locator-entry state shared between Configure and Fit; bounds and flags are filled by
        /// reference from Measure.
        /// </summary>
        private sealed class Mount
        {
            public Transform original;
            public Transform replacement;
            public Matrix4x4 donorFrame;
            public Matrix4x4 targetFrame;
            /// <summary>
            /// Maps a point in the locator child's local space into its mapped bone's local space,
            /// so rule positions can be compared with bone-relative bounds.
            /// </summary>
            public Matrix4x4 ruleToBone;
            public Bounds donorBounds;
            public Bounds targetBounds;
            public bool hasDonor;
            public bool hasTarget;
            /// <summary>
            /// Stay at one when either side has no measured vertices, so Fit leaves those rules
            /// unchanged.
            /// </summary>
            public Vector3 ratio = Vector3.one;
            public float scale = 1f;
        }

        internal static void Configure(GameObject model, Transform visual, SkinnedMeshRenderer[] donorSkins, SkinnedMeshRenderer[] plasmaSkins, PlasmaPose.Pair[] pairs)
        {
            var locator = model.GetComponent<ChildLocator>();
            var character = model.GetComponent<CharacterModel>();
            if (!locator || !character || !character.itemDisplayRuleSet) return;
            var donorBones = new Dictionary<Transform, Matrix4x4>();
            // Records each donor bone's bind-time world matrix, the skin's world matrix times the
            // inverse bind pose. When several skins share a bone, the first one seen wins.
            foreach (var skin in donorSkins)
                if (skin.sharedMesh)
                {
                    var poses = skin.sharedMesh.bindposes;
                    var bones = skin.bones;
                    for (var index = 0; index < poses.Length && index < bones.Length; index++)
                        if (bones[index] && !donorBones.ContainsKey(bones[index]))
                            donorBones[bones[index]] = skin.transform.localToWorldMatrix * poses[index].inverse;
                }
            // Sources must be unique, since ToDictionary throws on a repeated key.
            var pairsBySource = pairs.Where(p => p.source && p.target).ToDictionary(p => p.source, p => p);
            var mountsByChildName = new Dictionary<string, Mount>();
            var pairsField = typeof(ChildLocator).GetField("transformPairs", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // The entries array is cloned so the locator's own array is not edited in place. The
            // altered copy is written back only after the loop.
            var locatorEntries = (ChildLocator.NameTransformPair[])((ChildLocator.NameTransformPair[])pairsField.GetValue(locator)).Clone();
            for (var index = 0; index < locatorEntries.Length; index++)
            {
                var original = locatorEntries[index].transform;
                if (!original) continue;
                var parent = original;
                while (parent && !pairsBySource.ContainsKey(parent)) parent = parent.parent;
                if (!parent) continue;
                var pair = pairsBySource[parent];
                // Prefers the bind pose; a bone with no skin binding falls back to its current
                // world matrix.
                if (!donorBones.TryGetValue(parent, out var donorFrame)) donorFrame = parent.localToWorldMatrix;
                var rotation = donorFrame.rotation;
                var donorScale = donorFrame.lossyScale;
                // Rebuilt from translation, rotation and scale alone, so any shear in the source
                // matrix is dropped.
                donorFrame = Matrix4x4.TRS(donorFrame.MultiplyPoint3x4(Vector3.zero), rotation, donorScale);
                // Removing the pair's offset from the target rotation lines the target frame up
                // with the donor bone's axes. The donor scale is kept so the two frames share
                // units.
                var targetFrame = Matrix4x4.TRS(pair.target.position, pair.target.rotation * Quaternion.Inverse(pair.offset), donorScale);
                var holder = new GameObject("PlasmaItem_" + locatorEntries[index].name).transform;
                holder.SetParent(pair.target, false);
                var local = parent.InverseTransformPoint(original.position);
                // The child's offset from its bone is replayed in the target frame, so the holder
                // sits where the original child would sit on Plasma's bone.
                holder.position = targetFrame.MultiplyPoint3x4(local);
                holder.rotation = targetFrame.rotation * Quaternion.Inverse(parent.rotation) * original.rotation;
                var parentScale = pair.target.lossyScale;
                // Divides out the new parent's world scale so the holder's world scale matches the
                // original child's.
                holder.localScale = new Vector3(SafeScale(original.lossyScale.x, parentScale.x), SafeScale(original.lossyScale.y, parentScale.y), SafeScale(original.lossyScale.z, parentScale.z));
                var mount = new Mount
                {
                    original = parent,
                    replacement = holder,
                    donorFrame = donorFrame,
                    targetFrame = targetFrame,
                    ruleToBone = parent.worldToLocalMatrix * original.localToWorldMatrix
                };
                // Donor bounds come from donor vertices owned by this source bone, in donor-frame
                // space. Target bounds come from Plasma vertices owned by the target bone; on the
                // head only renderers named "Body…" count.
                Measure(donorSkins, pair.source, pairsBySource.Keys, donorFrame.inverse, ref mount.donorBounds, ref mount.hasDonor, false);
                Measure(plasmaSkins, pair.target, pairs.Select(p => p.target), targetFrame.inverse, ref mount.targetBounds, ref mount.hasTarget, pair.target.name == "head");
                if (mount.hasDonor && mount.hasTarget)
                {
                    var donorSize = mount.donorBounds.size;
                    var targetSize = mount.targetBounds.size;
                    // Example: donor size (0.2, 0.4, 0.2) and target size (0.3, 0.4, 0.1) give
                    // ratios (1.5, 1, 0.5).
                    mount.ratio = new Vector3(Ratio(targetSize.x, donorSize.x), Ratio(targetSize.y, donorSize.y), Ratio(targetSize.z, donorSize.z));
                    // The uniform scale is the geometric mean of the ratios, clamped. For (1.5, 1,
                    // 0.5) the product is 0.75, so the scale is about 0.91; an even 1.5 on each
                    // axis would clamp to 1.4.
                    mount.scale = Mathf.Clamp(Mathf.Pow(mount.ratio.x * mount.ratio.y * mount.ratio.z, 0.33333334f), 0.65f, 1.4f);
                }
                mountsByChildName[locatorEntries[index].name] = mount;
                locatorEntries[index].transform = holder;
            }
            pairsField.SetValue(locator, locatorEntries);
            var ruleSet = character.itemDisplayRuleSet;
            // The rule set is copied so the shared asset keeps its original rules for other
            // models.
            var fitted = UnityEngine.Object.Instantiate(ruleSet);
            fitted.name = "HRPlasmaItemDisplays";
            // The group array is cloned because its elements are structs that are rewritten in
            // place below.
            var groups = ruleSet.keyAssetRuleGroups == null ? Array.Empty<ItemDisplayRuleSet.KeyAssetRuleGroup>() : (ItemDisplayRuleSet.KeyAssetRuleGroup[])ruleSet.keyAssetRuleGroups.Clone();
            for (var index = 0; index < groups.Length; index++)
                groups[index].displayRuleGroup = Fit(groups[index].displayRuleGroup, mountsByChildName);
            fitted.keyAssetRuleGroups = groups;
            FitLegacy(ruleSet, fitted, "namedItemRuleGroups", mountsByChildName);
            FitLegacy(ruleSet, fitted, "namedEquipmentRuleGroups", mountsByChildName);
            character.itemDisplayRuleSet = fitted;
            Plugin.Log.LogInfo($"Plasma item mounts: {mountsByChildName.Count} attached to Plasma's rig; {mountsByChildName.Values.Count(m => m.hasDonor && m.hasTarget)} calibrated from mesh bounds.");
        }
        /// <summary>
        /// Falls back to 1 when the divisor is about zero, which avoids an infinite scale.
        /// </summary>
        private static float SafeScale(float value, float divisor)
        {
            return Mathf.Abs(divisor) > 0.00001f ? value / divisor : 1f;
        }
        private static float Ratio(float value, float divisor)
        {
            // Donor extents of 0.02 or less are too small to compare and give 1. Other ratios are
            // held between half and double.
            return divisor > 0.02f ? Mathf.Clamp(value / divisor, 0.5f, 2f) : 1f;
        }
        private static void Measure(SkinnedMeshRenderer[] renderers, Transform group, IEnumerable<Transform> mapped, Matrix4x4 frame, ref Bounds bounds, ref bool found, bool faceOnly)
        {
            var mappedSet = new HashSet<Transform>(mapped);
            foreach (var renderer in renderers)
            {
                var mesh = renderer.sharedMesh;
                // Unreadable meshes have no CPU-side vertex data and are skipped.
                if (!mesh || !mesh.isReadable || faceOnly && !renderer.name.StartsWith("Body")) continue;
                var weights = mesh.boneWeights;
                var vertices = mesh.vertices;
                var bones = renderer.bones;
                // A mesh without one bone weight per vertex cannot be assigned to bones, so it is
                // skipped.
                if (weights.Length != vertices.Length) continue;
                var used = new HashSet<int>();
                // Only vertices used by some submesh are measured, so unused vertices cannot
                // stretch the bounds.
                for (var sub = 0; sub < mesh.subMeshCount; sub++) used.UnionWith(mesh.GetIndices(sub));
                var groupsByBone = new Transform[bones.Length];
                for (var bone = 0; bone < bones.Length; bone++)
                {
                    var parent = bones[bone];
                    while (parent && !mappedSet.Contains(parent)) parent = parent.parent;
                    groupsByBone[bone] = parent;
                }
                // Active blend shapes are applied to the copied vertices using their last frame.
                // The renderer's 0–100 weight is turned into a factor, so the bounds follow the
                // shaped mesh.
                for (var blend = 0; blend < mesh.blendShapeCount; blend++)
                {
                    var weight = renderer.GetBlendShapeWeight(blend) / 100f;
                    if (Mathf.Abs(weight) < 0.001f) continue;
                    var delta = new Vector3[vertices.Length];
                    mesh.GetBlendShapeFrameVertices(blend, mesh.GetBlendShapeFrameCount(blend) - 1, delta, null, null);
                    for (var vertex = 0; vertex < vertices.Length; vertex++) vertices[vertex] += delta[vertex] * weight;
                }
                foreach (var vertex in used)
                {
                    var weight = weights[vertex];
                    // Each vertex belongs to its single strongest bone; on a tie the lower slot
                    // wins.
                    var bone = weight.boneIndex0;
                    var strength = weight.weight0;
                    if (weight.weight1 > strength) { bone = weight.boneIndex1; strength = weight.weight1; }
                    if (weight.weight2 > strength) { bone = weight.boneIndex2; strength = weight.weight2; }
                    if (weight.weight3 > strength) bone = weight.boneIndex3;
                    if (bone >= groupsByBone.Length || groupsByBone[bone] != group) continue;
                    var point = frame.MultiplyPoint3x4(renderer.transform.TransformPoint(vertices[vertex]));
                    // The first matching point starts a zero-size box and later points grow it.
                    // Bounds therefore build up across all renderers given.
                    if (!found)
                    {
                        bounds = new Bounds(point, Vector3.zero);
                        found = true;
                    }
                    else bounds.Encapsulate(point);
                }
            }
        }
        private static DisplayRuleGroup Fit(DisplayRuleGroup group, Dictionary<string, Mount> mounts)
        {
            // Groups without rules pass through unchanged.
            if (group.rules == null) return group;
            // Cloned so the source asset's rule array is not changed through the shared reference.
            group.rules = (ItemDisplayRule[])group.rules.Clone();
            for (var index = 0; index < group.rules.Length; index++)
            {
                var rule = group.rules[index];
                // Only parented prefab rules naming a relocated child are touched; all others are
                // copied unchanged.
                if (rule.ruleType != ItemDisplayRuleType.ParentedPrefab || rule.childName == null || !mounts.TryGetValue(rule.childName, out var mount)) continue;
                if (mount.hasDonor && mount.hasTarget)
                {
                    // The rule's offset, taken relative to the donor bounds centre, is scaled per
                    // axis and re-centred on the target bounds. Example: bone point (0, 0.3, 0),
                    // donor centre (0, 0.1, 0), ratio (1, 0.5, 1) and target centre (0, 0.2, 0)
                    // give (0, 0.3, 0).
                    var bone = mount.ruleToBone.MultiplyPoint3x4(rule.localPos);
                    var target = mount.targetBounds.center + Vector3.Scale(bone - mount.donorBounds.center, mount.ratio);
                    // The fitted point goes from target-frame space to world, then into the
                    // holder's local space that the rule is parented to.
                    rule.localPos = mount.replacement.InverseTransformPoint(mount.targetFrame.MultiplyPoint3x4(target));
                    rule.localScale *= mount.scale;
                }
                group.rules[index] = rule;
            }
            return group;
        }
        private static void FitLegacy(ItemDisplayRuleSet original, ItemDisplayRuleSet fitted, string name, Dictionary<string, Mount> mounts)
        {
            var field = typeof(ItemDisplayRuleSet).GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field == null) return;
            // Missing fields or non-array values are left as the copy already holds them.
            if (!(field.GetValue(original) is Array groups)) return;
            groups = (Array)groups.Clone();
            for (var index = 0; index < groups.Length; index++)
            {
                // Elements come back boxed, so the field is set on the box, which is then stored
                // back into the array.
                var group = groups.GetValue(index);
                var ruleGroupField = group.GetType().GetField("displayRuleGroup");
                ruleGroupField.SetValue(group, Fit((DisplayRuleGroup)ruleGroupField.GetValue(group), mounts));
                groups.SetValue(group, index);
            }
            field.SetValue(fitted, groups);
        }
    }
}
