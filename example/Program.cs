// The game's part and no more: content of its own under the Seeker's folder, the plug-in loaded as BepInEx loads it,
// the catalogs, then each job of the plug-in once, a line a job.
using System;
using System.Linq;
using BepInEx.Bootstrap;
using EntityStates.Seeker;
using HarmonyLib;
using LifeweaverSeeker;
using RoR2;
using RoR2.PostProcessing;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

/// <summary>
/// Holds the impact effect prefab of a projectile; Load points the projectile prefab's copy at
/// Impact, so every spawned projectile carries that reference.
/// </summary>
public class ProjectileImpact : MonoBehaviour { public GameObject impactEffect; }

/// <summary>
/// Builds the game's prefabs, puts them under their addressable keys, loads the plug-in, then fills
/// the catalogs; the other methods place Seekers, projectiles and vehicles in the scene so Main can
/// print the colours they end up with.
/// </summary>
public static class Host
{
    /// <summary>
    /// Start colour of every prefab Load builds except Dust, which starts grey, so a printed colour
    /// that is not teal did not come from Load.
    /// </summary>
    public static readonly Color Teal = new Color(0.1f, 0.7f, 0.6f);
    public static GameObject SeekerBody, Blast, Dust, Impact, Outside, Projectile, Ghost, Vehicle;
    /// <summary>
    /// Guards Load so that it runs once; the catalogs only append, so a second run would give the
    /// same prefabs second indices and load the plug-in again.
    /// </summary>
    private static bool loaded;

    /// <summary>A prefab whose particles start in the given colour.</summary>
    public static GameObject Prefab(string name, Color colour)
    {
        var go = new GameObject(name);
        // The main module writes through to its particle system, so setting startColor on this
        // local copy still sets the system's colour.
        var main = go.AddComponent<ParticleSystem>().main;
        main.startColor = new ParticleSystem.MinMaxGradient(colour);
        return go;
    }

    /// <summary>
    /// The EffectComponent is what ContentAddition.AddEffect checks for; a prefab without it is
    /// refused with false.
    /// </summary>
    public static GameObject Effect(string name, Color colour)
    {
        var go = Prefab(name, colour);
        go.AddComponent<EffectComponent>();
        return go;
    }

    /// <summary>
    /// Reads the first particle system in the object or its children, and only its single colour;
    /// in a two-colour or gradient mode that field keeps its default of all zeros.
    /// </summary>
    public static Color Colour(GameObject go) => go.GetComponentInChildren<ParticleSystem>().main.startColor.color;

    public static void Load()
    {
        if (loaded) return;
        loaded = true;
        // SeekerBody is built and put under its key before the plug-in loads, since AddSkin loads
        // it by that key and throws if the key holds nothing.
        SeekerBody = new GameObject("SeekerBody");
        SeekerBody.AddComponent<CharacterBody>();
        SeekerBody.AddComponent<EntityStateMachine>();
        // The model child starts with one skin, so the skin AddSkin appends gets index 1, the
        // index Seeker(1, ...) wears.
        new GameObject("mdlSeeker", SeekerBody).AddComponent<ModelSkinController>().skins = new[] { new SkinDef { name = "skinSeekerDefault" } };

        Blast = Effect("SeekerBlastEffect", Teal);
        Blast.AddComponent<Light>().color = Teal;
        // 8 by 8 gives the 64 pixels filled below, each the teal colour converted to bytes.
        var texture = new Texture2D(8, 8, TextureFormat.RGBA32, false);
        texture.SetPixels32(Enumerable.Repeat((Color32)Teal, 64).ToArray());
        var material = new Material(new Shader(("_MainTex", ShaderPropertyType.Texture)));
        material.SetTexture("_MainTex", texture);
        Blast.AddComponent<Renderer>().sharedMaterials = new[] { material };
        Dust = Effect("SeekerDustEffect", new Color(0.5f, 0.5f, 0.5f));
        Impact = Effect("SeekerImpactEffect", Teal);
        Outside = Effect("CommandoBlastEffect", Teal);
        Ghost = Prefab("SeekerProjectileGhost", Teal);
        Ghost.AddComponent<ProjectileGhostController>();
        Projectile = Prefab("SeekerProjectile", Teal);
        Projectile.AddComponent<ProjectileController>().ghostPrefab = Ghost;
        Projectile.AddComponent<ProjectileImpact>().impactEffect = Impact;
        Vehicle = Prefab("SojournVehicle", Teal);
        Vehicle.AddComponent<SojournVehicleBase>();
        Vehicle.AddComponent<VehicleSeat>();

        // Keys come from prefab names, so "SeekerBody" becomes
        // "RoR2/DLC2/Seeker/SeekerBody.prefab"; Impact, Ghost and Vehicle are reachable only
        // through other prefabs.
        foreach (var prefab in new[] { SeekerBody, Blast, Dust, Projectile }) Addressables.Add("RoR2/DLC2/Seeker/" + prefab.name + ".prefab", prefab);
        Addressables.Add("RoR2/Base/Commando/CommandoBlastEffect.prefab", Outside);
        // A null asset makes loading this key throw InvalidOperationException, because null does
        // not pass the type test in WaitForCompletion.
        Addressables.Add("RoR2/DLC2/Seeker/SeekerBroken.prefab", null);

        // The plug-in's Awake runs inside this call, after the keys exist and before the catalogs
        // are filled; onLoad fires last, with the catalogs full.
        Chainloader.Load<LifeweaverSeekerPlugin>();
        foreach (var effect in new[] { Blast, Dust, Impact, Outside }) EffectCatalog.Register(effect);
        BodyCatalog.Register(SeekerBody);
        ProjectileCatalog.Register(Projectile);
        RoR2Application.onLoad?.Invoke();
    }

