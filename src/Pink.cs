/*
 * Recolours colours, gradients, particle colour settings, textures and materials onto one pink
 * hue. It converts each colour to HSV, replaces the hue, and keeps saturation, value and alpha.
 * IsColoured decides what counts: the colour must be saturated, not near-black, and outside a
 * small band around the target hue, so pink input is left alone. Material walks a shader's colour
 * and texture properties and builds a copy only when something changes, using Texture, which reads
 * pixels back through a temporary render texture. Textures and materials are cached in static
 * dictionaries keyed by the source object, and All applies everything in place to a whole object
 * tree.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace LifeweaverSeeker
{
    /// <summary>
    /// Moves every saturated colour that isn't already pink onto the pink hue.
    /// Brightness and saturation are kept. Lookup is by hue, not by a colour table.
    /// </summary>
    internal static class Pink
    {
        // The pink hue, and how close to it counts as already pink.
        private const float TargetHue = 0.955f;
        /// <summary>
        /// Tolerance is a distance on the 0..1 hue wheel, compared against the shortest way round
        /// to TargetHue.
        /// </summary>
        private const float Tolerance = 0.02f;

        /// <summary>
        /// Shared test used by Shift, the gradient and texture passes, Material, All, and the
        /// effect code's colour checks.
        /// </summary>
        public static bool IsColoured(Color c)
        {
            Color.RGBToHSV(c, out var h, out var s, out var v);
            var distance = Mathf.Abs(h - TargetHue);
            // Hue wraps at 1, so the shorter way round the wheel is taken. Red at h = 0 is 0.955
            // away directly but 1 - 0.955 = 0.045 the other way, which is above 0.02, so red
            // counts as coloured. At h = 0.97 the distance is 0.015, so it is treated as already
            // pink.
            distance = Mathf.Min(distance, 1f - distance);
            // Low-value or near-grey pixels have no hue worth keeping.
            return s > 0.25f && v > 0.03f && distance > Tolerance;
        }

        /// <summary>Same brightness and saturation, pink hue.</summary>
        public static Color Shift(Color c)
        {
            if (!IsColoured(c)) return c;
            Color.RGBToHSV(c, out _, out var s, out var v);
            // With hdr true, HSVToRGB doesn't clamp values above 1, so bright HDR colours keep
            // their intensity. Alpha isn't part of HSV and is copied back separately.
            var result = Color.HSVToRGB(TargetHue, s, v, true);
            result.a = c.a;
            return result;
        }

        public static Gradient Shift(Gradient g)
        {
            if (g == null) return null;
            var keys = g.colorKeys;
            var changed = false;
            for (var i = 0; i < keys.Length; i++)
            {
                if (!IsColoured(keys[i].color)) continue;
                keys[i].color = Shift(keys[i].color);
                changed = true;
            }
            // When no key changed, the same instance is returned, and Renderer relies on this to
            // detect a change by reference. Otherwise the shifted keys go to a new Gradient with
            // the original alpha keys and mode, not into g.
            if (!changed) return g;
            var copy = new Gradient { mode = g.mode };
            copy.SetKeys(keys, g.alphaKeys);
            return copy;
        }

        public static ParticleSystem.MinMaxGradient Shift(ParticleSystem.MinMaxGradient m)
        {
            // Each mode reads only the fields it uses. Modes not listed are returned unchanged.
            switch (m.mode)
            {
                case ParticleSystemGradientMode.Color:
                    return new ParticleSystem.MinMaxGradient(Shift(m.color));
                case ParticleSystemGradientMode.TwoColors:
                    return new ParticleSystem.MinMaxGradient(Shift(m.colorMin), Shift(m.colorMax));
                case ParticleSystemGradientMode.Gradient:
                    return new ParticleSystem.MinMaxGradient(Shift(m.gradient));
                case ParticleSystemGradientMode.TwoGradients:
                    return new ParticleSystem.MinMaxGradient(Shift(m.gradientMin), Shift(m.gradientMax));
                case ParticleSystemGradientMode.RandomColor:
                    // The Gradient constructor leaves the result in Gradient mode, so the mode is
                    // set back to RandomColor afterwards.
                    var r = new ParticleSystem.MinMaxGradient(Shift(m.gradient));
                    r.mode = ParticleSystemGradientMode.RandomColor;
                    return r;
                default:
                    return m;
            }
        }

        /// <summary>
        /// Keyed by the source texture. The value is either the pink copy or the source itself, so
        /// textures that didn't change, or failed to read, aren't processed again.
        /// </summary>
        private static readonly Dictionary<Texture, Texture> textures = new Dictionary<Texture, Texture>();

        public static Texture Texture(Texture t)
        {
            // Only 2D textures are handled. Null or destroyed textures and other dimensions pass
            // through without being cached.
            if (!t || !(t is Texture2D) || t.dimension != TextureDimension.Tex2D) return t;
            if (textures.TryGetValue(t, out var cached)) return cached;
            Texture result = t;
            try
            {
                // Read returns an empty array when the 64x64 sample has no colour. In that case n
                // stays 0, 0 > 0 fails, and no copy is made.
                var px = Read(t, out var w, out var h);
                var n = 0;
                for (var i = 0; i < px.Length; i++)
                {
                    var c = (Color)px[i];
                    if (!IsColoured(c)) continue;
                    px[i] = (Color32)Shift(c);
                    n++;
                }
                // Only textures with a real share of coloured pixels get a copy at all.
                if (n > px.Length / 200)
                {
                    // Example: a 1024x1024 read has 1,048,576 pixels, and integer division by 200
                    // gives 5242, so at least 5243 pixels must have shifted. The copy takes the
                    // read size, which is capped at 1024, and has mipmaps only when the source has
                    // more than one level.
                    var copy = new Texture2D(w, h, TextureFormat.RGBA32, t.mipmapCount > 1);
                    copy.name = t.name + "_Pink";
                    copy.wrapMode = t.wrapMode;
                    copy.filterMode = t.filterMode;
                    copy.anisoLevel = t.anisoLevel;
                    copy.SetPixels32(px);
                    // Regenerates mipmaps from the new pixels, then drops the CPU-side pixel data.
                    copy.Apply(true, true);
                    result = copy;
                }
            }
            catch (System.Exception e)
            {
                LifeweaverSeekerPlugin.Log.LogWarning("Couldn't recolour " + t.name + ": " + e.Message);
            }
            // Stored even after an exception, so a texture that fails to read is not retried.
            textures[t] = result;
            return result;
        }

        /// <summary>Full size (at most 1024) if a 64x64 sample has any colour at all, otherwise nothing.</summary>
        private static Color32[] Read(Texture t, out int w, out int h)
        {
            // The 64x64 blit is a cheap check that avoids a full-size read of grey or already pink
            // textures. On that path w and h are set to 64, but the empty array carries no pixels.
            var small = Blit(t, 64, 64);
            var any = false;
            foreach (var p in small) if (IsColoured(p)) { any = true; break; }
            if (!any) { w = 64; h = 64; return new Color32[0]; }
            // Width and height are capped separately, so a 2048x512 source is read as 1024x512,
            // with Blit scaling the source into that size.
            w = Mathf.Min(t.width, 1024);
            h = Mathf.Min(t.height, 1024);
            return Blit(t, w, h);
        }

        private static Color32[] Blit(Texture t, int w, int h)
        {
            var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // Blit makes its target active, so the previous target is taken before it.
            var prev = RenderTexture.active;
            Graphics.Blit(t, rt);
            // ReadPixels reads from the active render texture, so rt must be active here. The
            // previous target is restored once the pixels are read.
            RenderTexture.active = rt;
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.ReadPixels(new Rect(0, 0, w, h), 0, 0);
            tex.Apply();
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            var px = tex.GetPixels32();
            // The readback texture only stages the pixels and is destroyed once they are copied
            // out.
            Object.Destroy(tex);
            return px;
        }

        /// <summary>
        /// Maps each source material to its pink copy or to itself, and each copy to itself.
        /// </summary>
        private static readonly Dictionary<Material, Material> materials = new Dictionary<Material, Material>();

        /// <summary>Copy of the material with every coloured texture and
        /// colour shifted, or the material itself when nothing changes.
        /// Results are cached per material.</summary>
        public static Material Material(Material m)
        {
            if (!m) return m;
            if (materials.TryGetValue(m, out var cached)) return cached;
            Material changed = null;
            var shader = m.shader;
            for (var i = 0; i < shader.GetPropertyCount(); i++)
            {
                var name = shader.GetPropertyName(i);
                switch (shader.GetPropertyType(i))
                {
                    case ShaderPropertyType.Color:
                        // The copy is made on the first property that changes and reused for the
                        // rest, so a material gets at most one copy however many properties shift.
                        var c = m.GetColor(name);
                        if (!IsColoured(c)) break;
                        (changed ?? (changed = Copy(m))).SetColor(name, Shift(c));
                        break;
                    case ShaderPropertyType.Texture:
                        // Normal maps aren't colour data and recolouring
                        // their encoding breaks the lighting.
                        if (name.Contains("Normal") || name.Contains("Bump")) break;
                        var tex = m.GetTexture(name);
                        var shifted = Texture(tex);
                        // Texture returns its input when nothing shifts, so a different reference
                        // means a pink copy exists.
                        if (shifted != tex) (changed ?? (changed = Copy(m))).SetTexture(name, shifted);
                        break;
                }
            }
            materials[m] = changed ?? m;
            // The copy also maps to itself, so passing an already pink material back in returns it
            // as-is instead of copying it again.
            materials[changed ?? m] = changed ?? m;
            return changed ?? m;
        }

        private static Material Copy(Material m) => new Material(m) { name = m.name + "_Pink" };

        public static bool All(GameObject root)
        {
            var changed = false;
            // Renderers get cached material copies, particle systems their colour modules, and
            // lights their colour directly. Any particle system makes the result true, because
            // Particles always reports a change.
            foreach (var r in root.GetComponentsInChildren<Renderer>(true)) changed |= Renderer(r);
            foreach (var ps in root.GetComponentsInChildren<ParticleSystem>(true)) changed |= Particles(ps);
            foreach (var l in root.GetComponentsInChildren<Light>(true))
            {
                if (!IsColoured(l.color)) continue;
                l.color = Shift(l.color);
                changed = true;
            }
            return changed;
        }

        public static bool Renderer(Renderer r)
        {
            var changed = false;
            // Materials are swapped in a local array, which is assigned back to the renderer only
            // when a slot changed.
            var ms = r.sharedMaterials;
            for (var i = 0; i < ms.Length; i++)
            {
                var copy = Material(ms[i]);
                if (copy == ms[i]) continue;
                ms[i] = copy;
                changed = true;
            }
            if (changed) r.sharedMaterials = ms;

            // A particle renderer's trail material is separate from its shared materials and is
            // handled on its own.
            if (r is ParticleSystemRenderer psr && psr.trailMaterial)
            {
                var copy = Material(psr.trailMaterial);
                if (copy != psr.trailMaterial) { psr.trailMaterial = copy; changed = true; }
            }
            if (r is TrailRenderer tr)
            {
                // The getter returns a new copy each time, so the one that was shifted is compared.
                var old = tr.colorGradient;
                var g = Shift(old);
                if (!ReferenceEquals(g, old)) { tr.colorGradient = g; changed = true; }
            }
            if (r is LineRenderer lr)
            {
                var old = lr.colorGradient;
                var g = Shift(old);
                if (!ReferenceEquals(g, old)) { lr.colorGradient = g; changed = true; }
            }
            return changed;
        }

        public static bool Particles(ParticleSystem ps)
        {
            // Particle module structs write through to their system, so assigning to these local
            // copies changes the system itself.
            var m = ps.main;
            m.startColor = Shift(m.startColor);

            var col = ps.colorOverLifetime;
            // Only enabled colour modules are touched. Start colour is always passed through
            // Shift.
            if (col.enabled) col.color = Shift(col.color);

            var cbs = ps.colorBySpeed;
            if (cbs.enabled) cbs.color = Shift(cbs.color);

            var trails = ps.trails;
            if (trails.enabled)
            {
                trails.colorOverLifetime = Shift(trails.colorOverLifetime);
                trails.colorOverTrail = Shift(trails.colorOverTrail);
            }
            // Returns true whether or not any colour actually moved.
            return true;
        }
    }
}
