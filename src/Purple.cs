using System;
using System.Collections.Generic;
using UnityEngine;

namespace HatKidSoulbound;

/// <summary>
/// Shifts the colours of VFX towards purple: materials, textures, gradients, particle
/// colours and lights are rewritten on recoloured copies. Hue goes to the palette while
/// saturation and value stay, so a gold star becomes a purple star instead of a white one.
/// The original materials and textures are never modified.
/// </summary>
internal static class Purple
{
    /// <summary>
    /// This is a hue on Unity's 0..1 circle, 0.78 × 360 ≈ 281 degrees.
    /// </summary>
    private const float TargetHue = 0.78f;

    private static readonly Dictionary<Texture, Texture> allTextures = new();
    private static readonly Dictionary<Texture, Texture> greenTextures = new();
    private static readonly Dictionary<Material, Material> allMaterials = new();
    private static readonly Dictionary<Material, Material> greenMaterials = new();
    private static readonly Dictionary<Material, Material> allGlowMaterials = new();
    private static readonly Dictionary<Material, Material> greenGlowMaterials = new();

    // Hue range that counts as green while only the green family is recoloured.
    private const float GreenMin = 0.13f;
    /// <summary>
    /// The range 0.13 to 0.55 is roughly 47 to 198 degrees of hue.
    /// </summary>
    private const float GreenMax = 0.55f;

    private static bool greenOnly;

    /// <summary>
    /// Until the returned scope is disposed, only green-family colours count as coloured.
    /// </summary>
    public static IDisposable GreenFamily()
    {
        // The previous flag is captured, so nested scopes restore the outer setting rather than
        // always clearing it.
        var restore = new Restore(greenOnly);
        greenOnly = true;
        return restore;
    }

    private sealed class Restore : IDisposable
    {
        private readonly bool previous;
        public Restore(bool previous) => this.previous = previous;
        public void Dispose() => greenOnly = previous;
    }

    private static Dictionary<Texture, Texture> textures => greenOnly ? greenTextures : allTextures;
    private static Dictionary<Material, Material> materials => greenOnly ? greenMaterials : allMaterials;
    private static Dictionary<Material, Material> glowMaterials => greenOnly ? greenGlowMaterials : allGlowMaterials;

    public static bool IsGreenFamily(Color c)
    {
        Color.RGBToHSV(c, out var h, out _, out _);
        // Both bounds are exclusive, so a hue of exactly 0.13 or 0.55 is not green.
        return h > GreenMin && h < GreenMax;
    }

    public static bool IsColoured(Color c)
    {
        Color.RGBToHSV(c, out var h, out var s, out var v);
        // In green-only mode, anything outside the green range is uncoloured before the saturation
        // and value tests are applied.
        if (greenOnly && !(h > GreenMin && h < GreenMax)) return false;
        // Greys, near-black pixels and anything within 0.002 of the target hue count as
        // uncoloured. This keeps an already purple colour from being shifted again.
        return s > 0.25f && v > 0.03f && Mathf.Abs(h - TargetHue) > 0.002f;
    }

    /// <summary>
    /// Counts the colours Shift has moved, so Particles can tell whether it changed anything.
    /// </summary>
    private static int shifts;

    public static Color Shift(Color c)
    {
        if (!IsColoured(c)) return c;
        shifts++;
        Color.RGBToHSV(c, out _, out var s, out var v);
        // The HDR flag stops the result being clamped to 0..1, so emission colours brighter than 1
        // keep their intensity after the hue change.
        var shifted = Color.HSVToRGB(TargetHue, s, v, true);
        // HSV carries no alpha, so the original alpha is put back.
        shifted.a = c.a;
        return shifted;
    }

    /// <summary>
    /// Moves a colour to the target hue regardless of how coloured it is, raising its
    /// saturation to at least <paramref name="minSaturation"/>. Colours below
    /// <paramref name="minSaturationToShift"/> saturation are left alone.
    /// </summary>
    public static Color Force(Color c, float minSaturation, float minSaturationToShift = 0f)
    {
        Color.RGBToHSV(c, out var h, out var s, out var v);
        if (s < minSaturationToShift) return c;
        // With the sky settings, a pale colour at saturation 0.1 becomes target hue at 0.3. A
        // colour at 0.02 is below 0.04 and is returned unchanged.
        var n = Color.HSVToRGB(TargetHue, Mathf.Max(s, minSaturation), v, true);
        n.a = c.a;
        return n;
    }

