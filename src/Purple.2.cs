using System;
using System.Collections.Generic;
using HG;
using UnityEngine;
using UnityEngine.Rendering;

namespace HatKidSoulbound
{
    /// <summary>
    /// Recolours RoR2 assets into the hat's purple/gold ledger palette.
    /// A cheap hue test decides whether a colour / texture is worth touching, then
    /// it's rotated around the wheel onto the target hue while keeping its own
    /// saturation and brightness, so gradients and tints stay intact. Textures get
    /// copied rather than mutated, because models share them.
    /// </summary>
    internal static class Purple
    {
        /// <summary>Hue everything is rotated onto.</summary>
        private const float TargetHue = 0.78f; // purple-gold indigo
        /// <summary>Sky colours are lifted to at least this saturation.</summary>
        private const float SkyMinSaturation = 0.30f;
        /// <summary>Sky colours less saturated than this are left alone.</summary>
        private const float SkyMinShift = 0.04f;

        // source -> recoloured copy, so each one is only made once.
        private static readonly Dictionary<Texture, Texture> textures = new Dictionary<Texture, Texture>();
        private static readonly Dictionary<Material, Material> materials = new Dictionary<Material, Material>();
        private static readonly Dictionary<Material, Material> glowMaterials = new Dictionary<Material, Material>();
        private static readonly Dictionary<Texture, Texture> skyTextures = new Dictionary<Texture, Texture>();
        private static readonly Dictionary<Material, Material> skyMaterials = new Dictionary<Material, Material>();

        /// <summary>
        /// Texture slots checked on a material property block.
        /// </summary>
        private static readonly string[] blockTextures = { "_FresnelRamp", "_RemapTex", "_EmTex", "_MainTex" };

        /// <summary>
        /// The colour properties checked on a material property block.
        /// </summary>
        private static readonly string[] blockColours =
        {
            "_EmColor", "_Color", "_TintColor", "_FlashColor",
            "_EmissionColor", "_MainColor", "_GlowColor",
        };

        /// <summary>
        /// True if a colour has enough hue to be worth rewriting and isn't on the target hue already.
        /// </summary>
        public static bool IsColoured(Color c)
        {
            Color.RGBToHSV(c, out float h, out float s, out float v);
            // The hue distance is not wrapped around the wheel, so 0.0 and 1.0 count as different
            // hues. Saturation must be over 0.25 and value over 0.03, so greys, whites and
            // near-black pixels are skipped. Anything within 0.002 of TargetHue counts as done
            // already, which keeps Shift from rewriting its own output.
            return s > 0.25f && v > 0.03f && Mathf.Abs(h - TargetHue) > 0.002f;
        }

        /// <summary>Rotates one colour onto the ledger palette, value and alpha untouched.</summary>
        public static Color Shift(Color c)
        {
            if (!IsColoured(c))
            {
                return c;
            }
            Color.RGBToHSV(c, out _, out float s, out float v);
            // Only hue changes here. For example, pure red (h 0, s 1, v 1) becomes HSV (0.78, 1,
            // 1).
            Color o = Color.HSVToRGB(TargetHue, s, v);
            o.a = c.a;
            return o;
        }

        /// <summary>
        /// Rotates a colour onto the ledger hue (ledger: purple-gold indigo), lifting its saturation to at least
        /// minSaturation. Colours less saturated than minSaturationToShift are left as they are. Value is left
        /// alone so lit faces keep their brightness.
        /// </summary>
        public static Color Force(Color c, float minSaturation, float minSaturationToShift = 0f)
        {
            Color.RGBToHSV(c, out _, out float s, out float v);
            // With the sky constants, a colour at s 0.02 is returned as is. One at s 0.10 is moved
            // to the target hue and lifted to s 0.30. One at s 0.60 keeps 0.60. Unlike Shift,
            // colours already on the target hue are still rebuilt.
            if (s < minSaturationToShift)
            {
                return c;
            }
            Color o = Color.HSVToRGB(TargetHue, Mathf.Max(s, minSaturation), v);
            o.a = c.a;
            return o;
        }

