/*
 * Lights up a target object by attaching an optional point light as a child and swapping emissive
 * copies into its renderers' material slots, then undoes both in Dispose. The constructor records
 * each changed renderer's original sharedMaterials array in originals and every material it
 * creates in copies, which is all Dispose needs to restore and destroy them. If any step throws,
 * the constructor disposes the partial work before rethrowing. HeldVisual is a static helper that
 * reads, through reflection, the right-hand item visual of a player.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MagicHammer
{
    internal sealed class Glow : IDisposable
    {
        GameObject lightObject;
        /// <summary>
        /// Maps each altered renderer to its sharedMaterials array from before the swap; only
        /// renderers with at least one replaced slot are entered.
        /// </summary>
        readonly Dictionary<Renderer, Material[]> originals =
            new Dictionary<Renderer, Material[]>();
        /// <summary>
        /// Every material created here; this object owns them and destroys them in Dispose.
        /// </summary>
        readonly List<Material> copies = new List<Material>();
        static readonly FieldInfo Equipment = AccessTools.Field(
            typeof(Humanoid), "m_visEquipment");
        static readonly FieldInfo RightVisual = AccessTools.Field(
            typeof(VisEquipment), "m_rightItemInstance");
        internal GameObject Target { get; private set; }

        internal static GameObject HeldVisual(Player player)
        {
            // Returns null when the visual equipment field is null; otherwise returns whatever the
            // right item instance field holds.
            var equipment = Equipment.GetValue(player);
            return equipment == null ? null : (GameObject)RightVisual.GetValue(equipment);
        }

        internal Glow(GameObject target, Plugin plugin)
        {
            Target = target;
            try
            {
                Color color;
                // A colour string that does not parse falls back to a fixed blue-tinted default.
                if (!ColorUtility.TryParseHtmlString(plugin.GlowColour.Value, out color))
                    color = new Color(.4f, .8f, 1f);
                // An intensity of zero or less skips the light entirely; emission below is handled
                // independently of it.
                if (plugin.GlowIntensity.Value > 0f)
                {
                    lightObject = new GameObject("MagicHammer_Glow");
                    lightObject.hideFlags = HideFlags.DontSave;
                    // Not keeping world position makes the 0.15 offset apply in the target's local
                    // space.
                    lightObject.transform.SetParent(target.transform, false);
                    lightObject.transform.localPosition = new Vector3(0f, .15f, 0f);
                    var light = lightObject.AddComponent<Light>();
                    light.type = LightType.Point;
                    light.color = color;
                    light.range = plugin.GlowRange.Value;
                    light.intensity = plugin.GlowIntensity.Value;
                    light.shadows = LightShadows.None;
                }
                // Zero or negative emission stops here, leaving every material untouched.
                if (plugin.Emission.Value <= 0f) return;
                foreach (var renderer in target.GetComponentsInChildren<Renderer>(true))
                {
                    var shared = renderer.sharedMaterials;
                    // The cloned array keeps untouched slots pointing at the same shared
                    // materials, so only emissive slots change.
                    var replacement = shared.Clone() as Material[];
                    bool changed = false;
                    for (int i=0; i<shared.Length; i++)
                    {
                        var source = shared[i];
                        if (source == null || (!source.HasProperty("_EmissionColor") &&
                            !source.HasProperty("_EmissiveColor"))) continue;
                        var copy = new Material(source);
                        copies.Add(copy);
                        copy.hideFlags = HideFlags.DontSave;
                        copy.EnableKeyword("_EMISSION");
                        // The colour is scaled by the emission value, e.g. emission 2 turns the
                        // default (.4, .8, 1) into RGB (.8, 1.6, 2).
                        if (copy.HasProperty("_EmissionColor"))
                            copy.SetColor("_EmissionColor", color *
                                plugin.Emission.Value);
                        if (copy.HasProperty("_EmissiveColor"))
                            copy.SetColor("_EmissiveColor", color *
                                plugin.Emission.Value);
                        replacement[i] = copy;
                        changed = true;
                    }
                    // Renderers without any emissive slot are neither recorded nor reassigned.
                    if (changed)
                    { originals[renderer] = shared; renderer.sharedMaterials = replacement; }
                }
            }
            catch { Dispose(); throw; }
        }

        public void Dispose()
        {
            if (lightObject != null) UnityEngine.Object.Destroy(lightObject);
            // Originals are put back before the copies are destroyed; renderers destroyed
            // meanwhile fail Unity's null check and are skipped.
            foreach (var entry in originals)
                if (entry.Key != null) entry.Key.sharedMaterials = entry.Value;
            foreach (var material in copies)
                if (material != null) UnityEngine.Object.Destroy(material);
            originals.Clear();
            copies.Clear();
        }
    }
}
