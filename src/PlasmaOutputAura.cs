/*
 * Draws a client-side outline around the plasma model's renderers while the Release buff lasts.
 * Spawn copies the renderer list from the model's PlasmaPose and attaches a Highlight starting at
 * strength 0. Each LateUpdate eases opacity toward 1, or toward 0 once stopping, over 0.22 s.
 * Strength is scaled by a slow pulse and by output power, and the colour drifts between pale blue
 * and pink. Losing the buff, death, 8.5 s of age or a call to Stop sets stopping, which is never
 * cleared, and the object is destroyed after fading out.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace GALVARO.Plasma
{
    [DefaultExecutionOrder(20040)]
    public sealed class PlasmaOutputAura : MonoBehaviour
    {
        readonly List<Renderer> sources = new();
        readonly List<Renderer> visible = new();
        CharacterBody body;
        Highlight outline;
        float age;
        float opacity;
        bool stopping;

        public static PlasmaOutputAura Spawn(CharacterBody body)
        {
            if (!body || !UnityEngine.Networking.NetworkClient.active)
                return null;
            var model = body.GetComponent<ModelLocator>();
            var pose = model && model.modelTransform ? model.modelTransform.GetComponent<PlasmaPose>() : null;
            // Without a PlasmaPose and at least one live renderer, no aura is made and null is
            // returned.
            if (!pose || pose.renderers == null)
                return null;
            var host = new GameObject("Plasma Output aura");
            var aura = host.AddComponent<PlasmaOutputAura>();
            aura.body = body;
            foreach (var renderer in pose.renderers)
            {
                if (renderer)
                    aura.sources.Add(renderer);
            }
            if (aura.sources.Count == 0)
            {
                Destroy(host);
                return null;
            }
            aura.outline = host.AddComponent<Highlight>();
            aura.outline.useForPingHighlight = false;
            aura.outline.highlightColor = Highlight.HighlightColor.custom;
            aura.outline.strength = 0f;
            aura.outline.isOn = true;
            aura.outline.SetTargetRendererList(aura.sources);
            Plugin.Log.LogDebug("Output aura follows " + aura.sources.Count + " model renderers.");
            return aura;
        }

        internal void Stop()
        {
            stopping = true;
        }

        void LateUpdate()
        {
            if (!body || !outline)
            {
                Destroy(gameObject);
                return;
            }
            age += Time.deltaTime;
            if (!body.HasBuff(Plugin.Release) || !body.healthComponent || !body.healthComponent.alive || age > 8.5f)
                stopping = true;
            // A step of deltaTime / 0.22 makes a full fade in or out take 0.22 s.
            opacity = Mathf.MoveTowards(opacity, stopping ? 0f : 1f, Time.deltaTime / 0.22f);
            if (stopping && opacity <= 0f)
            {
                Destroy(gameObject);
                return;
            }

            // Power 1.25 or more maps to 1. At full opacity and power, strength swings between
            // about 1.2 and 1.25 with the pulse.
            var power = Mathf.Clamp01(OutputController.Power(body) / 1.25f);
            var pulse = 0.96f + 0.04f * Mathf.Sin(age * 2.4f);
            var colour = Color.Lerp(
                new Color(0.72f, 0.91f, 1f),
                new Color(1f, 0.8f, 0.94f),
                0.5f + 0.5f * Mathf.Sin(age * 0.65f));
            colour = Color.Lerp(colour, Color.white, 0.48f);
            // The list is rebuilt every frame, so disabled, inactive or force-hidden renderers
            // drop out of the outline.
            visible.Clear();
            foreach (var renderer in sources)
            {
                if (renderer && renderer.enabled && renderer.gameObject.activeInHierarchy && !renderer.forceRenderingOff)
                    visible.Add(renderer);
            }
            outline.SetTargetRendererList(visible);
            outline.CustomColor = colour;
            outline.strength = opacity * pulse * (1f + 0.25f * power);
        }

        void OnDisable()
        {
            if (outline)
                outline.isOn = false;
        }
    }
}