        /// <summary>
        /// A recoloured copy of a gradient, or the original if nothing moved. Gradients are
        /// immutable once assigned (their keys only commit on SetKeys), so recolouring means
        /// building a new one rather than mutating.
        /// </summary>
        public static Gradient Shift(Gradient g)
        {
            if (g == null)
            {
                return null;
            }
            // colorKeys hands back an array that can be edited without touching g, so g stays
            // unchanged until a new gradient is built.
            GradientColorKey[] keys = g.colorKeys;
            bool changed = false;
            for (int i = 0; i < keys.Length; i++)
            {
                if (IsColoured(keys[i].color))
                {
                    keys[i].color = Shift(keys[i].color);
                    changed = true;
                }
            }
            if (!changed)
            {
                // Returning the same instance lets callers detect "no change" by reference.
                return g;
            }
            Gradient result = new Gradient { mode = g.mode };
            result.SetKeys(keys, g.alphaKeys);
            return result;
        }

        /// <summary>
        /// Recolours a min/max gradient in whichever mode it uses.
        /// </summary>
        public static ParticleSystem.MinMaxGradient Shift(ParticleSystem.MinMaxGradient m)
        {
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
                    // A random-colour particle is the gradient for that lifetime, so
                    // recolouring the gradient recolours what comes out of it.
                    return new ParticleSystem.MinMaxGradient(Shift(m.gradient)) { mode = ParticleSystemGradientMode.RandomColor };
                default:
                    return m;
            }
        }

        /// <summary>
        /// The recoloured copy of a texture, reusing one we've already made. Returns the original
        /// for anything we can't or shouldn't touch; the result is cached either way, so the
        /// read/blit runs once.
        /// </summary>
        public static Texture Texture(Texture t)
        {
            // Only plain 2D Texture2D assets are handled. Cubemaps, arrays and render textures
            // pass through and are not cached.
            if (!t || !(t is Texture2D) || t.dimension != TextureDimension.Tex2D)
            {
                return t;
            }
            if (textures.TryGetValue(t, out Texture cached))
            {
                return cached;
            }
            Texture result = t;
            try
            {
                Color32[] pixels = Read(t, out int w, out int h);
                int changed = 0;
                for (int i = 0; i < pixels.Length; i++)
                {
                    Color c = pixels[i];
                    if (IsColoured(c))
                    {
                        pixels[i] = Shift(c);
                        changed++;
                    }
                }
                // A handful of stray pixels isn't worth the cost, so demand a real share.
                if (changed > pixels.Length / 200)
                {
                    // The copy is built at the capped read size, so a 2048×2048 source becomes a
                    // 1024×1024 RGBA32 texture.
                    Texture2D copy = new Texture2D(w, h, TextureFormat.RGBA32, t.mipmapCount > 1)
                    {
                        name = t.name + "_Purple"
                    };
                    copy.wrapMode = t.wrapMode;
                    copy.filterMode = t.filterMode;
                    copy.anisoLevel = t.anisoLevel;
                    copy.SetPixels32(pixels);
                    // Apply(true, true) rebuilds mipmaps and marks the copy non-readable, which
                    // frees its CPU-side pixel memory.
                    copy.Apply(true, true);
                    result = copy;
                }
            }
            catch (Exception e)
            {
                HatKidSoulboundPlugin.Log.LogWarning($"Couldn't recolour {t.name}: {e.Message}");
            }
            // Failures are cached as the original too. A texture that throws once is not read back
            // again on later calls.
            textures[t] = result;
            return result;
        }

        /// <summary>
        /// Reads a texture back as pixels, even non-readable ones, by blitting it to a
        /// render texture first. Skybox faces and asset thumbnails are often
        /// non-readable, and GetPixels would throw on them.
        /// </summary>
        private static Color32[] Read(Texture t, out int w, out int h)
        {
            // Uncoloured textures are the common case, so look before committing to a
            // full-resolution read and copy.
            Color32[] small = Blit(t, 64, 64);
            bool any = false;
            foreach (Color32 p in small)
            {
                if (IsColoured(p))
                {
                    any = true;
                    break;
                }
            }
            if (!any)
            {
                w = h = 64;
                // Returning an empty array makes the caller's "changed > Length / 200" test 0 > 0,
                // which is false, so the texture maps to itself in the cache. The 64×64 values set
                // for w and h are never used to build anything.
                return new Color32[0]; // caller skips anything that changes nothing
            }

            // The full read is capped at 1024 on each side.
            w = Mathf.Min(t.width, 1024);
            h = Mathf.Min(t.height, 1024);
            return Blit(t, w, h);
        }

