/*
 * Drives the plug-in as the host does: StartPlugin runs its Start, and then each test triggers the
 * language or the body catalog and checks what the plug-in left behind. The constructor puts in a
 * fresh ResourceAvailability, so anything queued during Start waits until SetBodyPrefabs makes the
 * catalog available. Callbacks queued by earlier tests are dropped along with the old availability
 * object. Parallel runs are off because the catalog, the Addressables cache and Console.Out are
 * static and shared by every test.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BanditStrikerSkin;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each job through Start and the body catalog, as the host in example/ joins them
public class PluginTests
{
    /// <summary>
    /// GetLocalizedStringByToken returns the token itself when it is unknown, so a missing name
    /// shows up as this string.
    /// </summary>
    private const string token = "CYTAVEX_SKIN_SKINDEFINITION_NAME";

    public PluginTests()
    {
        // The catalog is static: each test starts from one that is not yet available
        BodyCatalog.availability = new ResourceAvailability();
    }

    [Fact]
    public void StartGivesTheBundlesMaterialsTheGamesShader()
    {
        Host.StartPlugin();

        // The plug-in's private static bundle is read by reflection. The stub bundle hands back
        // the same cached Material for a path, so a shader set during Start is visible here.
        var bundle = (AssetBundle)typeof(BanditStrikerSkinPlugin).GetField("assetBundle", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        // The Addressables stub keeps one asset for each key, so this is the same Shader instance
        // that any other load of this key got, and Assert.Same can pass.
        var shader = Addressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGStandard.shader").WaitForCompletion();
        foreach (var name in new[] { "bodyMAT", "shotgunMAT", "revolverMAT" })
        {
            Assert.Same(shader, bundle.LoadAsset<Material>($"Assets/RoR2/Bandit/StrikerSkinRec/{name}.mat").shader);
        }
    }

    [Fact]
    public void SkinNameIsSetAfterEveryLoadStrings()
    {
        Host.StartPlugin();

        var language = Host.LoadLanguage();
        Assert.Equal("Striker Skin", language.GetLocalizedStringByToken(token));
        // LoadStrings clears every token that is not among the language's own strings. The name
        // survives this second call only if it is set again after each call, not just once.
        language.LoadStrings();
        Assert.Equal("Striker Skin", language.GetLocalizedStringByToken(token));
    }

    [Fact]
    public void SkinIsAppendedToBandit2BodyOnceTheCatalogIsAvailable()
    {
        // With no names given the children are Renderer0 to Renderer7. The model itself has no
        // Renderer, so renderers[i] is Renderer{i}.
        var body = Host.BuildBody();
        var model = body.GetComponent<ModelLocator>().modelTransform.gameObject;
        var controller = model.GetComponent<ModelSkinController>();
        var defaultSkin = controller.skins[0];
        var renderers = model.GetComponentsInChildren<Renderer>(true);
        Host.StartPlugin();

        BodyCatalog.SetBodyPrefabs(body);

        // SetBodyPrefabs captures the controller's array before it runs the queued callbacks. This
        // holds only if the catalog entry is replaced along with the controller's array.
        Assert.Same(controller.skins, BodyCatalog.skins[0]);
        Assert.Equal(2, controller.skins.Length);
        Assert.Same(defaultSkin, controller.skins[0]);
        var skin = controller.skins[1];
        // The stub assets are named after the key they were loaded with, so these names are the
        // exact paths used. The verbatim strings keep the backslashes.
        Assert.Equal(("SkinDefinition", token, @"Assets\SkinMods\BanditStrikerSkin\Icons\SkinDefinitionIcon.png"), (skin.name, skin.nameToken, skin.icon.name));
        Assert.Equal(new[] { defaultSkin }, skin.baseSkins);
        // Sequences are compared in order: Renderer0, 1, 6 and 3 are hidden, in that order.
        Assert.Equal(new[] { 0, 1, 6, 3 }.Select(i => (renderers[i].gameObject, false)), skin.gameObjectActivations.Select(a => (a.gameObject, a.shouldActivate)));
        Assert.Equal(new[] { (2, "body"), (4, "shotgun"), (7, "revolver") }.Select(pair => (renderers[pair.Item1], $"Assets/RoR2/Bandit/StrikerSkinRec/{pair.Item2}MAT.mat")),
            skin.rendererInfos.Select(info => (info.renderer, info.defaultMaterial.name)));
        Assert.Equal(new[] { (2, "body"), (4, "BanditShotgunMesh"), (7, "BanditPistolMesh") }.Select(pair => (renderers[pair.Item1], $@"Assets\SkinMods\BanditStrikerSkin\Meshes\{pair.Item2}.mesh")),
            skin.meshReplacements.Select(replacement => (replacement.renderer, replacement.mesh.name)));
        // Assert.Empty fails on null, so both arrays must exist, even though they hold nothing.
        Assert.Empty(skin.minionSkinReplacements);
        Assert.Empty(skin.projectileGhostReplacements);
    }

    // A renderer too few fails inside a named block; a missing body fails outside them all
    [Theory]
    [InlineData("Bandit2Body", new[] { "a", "b", "c", "d", "e" }, "Game Object Activations", "System.IndexOutOfRangeException")]
    [InlineData("OtherBody", new string[0], "Object reference not set to an instance of an object.", "System.NullReferenceException")]
    public void FailureIsLoggedAndTheGameKeepsItsSkins(string bodyName, string[] rendererNames, string field, string exception)
    {
        // Five renderers make an index of 6 or 7 out of range. FindBodyPrefab matches by name, so
        // OtherBody leaves a search for Bandit2Body with null.
        var body = Host.BuildBody(rendererNames);
        body.name = bodyName;
        var skins = body.GetComponent<ModelLocator>().modelTransform.GetComponent<ModelSkinController>().skins;
        Host.StartPlugin();
        var log = new StringWriter();
        var output = Console.Out;
        // The stub logger writes to Console. Console.Out is process-wide, so it is restored in
        // finally.
        Console.SetOut(log);
        try
        {
            BodyCatalog.SetBodyPrefabs(body);
        }
        finally
        {
            Console.SetOut(output);
        }

        Assert.Same(skins, BodyCatalog.skins[0]);
        Assert.Single(skins);
        var lines = log.ToString().Split(Environment.NewLine);
        Assert.Equal("[Warning:BanditStrikerSkin] Failed to add \"SkinDefinition\" skin to \"Bandit2Body\"", lines[0]);
        Assert.Equal($"[Warning:BanditStrikerSkin] Field causing issue: {field}", lines[1]);
        // StartsWith is used because the exception text runs on after its type name.
        Assert.StartsWith($"[Error  :BanditStrikerSkin] {exception}", lines[2]);
    }
}