    public static Gradient Shift(Gradient g)
    {
        if (g is null) return null;
        var keys = g.colorKeys;
        var changed = false;
        for (var i = 0; i < keys.Length; i++)
            if (IsColoured(keys[i].color))
            {
                keys[i].color = Shift(keys[i].color);
                changed = true;
            }

        // When nothing changed, the same instance is returned, and callers detect a change by
        // reference comparison. Edits only ever go into a new Gradient.
        if (!changed) return g;
        var n = new Gradient { mode = g.mode };
        n.SetKeys(keys, g.alphaKeys);
        return n;
    }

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
                // The constructor sets Gradient mode, so RandomColor is restored afterwards.
                var randomColor = new ParticleSystem.MinMaxGradient(Shift(m.gradient));
                randomColor.mode = ParticleSystemGradientMode.RandomColor;
                return randomColor;
            default:
                return m;
        }
    }

    /// <summary>
    /// A recoloured copy of a 2D texture, or the texture itself when too little of it is
    /// coloured. Ramps and masks are where many VFX keep their colour.
    /// </summary>
    public static Texture Texture(Texture t)
    {
        // Cubemaps, texture arrays, render textures and other non-2D textures are returned
        // unchanged.
        if (!t || t is not Texture2D || t.dimension != UnityEngine.Rendering.TextureDimension.Tex2D)
            return t;

        // Green-only and full recolouring give different results, so each mode has its own cache.
        if (textures.TryGetValue(t, out var done)) return done;
        Texture result = t;

        try
        {
            var pixels = Read(t, out var w, out var h);
            var changed = 0;
            for (var i = 0; i < pixels.Length; i++)
            {
                Color c = pixels[i];
                if (!IsColoured(c)) continue;
                pixels[i] = Shift(c);
                changed++;
            }

            
            // More than 0.5% of the pixels must change before a copy is made. For a 1024x1024 read
            // that is at least 5,243 of 1,048,576 pixels. An empty read from the sample check
            // gives 0 > 0, so the original texture is kept.
            if (changed > pixels.Length / 200)
            {
                var recoloured = new Texture2D(w, h, TextureFormat.RGBA32, t.mipmapCount > 1)
                {
                    name = t.name + "_Purple",
                    wrapMode = t.wrapMode,
                    filterMode = t.filterMode,
                    anisoLevel = t.anisoLevel,
                };
                recoloured.SetPixels32(pixels);
                // Dropping the CPU copy saves memory. Later reads still work because they go
                // through Blit, not GetPixels.
                recoloured.Apply(updateMipmaps: true, makeNoLongerReadable: true);
                result = recoloured;
            }
        }
        catch (Exception ex)
        {
            // One texture that refuses to read is no reason to miss the rest of the VFX.
            HatKidSoulboundPlugin.Log.LogWarning($"Couldn't recolour {t.name}: {ex.Message}");
        }

        // Failures are cached too, as the original texture, so a texture that cannot be read is
        // not retried on every call.
        textures[t] = result;
        return result;
    }

    /// <summary>
    /// Through a render target rather than GetPixels on the texture itself, since the
    /// texture may not be readable. A small sample is checked first, and the full read is
    /// skipped when nothing in it is coloured.
    /// </summary>
    private static Color32[] Read(Texture t, out int w, out int h)
    {
        
        // A 64x64 sample is 4,096 pixels. It is cheap enough to check before reading a texture of
        // up to 1024x1024.
        var pixels = Blit(t, 64, 64);
        var any = false;
        foreach (var c in pixels) if (IsColoured(c)) { any = true; break; }
        if (!any)
        {
            w = h = 64;
            return Array.Empty<Color32>();
        }

        // Larger textures are read downscaled by the blit. For example, 2048x512 becomes a
        // 1024x512 copy.
        w = Mathf.Min(t.width, 1024);
        h = Mathf.Min(t.height, 1024);
        return Blit(t, w, h);
    }

    private static Color32[] Blit(Texture t, int w, int h)
    {
        var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32,
            RenderTextureReadWrite.sRGB);
        // The previously active render target is saved before the blit binds rt, and restored, so
        // whatever was bound before this call is still bound after it.
        var previous = RenderTexture.active;
        Graphics.Blit(t, rt);

        RenderTexture.active = rt;
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
        tex.ReadPixels(new Rect(0, 0, w, h), 0, 0);
        tex.Apply();
        RenderTexture.active = previous;
        RenderTexture.ReleaseTemporary(rt);

        // The pixels are copied out before the temporary texture is destroyed.
        var pixels = tex.GetPixels32();
        UnityEngine.Object.Destroy(tex);
        return pixels;
    }

    /// <summary>
    /// A recoloured copy of the material, or the same one when it had nothing coloured.
    /// </summary>
    public static Material Material(Material m, bool glowOnly = false)
    {
        if (!m) return m;
        // Team area indicators are left as they are.
        if (m.name.Contains("TeamAreaIndicator")) return m;
        // Glow-only touches fewer textures, so its results are cached apart from full recolours.
        var cache = glowOnly ? glowMaterials : materials;
        if (cache.TryGetValue(m, out var done)) return done;

        Material result = null;
        var s = m.shader;
        for (var i = 0; i < s.GetPropertyCount(); i++)
        {
            var name = s.GetPropertyName(i);

            switch (s.GetPropertyType(i))
            {
                case UnityEngine.Rendering.ShaderPropertyType.Color:
                    var c = m.GetColor(name);
                    if (!IsColoured(c)) break;
                    (result ??= new Material(m) { name = m.name + "_Purple" }).SetColor(name, Shift(c));
                    break;

                case UnityEngine.Rendering.ShaderPropertyType.Texture:
                    // Normal maps and bump maps are data, not colour, so they are skipped.
                    // For glow-only recolouring just the ramp, remap, emission and glow
                    // textures are touched.
                    if (!name.Contains("Normal") && !name.Contains("Bump")
                        && (!glowOnly || name.Contains("Ramp") || name.Contains("Remap")
                        || name.Contains("Em") || name.Contains("Glow")))
                    {
                        var t = m.GetTexture(name);
                        // A null texture comes back as null and is excluded by the pattern. An
                        // unchanged texture compares equal to itself and is skipped.
                        if (Texture(t) is { } purple && purple != t)
                            (result ??= new Material(m) { name = m.name + "_Purple" }).SetTexture(name, purple);
                    }

                    break;
            }
        }

        // Keyed under the result as well, so a recoloured copy is never recoloured again.
        cache[m] = result ?? m;
        // When nothing changed, this maps the material to itself, so it is not inspected again.
        cache[result ?? m] = result ?? m;
        return result ?? m;
    }

    /// <summary>
    /// How sky effects are tinted: heavier than the VFX, forced to the target hue with a
    /// minimum saturation.
    /// </summary>
    public static Color Sky(Color c) => Force(c, SkyMinSaturation, SkyMinShift);

    private static readonly Dictionary<Texture, Texture> skyTextures = new();
    private static readonly Dictionary<Material, Material> skyMaterials = new();

    private const float SkyMinSaturation = 0.3f;
    private const float SkyMinShift = 0.04f;

    private static Gradient Sky(Gradient g)
    {
        if (g is null) return null;
        var keys = g.colorKeys;
        // Every key goes through Sky, and a new Gradient is always returned, even when no key
        // changed.
        for (var i = 0; i < keys.Length; i++) keys[i].color = Sky(keys[i].color);
        var n = new Gradient { mode = g.mode };
        n.SetKeys(keys, g.alphaKeys);
        return n;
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
                var randomColor = new ParticleSystem.MinMaxGradient(Sky(m.gradient));
                randomColor.mode = ParticleSystemGradientMode.RandomColor;
                return randomColor;
            default:
                return m;
        }
    }

    private static Texture SkyTexture(Texture t)
    {
        if (!t || t is not Texture2D || t.dimension != UnityEngine.Rendering.TextureDimension.Tex2D)
            return t;
        if (skyTextures.TryGetValue(t, out var done)) return done;

        Texture result = t;
        try
        {
            // The sky path reads the whole texture at once, with no 64x64 sample check first.
            var w = Mathf.Min(t.width, 1024);
            var h = Mathf.Min(t.height, 1024);
            var pixels = Blit(t, w, h);

            var changed = 0;
            for (var i = 0; i < pixels.Length; i++)
            {
                Color c = pixels[i];
                Color n = Sky(c);
                // Sky returns the colour untouched below the minimum saturation to shift, so an
                // equal result means the pixel is left as it is.
                if (n == c) continue;
                pixels[i] = n;
                changed++;
            }

            if (changed > pixels.Length / 200)
            {
                var recoloured = new Texture2D(w, h, TextureFormat.RGBA32, t.mipmapCount > 1)
                {
                    name = t.name + "_SkyPurple",
                    wrapMode = t.wrapMode,
                    filterMode = t.filterMode,
                    anisoLevel = t.anisoLevel,
                };
                recoloured.SetPixels32(pixels);
                recoloured.Apply(updateMipmaps: true, makeNoLongerReadable: true);
                result = recoloured;
            }
        }
        catch (Exception ex)
        {
            HatKidSoulboundPlugin.Log.LogWarning($"Couldn't recolour {t.name}: {ex.Message}");
        }

        skyTextures[t] = result;
        return result;
    }

    private static Material SkyMaterial(Material m)
    {
        if (!m) return m;
        if (skyMaterials.TryGetValue(m, out var done)) return done;

        // Unlike Material, the sky path always makes a copy, even when no property ends up
        // different.
        var copy = new Material(m) { name = m.name + "_SkyPurple" };
        var s = m.shader;
        for (var i = 0; i < s.GetPropertyCount(); i++)
        {
            var name = s.GetPropertyName(i);
            switch (s.GetPropertyType(i))
            {
                case UnityEngine.Rendering.ShaderPropertyType.Color:
                    copy.SetColor(name, Sky(m.GetColor(name)));
                    break;
                case UnityEngine.Rendering.ShaderPropertyType.Texture:
                    if (!name.Contains("Normal") && !name.Contains("Bump"))
                        copy.SetTexture(name, SkyTexture(m.GetTexture(name)));
                    break;
            }
        }

        skyMaterials[m] = copy;
        // And keyed back onto itself, or the copy gets recoloured again and the shift
        // compounds.
        skyMaterials[copy] = copy;
        return copy;
    }

    /// <summary>
    /// Applies the sky tint to one renderer: its materials, its trail material, and the
    /// colours of its particle system, including the particles already alive.
    /// </summary>
    public static void SkyRenderer(Renderer r)
    {
        // sharedMaterials hands back an array, so the edited array has to be assigned back to take
        // effect.
        var materials = r.sharedMaterials;
        for (var j = 0; j < materials.Length; j++) materials[j] = SkyMaterial(materials[j]);
        r.sharedMaterials = materials;

        // The trail material is not part of sharedMaterials, so it is handled on its own.
        if (r is ParticleSystemRenderer pr && pr.trailMaterial) pr.trailMaterial = SkyMaterial(pr.trailMaterial);

        var ps = r.GetComponent<ParticleSystem>();
        if (ps)
        {
            var main = ps.main;
            main.startColor = Sky(main.startColor);
            var overLifetime = ps.colorOverLifetime;
            if (overLifetime.enabled) overLifetime.color = Sky(overLifetime.color);
            Live(ps, Sky);
        }
    }

    /// <summary>
    /// Every renderer, particle system and light under the root.
    /// </summary>
    public static bool All(GameObject root, bool glowOnly = false)
    {
        var any = false;

        // Inactive children are included, so effects that are switched on later are already
        // recoloured.
        foreach (var r in root.GetComponentsInChildren<Renderer>(true))
            any |= Renderer(r, glowOnly);

        foreach (var ps in root.GetComponentsInChildren<ParticleSystem>(true))
            any |= Particles(ps);

        foreach (var l in root.GetComponentsInChildren<Light>(true))
            if (IsColoured(l.color))
            {
                l.color = Shift(l.color);
                any = true;
            }

        return any;
    }

    public static bool Renderer(Renderer r, bool glowOnly = false)
    {
        var any = false;

        var materials = r.sharedMaterials;
        for (var j = 0; j < materials.Length; j++)
        {
            var copy = Material(materials[j], glowOnly);
            if (copy == materials[j]) continue;
            materials[j] = copy;
            any = true;
        }

        // The array is only assigned back when at least one material changed.
        if (any) r.sharedMaterials = materials;

        if (r is ParticleSystemRenderer pr && pr.trailMaterial)
        {
            var copy = Material(pr.trailMaterial, glowOnly);
            if (copy != pr.trailMaterial)
            {
                pr.trailMaterial = copy;
                any = true;
            }
        }

        if (r is TrailRenderer tr)
        {
            var g = Shift(tr.colorGradient);
            if (g != tr.colorGradient)
            {
                tr.colorGradient = g;
                any = true;
            }
        }

        if (r is LineRenderer lr)
        {
            var g = Shift(lr.colorGradient);
            if (g != lr.colorGradient)
            {
                lr.colorGradient = g;
                any = true;
            }
        }

        return any;
    }

    /// <summary>
    /// Per-renderer property blocks sit over a shared material, so the material copy
    /// above cannot reach them.
    /// </summary>
    private static readonly string[] blockColours =
        { "_EmColor", "_Color", "_TintColor", "_FlashColor", "_EmissionColor", "_MainColor", "_GlowColor" };

    private static readonly string[] blockTextures =
        { "_FresnelRamp", "_RemapTex", "_EmTex", "_MainTex" };

    public static void Block(Renderer r, MaterialPropertyBlock block)
    {
        // This overwrites the block with the renderer's current values. The passed block only
        // serves as scratch storage.
        r.GetPropertyBlock(block);
        var changed = false;
        foreach (var name in blockColours)
        {
            if (!block.HasColor(name)) continue;
            var c = block.GetColor(name);
            if (!IsColoured(c)) continue;
            block.SetColor(name, Shift(c));
            changed = true;
        }

        foreach (var name in blockTextures)
        {
            if (!block.HasTexture(name)) continue;
            var t = block.GetTexture(name);
            var n = Texture(t);
            if (n == t) continue;
            block.SetTexture(name, n);
            changed = true;
        }

        // The block is only written back when at least one property changed.
        if (changed) r.SetPropertyBlock(block);
    }

    public static bool Particles(ParticleSystem ps)
    {
        var before = shifts;
        var main = ps.main;
        // Assigned unconditionally. Shift hands back the same colours when nothing in them is
        // coloured.
        main.startColor = Shift(main.startColor);

        var overLifetime = ps.colorOverLifetime;
        if (overLifetime.enabled) overLifetime.color = Shift(overLifetime.color);

        var bySpeed = ps.colorBySpeed;
        if (bySpeed.enabled) bySpeed.color = Shift(bySpeed.color);

        var trails = ps.trails;
        if (trails.enabled)
        {
            trails.colorOverLifetime = Shift(trails.colorOverLifetime);
            trails.colorOverTrail = Shift(trails.colorOverTrail);
        }

        // The colour modules only apply to particles emitted after they are set, so the
        // particles that already exist are recoloured as well.
        Live(ps, Shift);
        return shifts != before;
    }

    private static void Live(ParticleSystem ps, Func<Color, Color> recolour)
    {
        var n = ps.particleCount;
        if (n == 0) return;
        // The buffer is shared by every call and only grows, to the next power of two. For
        // example, 100 particles allocate 128 slots.
        if (live.Length < n) live = new ParticleSystem.Particle[Mathf.NextPowerOfTwo(n)];
        // The returned count may differ from particleCount, so only that many are recoloured and
        // written back.
        var c = ps.GetParticles(live);
        for (var i = 0; i < c; i++)
            live[i].startColor = recolour(live[i].startColor);

        ps.SetParticles(live, c);
    }

    private static ParticleSystem.Particle[] live = new ParticleSystem.Particle[64];
}