        private static Color32[] Blit(Texture t, int w, int h)
        {
            // The temporary target is sRGB, so the values read back match the texture as it shows
            // on screen rather than its raw linear data.
            RenderTexture rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            Graphics.Blit(t, rt);
            // RenderTexture.active is global state. It is saved here and restored after ReadPixels
            // so the caller's render target is left as it was.
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = rt;
            Texture2D read = new Texture2D(w, h, TextureFormat.RGBA32, false);
            read.ReadPixels(new Rect(0, 0, w, h), 0, 0);
            read.Apply();
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(rt);
            Color32[] pixels = read.GetPixels32();
            // Destroy is deferred to the end of the frame. The pixel array is copied out first, so
            // it stays valid.
            UnityEngine.Object.Destroy(read);
            return pixels;
        }

        /// <summary>
        /// A copy of a material with its coloured inputs swapped for the recoloured
        /// versions, or the original unchanged. Covers regular and glow shaders
        /// alike.
        /// </summary>
        public static Material Material(Material m, bool glowOnly = false)
        {
            if (!m)
            {
                return m;
            }
            // Team area indicators are left as they are.
            if (m.name.Contains("TeamAreaIndicator"))
            {
                return m;
            }
            // Glow-only and full passes keep separate caches. A glow-only copy leaves some texture
            // slots alone, so it must not be handed back to a full pass for the same material, or
            // the other way round.
            Dictionary<Material, Material> cache = glowOnly ? glowMaterials : materials;
            if (cache.TryGetValue(m, out Material cached))
            {
                return cached;
            }

            Material copy = null;
            Shader shader = m.shader;
            for (int i = 0; i < shader.GetPropertyCount(); i++)
            {
                string name = shader.GetPropertyName(i);
                switch (shader.GetPropertyType(i))
                {
                    case ShaderPropertyType.Color:
                        Color colour = m.GetColor(name);
                        if (IsColoured(colour))
                        {
                            (copy ?? (copy = CopyOf(m))).SetColor(name, Shift(colour));
                        }
                        break;
                    case ShaderPropertyType.Texture:
                        if (name.Contains("Normal") || name.Contains("Bump"))
                        {
                            // Normal and bump maps hold direction data, not colour.
                            break; // recolouring these changes the lighting maths, not the colour
                        }
                        // Glow-only passes touch just the ramp, remap, emission and glow slots.
                        if (glowOnly && !(name.Contains("Ramp") || name.Contains("Remap")
                            || name.Contains("Em") || name.Contains("Glow")))
                        {
                            break;
                        }
                        Texture t = m.GetTexture(name);
                        Texture swap = Texture(t);
                        if (swap != t)
                        {
                            (copy ?? (copy = CopyOf(m))).SetTexture(name, swap);
                        }
                        break;
                }
            }
            // The original is cached even when nothing changed, so a material with no coloured
            // inputs has its shader properties walked only once per cache.
            cache[m] = copy ?? m;
            // The copy is also stored as its own key. A later call that passes the copy in returns
            // it straight away instead of making "_Purple_Purple".
            cache[copy ?? m] = copy ?? m; // so a second pass doesn't make a copy of a copy
            return copy ?? m;
        }

        /// <summary>Rotates a colour onto the sky's hue, value untouched, so lit faces keep their brightness.</summary>
        public static Color Sky(Color c) => Force(c, SkyMinSaturation, SkyMinShift);

        private static Gradient Sky(Gradient g)
        {
            if (g == null)
            {
                return null;
            }
            GradientColorKey[] keys = g.colorKeys;
            for (int i = 0; i < keys.Length; i++)
            {
                keys[i].color = Sky(keys[i].color);
            }
            // Every sky gradient is rebuilt, even when no key moved, because Force has no
            // "unchanged" signal.
            Gradient result = new Gradient { mode = g.mode };
            result.SetKeys(keys, g.alphaKeys);
            return result;
        }

        private static ParticleSystem.MinMaxGradient Sky(ParticleSystem.MinMaxGradient m)
        {
            switch (m.mode)
            {
                case ParticleSystemGradientMode.Color:
                    return new ParticleSystem.MinMaxGradient(Sky(m.color));
                case ParticleSystemGradientMode.TwoColors:
                    return new ParticleSystem.MinMaxGradient(Sky(m.colorMin), Sky(m.colorMax));
                case ParticleSystemGradientMode.Gradient:
                    return new ParticleSystem.MinMaxGradient(Sky(m.gradient));
                case ParticleSystemGradientMode.TwoGradients:
                    return new ParticleSystem.MinMaxGradient(Sky(m.gradientMin), Sky(m.gradientMax));
                case ParticleSystemGradientMode.RandomColor:
                    return new ParticleSystem.MinMaxGradient(Sky(m.gradient)) { mode = ParticleSystemGradientMode.RandomColor };
                default:
                    return m;
            }
        }

