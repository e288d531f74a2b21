/*
 * Geometry helpers for skinned character meshes: flagging bones under optional body parts, turning
 * those flags into per-vertex flags, and measuring posed bounds. HiddenVertices checks each bone
 * with HiddenVariant, and Measure skins readable meshes itself from bind poses and live bone
 * transforms but bakes unreadable ones.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace GALVARO.Plasma;

internal static class PlasmaGeometry
{
    /// <summary>
    /// True when the bone or any ancestor is a named tail, long-hair or double-ear root, or any
    /// node starting with horns_.
    /// </summary>
    public static bool HiddenVariant(Transform bone)
    {
        for (Transform node = bone; node; node = node.parent)
        {
            string name = node.name;
            if (name == "tail_standard" || name == "tail_mech" || name == "tail_shark" || name == "hairlong_root" || name == "doubleears_root" || name.StartsWith("horns_")) return true;
        }
        return false;
    }

    public static bool[] HiddenVertices(SkinnedMeshRenderer renderer)
    {
        BoneWeight[] weights = renderer.sharedMesh.boneWeights;
        Transform[] available = renderer.bones;
        bool[] hidden = new bool[available.Length];
        // Flags are indexed like the bone indices in BoneWeight.
        for (int i = 0; i < available.Length; i++) hidden[i] = HiddenVariant(available[i]);
        bool[] vertices = new bool[renderer.sharedMesh.vertexCount];
        for (int i = 0; i < weights.Length; i++)
        {
            BoneWeight weight = weights[i];
            float influence = (hidden[weight.boneIndex0] ? weight.weight0 : 0f) + (hidden[weight.boneIndex1] ? weight.weight1 : 0f) + (hidden[weight.boneIndex2] ? weight.weight2 : 0f) + (hidden[weight.boneIndex3] ? weight.weight3 : 0f);
            // A vertex is hidden when hidden bones give it more than 0.001 of its weight; vertices
            // beyond the weight array stay false.
            vertices[i] = influence > 0.001f;
        }
        return vertices;
    }

    /// <summary>
    /// Bounds in root's local space of every indexed vertex in its current pose; with no usable
    /// renderer it returns a zero-size box at the origin.
    /// </summary>
    public static Bounds Measure(SkinnedMeshRenderer[] renderers, Transform root)
    {
        Bounds bounds = new Bounds();
        bool first = true;
        foreach (SkinnedMeshRenderer renderer in renderers)
        {
            if (!renderer || !renderer.sharedMesh || renderer.sharedMesh.vertexCount == 0 || renderer.sharedMesh.subMeshCount == 0) continue;
            Vector3[] source;
            bool baked = false;
            Mesh temporary = null;
            if (renderer.sharedMesh.isReadable) source = renderer.sharedMesh.vertices;
            else { temporary = new Mesh(); renderer.BakeMesh(temporary); source = temporary.vertices; baked = true; }
            Mesh geometry = temporary ? temporary : renderer.sharedMesh;
            // Only vertices that some submesh references count, so unused vertices cannot widen
            // the bounds.
            HashSet<int> indices = new HashSet<int>(geometry.GetIndices(0));
            for (int part = 1; part < geometry.subMeshCount; part++) indices.UnionWith(geometry.GetIndices(part));
            Matrix4x4[] transforms = Array.Empty<Matrix4x4>();
            BoneWeight[] weights = null;
            if (!baked)
            {
                Transform[] bones = renderer.bones;
                Matrix4x4[] bindPoses = renderer.sharedMesh.bindposes;
                weights = renderer.sharedMesh.boneWeights;
                transforms = new Matrix4x4[bindPoses.Length];
                // Each matrix takes a vertex from bind space through the bone's current world
                // transform into root space.
                for (int bone = 0; bone < bindPoses.Length; bone++) transforms[bone] = root.worldToLocalMatrix * bones[bone].localToWorldMatrix * bindPoses[bone];
            }
            foreach (int index in indices)
            {
                Vector3 point;
                // Baked vertices, or meshes whose weights don't match their vertex count, go
                // through the renderer transform alone.
                if (!baked && weights.Length == source.Length)
                {
                    BoneWeight weight = weights[index];
                    Vector3 vertex = source[index];
                    // Linear blend skinning over the four weighted bones.
                    point = transforms[weight.boneIndex0].MultiplyPoint3x4(vertex) * weight.weight0 +
                        transforms[weight.boneIndex1].MultiplyPoint3x4(vertex) * weight.weight1 +
                        transforms[weight.boneIndex2].MultiplyPoint3x4(vertex) * weight.weight2 +
                        transforms[weight.boneIndex3].MultiplyPoint3x4(vertex) * weight.weight3;
                }
                else point = root.InverseTransformPoint(renderer.transform.TransformPoint(source[index]));
                // The first point seeds the box so the origin is not included by accident.
                if (first) { bounds = new Bounds(point, Vector3.zero); first = false; }
                else bounds.Encapsulate(point);
            }
            // Frees the baked mesh created for this renderer.
            if (temporary) UnityEngine.Object.Destroy(temporary);
        }
        return bounds;
    }
}
