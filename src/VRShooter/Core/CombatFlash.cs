using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace VRShooter.Core
{
    /// <summary>
    /// Shared white-flash feedback for hits and death. Uses a cheap shared
    /// white material; does nothing if the shader is unavailable. Runtime only.
    /// </summary>
    public static class CombatFlash
    {
        private static Material _whiteMaterial;
        // Each flashing renderer's own property block, held until Restore puts it back.
        private static readonly ConditionalWeakTable<Renderer, MaterialPropertyBlock> _blocks = new ConditionalWeakTable<Renderer, MaterialPropertyBlock>();

        /// <summary>
        /// Callers must capture each renderer's sharedMaterials before calling this, because
        /// Restore needs those arrays to undo the flash.
        /// </summary>
        public static void Apply(Renderer[] renderers)
        {
            if (renderers == null) return;
            Material mat = WhiteMaterial;
            if (mat == null) return;

            foreach (Renderer r in renderers)
            {
                if (r == null) continue;
                Material[] mats = r.sharedMaterials;
                // One slot per existing material keeps the submesh count, so every submesh turns
                // white.
                Material[] slots = new Material[mats.Length];
                for (int i = 0; i < slots.Length; i++) slots[i] = mat;
                // Assigning sharedMaterials avoids creating a material instance per renderer on
                // every flash.
                r.sharedMaterials = slots;
                // Clears per-renderer overrides so block colours don't tint the white; a flash that
                // restarts keeps the block captured first.
                if (!_blocks.TryGetValue(r, out _))
                {
                    var block = new MaterialPropertyBlock();
                    r.GetPropertyBlock(block);
                    _blocks.Add(r, block);
                }
                r.SetPropertyBlock(null);
            }
        }

        /// <summary>Restore previously-captured sharedMaterials arrays and the property blocks Apply cleared.</summary>
        public static void Restore(Dictionary<Renderer, Material[]> originals)
        {
            // Renderers destroyed since capture are skipped.
            if (originals == null) return;
            foreach (var kv in originals)
            {
                Renderer r = kv.Key;
                if (r == null) continue;
                r.sharedMaterials = kv.Value;
                if (_blocks.TryGetValue(r, out MaterialPropertyBlock block))
                {
                    _blocks.Remove(r);
                    r.SetPropertyBlock(block);
                }
            }
        }

        private static Material WhiteMaterial
        {
            get
            {
                if (_whiteMaterial != null) return _whiteMaterial;
                // The Resources copy is tried first, then a lookup by shader name; with neither
                // available, flashes do nothing.
                Shader sh = Resources.Load<Shader>("Shaders/MobileFlashWhite");
                if (sh == null) sh = Shader.Find("VRShooter/MobileFlashWhite");
                if (sh == null) return null;
                _whiteMaterial = new Material(sh);
                _whiteMaterial.name = "Runtime Full White Flash";
                // Not saved with scenes and not unloaded on scene change; it is built once and
                // reused for the rest of the session.
                _whiteMaterial.hideFlags = HideFlags.HideAndDontSave;
                return _whiteMaterial;
            }
        }
    }
}