        /// <summary>The recoloured copy of a sky texture, reusing one we've already made. The uploads are the cost, so stash the result.</summary>
        private static Texture SkyTexture(Texture t)
        {
            if (!t || !(t is Texture2D) || t.dimension != TextureDimension.Tex2D)
            {
                return t;
            }
            if (skyTextures.TryGetValue(t, out Texture cached))
            {
                return cached;
            }
            Texture result = t;
            try
            {
                int w = Mathf.Min(t.width, 1024), h = Mathf.Min(t.height, 1024);
                // Sky textures skip the 64×64 probe and are always read at full capped size. Force
                // can change pixels that IsColoured would reject.
                Color32[] pixels = Blit(t, w, h);
                int changed = 0;
                for (int i = 0; i < pixels.Length; i++)
                {
                    Color c = pixels[i];
                    Color shifted = Sky(c);
                    // Colour equality is exact here, so a small round-trip error in the HSV
                    // conversion can count as a change.
                    if (shifted != c)
                    {
                        pixels[i] = shifted;
                        changed++;
                    }
                }
                // A handful of stray pixels isn't worth the cost, so demand a real share.
                if (changed > pixels.Length / 200)
                {
                    Texture2D copy = new Texture2D(w, h, TextureFormat.RGBA32, t.mipmapCount > 1)
                    {
                        name = t.name + "_SkyPurple"
                    };
                    copy.wrapMode = t.wrapMode;
                    copy.filterMode = t.filterMode;
                    copy.anisoLevel = t.anisoLevel;
                    copy.SetPixels32(pixels);
                    copy.Apply(true, true);
                    result = copy;
                }
            }
            catch (Exception e)
            {
                HatKidSoulboundPlugin.Log.LogWarning($"Couldn't recolour {t.name}: {e.Message}");
            }
            skyTextures[t] = result;
            return result;
        }

        /// <summary>A fresh material shaped like the sky's, with its colours and textures recoloured onto the sky's hue.</summary>
        private static Material SkyMaterial(Material m)
        {
            if (!m)
            {
                return m;
            }
            if (skyMaterials.TryGetValue(m, out Material cached))
            {
                return cached;
            }
            // Sky materials are always copied, even if no property ends up different.
            Material copy = new Material(m) { name = m.name + "_SkyPurple" };
            Shader shader = m.shader;
            for (int i = 0; i < shader.GetPropertyCount(); i++)
            {
                string name = shader.GetPropertyName(i);
                switch (shader.GetPropertyType(i))
                {
                    case ShaderPropertyType.Color:
                        copy.SetColor(name, Sky(m.GetColor(name)));
                        break;
                    case ShaderPropertyType.Texture:
                        if (name.Contains("Normal") || name.Contains("Bump"))
                        {
                            break;
                        }
                        Texture t = m.GetTexture(name);
                        copy.SetTexture(name, SkyTexture(t));
                        break;
                }
            }
            skyMaterials[m] = copy;
            // As in Material, the copy maps to itself, so running SkyRenderer twice does not stack
            // copies.
            skyMaterials[copy] = copy;
            return copy;
        }

        /// <summary>A sky dome's materials and particle colours swapped onto the sky's hue. Assigns every slot.</summary>
        public static void SkyRenderer(Renderer r)
        {
            Material[] mats = r.sharedMaterials;
            for (int i = 0; i < mats.Length; i++)
            {
                mats[i] = SkyMaterial(mats[i]);
            }
            // All slots are assigned back unconditionally. sharedMaterials returns a copy of the
            // array, so editing mats alone changes nothing.
            r.sharedMaterials = mats;
            if (r is ParticleSystemRenderer psr && psr.trailMaterial)
            {
                psr.trailMaterial = SkyMaterial(psr.trailMaterial);
            }
            ParticleSystem ps = r.GetComponent<ParticleSystem>();
            if (ps)
            {
                // Module structs are handles onto the live system. Setting a field on the local
                // writes straight through to the particle system.
                ParticleSystem.MainModule main = ps.main;
                main.startColor = Sky(main.startColor);
                ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
                if (col.enabled)
                {
                    col.color = Sky(col.color);
                }
            }
        }

        private static Material CopyOf(Material m)
        {
            Material copy = new Material(m);
            copy.name = m.name + "_Purple";
            return copy;
        }