    /// <summary>A Seeker in the scene wearing the skin of that index: 0 default, 1 Lifeweaver.</summary>
    public static CharacterBody Seeker(uint skin, Vector3 at)
    {
        var body = Object.Instantiate(SeekerBody).GetComponent<CharacterBody>();
        body.skinIndex = skin;
        body.corePosition = at;
        return body;
    }

    public static ProjectileController Fire(CharacterBody owner)
    {
        // The copy gets its ghost only in Start, which runs on the next frame, so ghost is null
        // until Time.RunFrames.
        var projectile = Object.Instantiate(Projectile).GetComponent<ProjectileController>();
        // A destroyed or missing body converts to false, so the projectile then has no owner.
        projectile.owner = owner ? owner.gameObject : null;
        return projectile;
    }

    public static Color Tint(CharacterBody body)
    {
        var sojourn = new Sojourn();
        // SetState calls OnEnter at once, which sets the private calculator that the next line
        // reads through Harmony's Traverse.
        body.GetComponent<EntityStateMachine>().SetState(sojourn);
        return Traverse.Create(sojourn).Field("screenDamageCalculator").GetValue<ScreenDamageCalculator>().screenDamageData.IntendedTintColor;
    }

    public static GameObject Ride(CharacterBody body)
    {
        var vehicle = Object.Instantiate(Vehicle);
        vehicle.GetComponent<VehicleSeat>().currentPassengerBody = body;
        return vehicle;
    }

    private static void Main()
    {
        Load();
        // The last skin is the one AddSkin appended after the default.
        var skin = SeekerBody.GetComponentInChildren<ModelSkinController>().skins.Last();
        Console.WriteLine("Skin " + skin.name + ": " + string.Join(", ", skin.skinDefParams.projectileGhostReplacements
            .Select(r => r.projectilePrefab.name + " -> " + r.projectileGhostReplacementPrefab.name + " " + Colour(r.projectileGhostReplacementPrefab))));

        // Two Seekers 100 units apart on x: one wears skin 1, the other skin 0.
        var owners = new[] { ("Lifeweaver", Seeker(1, new Vector3(0, 0, 0))), ("default Seeker", Seeker(0, new Vector3(100, 0, 0))) };
        var blast = EffectCatalog.FindEffectIndexFromPrefab(Blast);
        // For each owner, the blast is spawned three ways: by prefab, by catalog index, and by
        // index with no root object at a point 1 unit short of the owner on x. Each spawned copy's
        // name ends in "(Clone)".
        Console.WriteLine("Effects: " + string.Join("; ", owners.SelectMany(o => new[]
        {
            (o.Item1 + " by prefab", EffectManager.SpawnEffect(Blast, new EffectData { rootObject = o.Item2.gameObject }, true)),
            (o.Item1 + " by index", EffectManager.SpawnEffect(blast, new EffectData { rootObject = o.Item2.gameObject }, true)),
            ("no owner next to " + o.Item1, EffectManager.SpawnEffect(blast, new EffectData { origin = o.Item2.corePosition - new Vector3(1, 0, 0) }, true)),
        }).Select(s => s.Item1 + ": " + s.Item2.name + " " + Colour(s.Item2))));

        var shots = owners.Select(o => (o.Item1, Fire(o.Item2))).ToArray();
        var vehicles = owners.Select(o => (o.Item1, Ride(o.Item2))).ToArray();
        // Three frames call Start on the projectiles, which creates their ghosts, and on the
        // vehicles.
        Time.RunFrames(3);
        Console.WriteLine("Projectiles: " + string.Join("; ", shots.Select(s => s.Item1 + ": " + Colour(s.Item2.gameObject) + ", ghost " + Colour(s.Item2.ghost.gameObject))));
        Console.WriteLine("Sojourn: " + string.Join("; ", owners.Select(o => o.Item1 + " tint " + Tint(o.Item2)))
            + "; " + string.Join("; ", vehicles.Select(v => v.Item1 + " vehicle " + Colour(v.Item2))));
    }
}
