/*
 * Tests a plug-in that recolours the Seeker's teal effects, projectiles and Sojourn vehicle to
 * pink, but only for a body that counts as Lifeweaver. Each test starts from a fresh Host.Load and
 * then reads results back through Host's colour helpers and the local IsPink check. The first
 * group covers the whole jobs: registered pink effect copies, the added skin, effect spawning,
 * projectiles and Sojourn. The second group pins down the rules under them: which colours count,
 * how Shift treats colours, gradients, textures and materials, how an effect's owner is found, and
 * owners set late.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using LifeweaverSeeker;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>One load of the plug-in, as the game's loader does it, with the example's content.</summary>
public class PluginTests
{
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so the load runs once before every
    /// test method.
    /// </summary>
    public PluginTests() => Host.Load();

    /// <summary>
    /// Saturation must be above 0.25 and hue within 0.005 of 0.955, and value is ignored so bright
    /// HDR colours still pass. For example, hue 0.958 at saturation 0.5 is pink, while hue 0.962 is
    /// not.
    /// </summary>
    private static bool IsPink(Color c)
    {
        Color.RGBToHSV(c, out var h, out var s, out _);
        return s > 0.25f && Math.Abs(h - 0.955f) < 0.005f;
    }

    /// <summary>
    /// Spawns the original Host.Blast prefab with the given root object and origin, which defaults
    /// to the zero vector, and returns the instance so a test can check which copy appeared.
    /// </summary>
    private static GameObject Spawn(GameObject owner, Vector3 origin = default) => EffectManager.SpawnEffect(Host.Blast, new EffectData { rootObject = owner, origin = origin }, true);

    /// <summary>
    /// Pixels run in order, and the first `coloured` of them are Host.Teal while the rest are mid
    /// grey. For example, Texture(200, 100, 100) gives 100 teal pixels out of 20000.
    /// </summary>
    private static Texture2D Texture(int width, int height, int coloured)
    {
        var px = new Color32[width * height];
        for (var i = 0; i < px.Length; i++) px[i] = i < coloured ? Host.Teal : new Color(0.5f, 0.5f, 0.5f);
        var t = new Texture2D(width, height, TextureFormat.RGBA32, false);
        t.SetPixels32(px);
        return t;
    }

    /// <summary>
    /// The gradient has one colour key at time 0 and full alpha, so it evaluates to that colour
    /// along its whole length.
    /// </summary>
    private static Gradient Gradient(Color colour)
    {
        var g = new Gradient();
        g.SetKeys(new[] { new GradientColorKey(colour, 0) }, new[] { new GradientAlphaKey(1, 0) });
        return g;
    }

    // The jobs

    [Fact]
    public void Loading_MakesAndRegistersPinkCopiesOfColouredSeekerEffectsOnly()
    {
        // Harmony's Traverse reads the private static map from each original prefab to its pink
        // copy.
        var pink = Traverse.Create(typeof(PinkEffects)).Field("pinkByPrefab").GetValue<Dictionary<GameObject, GameObject>>();
        // The keys must be exactly Blast and Impact in name order, so no other Seeker effect gets
        // a copy.
        Assert.Equal(new[] { Host.Blast, Host.Impact }, pink.Keys.OrderBy(k => k.name));
        Assert.All(pink.Values, p => Assert.NotEqual(EffectIndex.Invalid, EffectCatalog.FindEffectIndexFromPrefab(p)));
        Assert.All(pink.Values, p => Assert.True(IsPink(Host.Colour(p))));
        // The original prefab keeps its teal, so the pink version is a separate copy.
        Assert.Equal(Host.Teal, Host.Colour(Host.Blast));

        // A start colour in two-gradient mode with a teal first gradient and an empty second one
        // still counts as coloured.
        var effect = new GameObject("MinGradientEffect");
        var main = effect.AddComponent<ParticleSystem>().main;
        main.startColor = new ParticleSystem.MinMaxGradient(Gradient(Host.Teal), new Gradient());
        Assert.True(Traverse.Create(typeof(PinkEffects)).Method("HasColour", effect).GetValue<bool>());
    }

    [Fact]
    public void Skin_HoldsPinkGhostForColouredProjectile_AndIsLifeweaverAnswersForItsWearerOnly()
    {
        // The checks read the last skin in the list as the added one.
        var skins = Host.SeekerBody.GetComponentInChildren<ModelSkinController>().skins;
        var ghost = Assert.Single(skins.Last().skinDefParams.projectileGhostReplacements);
        Assert.Same(Host.Projectile, ghost.projectilePrefab);
        Assert.True(IsPink(Host.Colour(ghost.projectileGhostReplacementPrefab)));
        // The added skin's first base skin is the body's first skin.
        Assert.Same(skins[0], skins.Last().baseSkins[0]);

        // A Seeker made with 1 counts as Lifeweaver and one made with 0 does not. A null body or a
        // body that is not a Seeker also answers false.
        Assert.True(LifeweaverController.IsLifeweaver(Host.Seeker(1, default)));
        Assert.False(LifeweaverController.IsLifeweaver(Host.Seeker(0, default)));
        Assert.False(LifeweaverController.IsLifeweaver(null));
        Assert.False(LifeweaverController.IsLifeweaver(Object.Instantiate(new GameObject("OtherBody")).AddComponent<CharacterBody>()));
    }

    [Fact]
    public void Effects_PinkCopySpawnsForLifeweaverByPrefabAndByIndex_OriginalForDefaultSeeker()
    {
        // Spawning by this catalog index must swap in the pink copy just as spawning by prefab
        // does.
        var index = EffectCatalog.FindEffectIndexFromPrefab(Host.Blast);
        var lifeweaver = Host.Seeker(1, default).gameObject;
        var other = Host.Seeker(0, default).gameObject;
        Assert.True(IsPink(Host.Colour(Spawn(lifeweaver))));
        Assert.True(IsPink(Host.Colour(EffectManager.SpawnEffect(index, new EffectData { rootObject = lifeweaver }, true))));
        // The clone's name comes from the original prefab, which shows that the default Seeker got
        // the unchanged effect.
        Assert.Equal("SeekerBlastEffect(Clone)", Spawn(other).name);
        Assert.Equal("SeekerBlastEffect(Clone)", EffectManager.SpawnEffect(index, new EffectData { rootObject = other }, true).name);
    }

    [Fact]
    public void Projectiles_LifeweaversAndItsGhostTurnPink_OthersStay()
    {
        var mine = Host.Fire(Host.Seeker(1, default));
        var other = Host.Fire(Host.Seeker(0, default));
        // The asserts run only after two frames, so the recolour does not have to happen inside
        // Fire itself.
        Time.RunFrames(2);
        Assert.True(IsPink(Host.Colour(mine.gameObject)));
        Assert.True(IsPink(Host.Colour(mine.ghost.gameObject)));
        Assert.Equal(Host.Teal, Host.Colour(other.gameObject));
        Assert.Equal(Host.Teal, Host.Colour(other.ghost.gameObject));
    }

    [Fact]
    public void Sojourn_VehicleAndTintPinkForLifeweaverOnly()
    {
        var lifeweaver = Host.Seeker(1, default);
        var other = Host.Seeker(0, default);
        var mine = Host.Ride(lifeweaver);
        var theirs = Host.Ride(other);
        Time.RunFrames(2);
        Assert.True(IsPink(Host.Colour(mine)));
        Assert.Equal(Host.Teal, Host.Colour(theirs));
        Assert.True(IsPink(Host.Tint(lifeweaver)));
        Assert.False(IsPink(Host.Tint(other)));
    }

    // The rules the jobs rest on

    [Theory]
    [InlineData(0.5f, 1f, 1f, true)]
    [InlineData(0.97f, 1f, 1f, false)]
    [InlineData(0.5f, 0.2f, 1f, false)]
    [InlineData(0.5f, 1f, 0.02f, false)]
    public void IsColoured_SaturatedBrightHuesAwayFromPinkOnly(float h, float s, float v, bool coloured)
        => Assert.Equal(coloured, Pink.IsColoured(Color.HSVToRGB(h, s, v, true)));

    [Fact]
    public void Shift_KeepsSaturationHdrValueAndAlpha()
    {
        // The input has hue (2 + 0.5) / 6 ≈ 0.417, saturation 1 and HDR value 2. After the shift
        // only the hue moves to 0.955, and alpha stays at 0.5.
        var shifted = Pink.Shift(new Color(0f, 2f, 1f, 0.5f));
        Color.RGBToHSV(shifted, out var h, out var s, out var v);
        Assert.Equal(0.955f, h, 3);
        Assert.Equal(1f, s, 3);
        Assert.Equal(2f, v, 3);
        Assert.Equal(0.5f, shifted.a);
    }

    [Fact]
    public void Shift_GradientCopiedOnlyWhenChanged_RandomColorModeKept()
    {
        var grey = Gradient(new Color(0.5f, 0.5f, 0.5f));
        // A grey gradient has nothing to shift, so the same instance comes back. A trail with that
        // gradient makes Renderer return false.
        Assert.Same(grey, Pink.Shift(grey));
        var trail = new GameObject("trail").AddComponent<TrailRenderer>();
        trail.colorGradient = grey;
        Assert.False(Pink.Renderer(trail));

        var teal = Gradient(Host.Teal);
        // The RandomColor mode must survive the shift, and the source teal gradient must stay
        // untouched, so the shifted gradient is a copy.
        var random = new ParticleSystem.MinMaxGradient(teal) { mode = ParticleSystemGradientMode.RandomColor };
        var shifted = Pink.Shift(random);
        Assert.Equal(ParticleSystemGradientMode.RandomColor, shifted.mode);
        Assert.True(IsPink(shifted.gradient.colorKeys[0].color));
        Assert.Equal(Host.Teal, teal.colorKeys[0].color);
    }

    [Fact]
    public void Texture_CopiedPastTheColouredShare_CappedAt1024_OnlyPlain2D()
    {
        // With 100 teal pixels out of 20000 the same texture comes back, and with 101 a copy is
        // made.
        var few = Texture(200, 100, 100);
        Assert.Same(few, Pink.Texture(few));
        var enough = Texture(200, 100, 101);
        // An active render target is set first so the test can check that copying puts
        // RenderTexture.active back as it was.
        var target = RenderTexture.GetTemporary(8, 8, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        RenderTexture.active = target;
        Assert.NotSame(enough, Pink.Texture(enough));
        Assert.Same(target, RenderTexture.active);
        RenderTexture.active = null;

        // A 2048×4 source comes back 1024×4, and its pixels are readable and pink.
        var wide = Pink.Texture(Texture(2048, 4, 2048 * 4));
        Assert.Equal((1024, 4), (wide.width, wide.height));
        Assert.True(IsPink(((Texture2D)wide).GetPixels32()[0]));

        // A RenderTexture is not a plain Texture2D, so it is returned unchanged.
        Assert.Same(target, Pink.Texture(target));
    }

    [Fact]
    public void Material_SkipsNormalAndBumpMaps_CopiesTheRest()
    {
        // Even coloured textures are skipped when they sit in normal or bump map slots, so this
        // material comes back as the same instance.
        var maps = new Material(new Shader(("_NormalTex", ShaderPropertyType.Texture), ("_BumpMap", ShaderPropertyType.Texture)));
        maps.SetTexture("_NormalTex", Texture(8, 8, 64));
        maps.SetTexture("_BumpMap", Texture(8, 8, 64));
        Assert.Same(maps, Pink.Material(maps));

        var tinted = new Material(new Shader(("_TintColor", ShaderPropertyType.Color)));
        tinted.SetColor("_TintColor", Host.Teal);
        // The tint colour is shifted on a new material, and the source keeps its teal.
        var pink = Pink.Material(tinted);
        Assert.True(IsPink(pink.GetColor("_TintColor")));
        Assert.Equal(Host.Teal, tinted.GetColor("_TintColor"));
    }

    [Fact]
    public void Effects_OwnerFoundThroughChildOrModel_ElseNearestSeeker()
    {
        // The bodies stand 1000 units apart on x, so the nearest-body fallback below can tell them
        // apart.
        var lifeweaver = Host.Seeker(1, new Vector3(1000, 0, 0));
        var other = Host.Seeker(0, new Vector3(2000, 0, 0));
        var model = new GameObject("mdl");
        model.AddComponent<CharacterModel>().body = lifeweaver;
        // Each origin lies next to the other body, so only the owner can make these pink.
        Assert.True(IsPink(Host.Colour(Spawn(model, other.corePosition))));
        Assert.True(IsPink(Host.Colour(Spawn(new GameObject("hand", lifeweaver.gameObject), other.corePosition))));

        // With no root object the nearest Seeker decides. The point 1010 lies 10 from Lifeweaver,
        // and 1990 lies 10 from the other body.
        Assert.True(IsPink(Host.Colour(Spawn(null, new Vector3(1010, 0, 0)))));
        Assert.False(IsPink(Host.Colour(Spawn(null, new Vector3(1990, 0, 0)))));
        Object.Destroy(lifeweaver.gameObject);
        Object.Destroy(other.gameObject);
    }

    [Fact]
    public void Projectiles_WaitForAnOwnerSetAfterSpawn()
    {
        // The projectile is fired with no owner, gets one after two frames, and a single further
        // frame turns its ghost pink.
        var late = Host.Fire(null);
        Time.RunFrames(2);
        late.owner = Host.Seeker(1, default).gameObject;
        Time.RunFrames(1);
        Assert.True(IsPink(Host.Colour(late.ghost.gameObject)));
    }
}