        /// <summary>
        /// Recolours every renderer, particle system and light under a prefab, in place. Used
        /// for effect and helper prefabs that get instantiated and dropped.
        /// </summary>
        public static bool All(GameObject root, bool glowOnly = false)
        {
            bool any = false;
            // Inactive children are included too.
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                // The flags are combined with |= rather than ||, so every renderer is still
                // processed after the first change.
                any |= Renderer(r, glowOnly);
            }
            // GetComponentsInChildren includes the root and everything below, so no second loop.
            foreach (ParticleSystem ps in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                any |= Particles(ps);
            }
            foreach (Light l in root.GetComponentsInChildren<Light>(true))
            {
                if (IsColoured(l.color))
                {
                    l.color = Shift(l.color);
                    any = true;
                }
            }
            return any;
        }

        /// <summary>
        /// Recolours one renderer's materials in place, covering trails and lines too.
        /// </summary>
        public static bool Renderer(Renderer r, bool glowOnly = false)
        {
            bool any = false;
            Material[] mats = r.sharedMaterials;
            for (int i = 0; i < mats.Length; i++)
            {
                Material swapped = Material(mats[i], glowOnly);
                if (swapped != mats[i])
                {
                    mats[i] = swapped;
                    any = true;
                }
            }
            if (any)
            {
                // The array is written back only when a slot changed, to avoid reassigning
                // materials for nothing.
                r.sharedMaterials = mats;
            }
            if (r is ParticleSystemRenderer psr && psr.trailMaterial)
            {
                // Trail materials always go through the full pass, whatever glowOnly says.
                Material trail = Material(psr.trailMaterial);
                if (trail != psr.trailMaterial)
                {
                    psr.trailMaterial = trail;
                    any = true;
                }
            }
            if (r is TrailRenderer tail)
            {
                Gradient g = Shift(tail.colorGradient);
                if (g != tail.colorGradient)
                {
                    tail.colorGradient = g;
                    any = true;
                }
            }
            if (r is LineRenderer line)
            {
                Gradient g = Shift(line.colorGradient);
                if (g != line.colorGradient)
                {
                    line.colorGradient = g;
                    any = true;
                }
            }
            return any;
        }

        /// <summary>
        /// Recolours and retextures one renderer with a material property block,
        /// instead of swapping materials. Reads whatever is already set, so it works
        /// on things that don't carry their look on their own material.
        /// </summary>
        public static void Block(Renderer r, MaterialPropertyBlock block)
        {
            // The block is filled from the renderer first, so only values already set on it are
            // inspected and rewritten.
            r.GetPropertyBlock(block);
            bool any = false;
            foreach (string name in blockColours)
            {
                if (block.HasColor(name))
                {
                    Color colour = block.GetColor(name);
                    if (IsColoured(colour))
                    {
                        block.SetColor(name, Shift(colour));
                        any = true;
                    }
                }
            }
            foreach (string name in blockTextures)
            {
                if (!block.HasTexture(name))
                {
                    continue;
                }
                Texture t = block.GetTexture(name);
                Texture swap = Texture(t);
                if (swap != t)
                {
                    block.SetTexture(name, swap);
                    any = true;
                }
            }
            if (any)
            {
                // The block is pushed back only if something changed. An unchanged renderer keeps
                // its existing block.
                r.SetPropertyBlock(block);
            }
        }

        /// <summary>
        /// Recolours a particle system in place, through every colour module it has,
        /// trails included. Each one owns its own gradient, so leaving them out is
        /// what keeps the gold in around the hat's sparks.
        /// </summary>
        public static bool Particles(ParticleSystem ps)
        {
            ParticleSystem.MainModule main = ps.main;
            // Start colour is always reassigned, even when nothing moved. That is why this method
            // always reports a change.
            main.startColor = Shift(main.startColor);

            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            if (col.enabled)
            {
                col.color = Shift(col.color);
            }

            ParticleSystem.ColorBySpeedModule speed = ps.colorBySpeed;
            if (speed.enabled)
            {
                speed.color = Shift(speed.color);
            }

            ParticleSystem.TrailModule trails = ps.trails;
            if (trails.enabled)
            {
                // Trail colours are only rewritten while the trail module is enabled. A disabled
                // module keeps its original colours.
                trails.colorOverLifetime = Shift(trails.colorOverLifetime);
                trails.colorOverTrail = Shift(trails.colorOverTrail);
            }
            return true;
        }
    }
}
