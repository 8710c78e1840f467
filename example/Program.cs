// Does the host's part: the game and the mod loader start the plug-in, load a language and fill the
// body catalog; then it prints Bandit2Body's skins.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BanditStrikerSkin;
using RoR2;
using UnityEngine;

var body = Host.BuildBody(args);
Host.StartPlugin();
var language = Host.LoadLanguage();
BodyCatalog.SetBodyPrefabs(body);

Console.WriteLine("Bandit2Body skins:");
foreach (var skin in BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(body)])
{
    Console.WriteLine($"{skin.name}: \"{language.GetLocalizedStringByToken(skin.nameToken)}\", icon {skin.icon?.name ?? "none"}");
    Console.WriteLine($"  base skins: {string.Join(", ", (skin.baseSkins ?? new SkinDef[0]).Select(s => s.name))}");
    Console.WriteLine($"  hides: {string.Join(", ", (skin.gameObjectActivations ?? new SkinDef.GameObjectActivation[0]).Where(a => !a.shouldActivate).Select(a => a.gameObject.name))}");
    foreach (var info in skin.rendererInfos ?? new CharacterModel.RendererInfo[0])
    {
        var mesh = skin.meshReplacements?.FirstOrDefault(replacement => replacement.renderer == info.renderer).mesh;
        Console.WriteLine($"  {info.renderer.gameObject.name}: material {info.defaultMaterial?.name}, shader {info.defaultMaterial?.shader?.name}, mesh {mesh?.name}");
    }
}

public static class Host
{
    // Bandit2Body, whose model has a child with a renderer for each name (eight when none are given)
    // and one default skin
    public static GameObject BuildBody(params string[] rendererNames)
    {
        if (rendererNames.Length == 0)
        {
            rendererNames = Enumerable.Range(0, 8).Select(i => $"Renderer{i}").ToArray();
        }
        var model = new GameObject("mdlBandit2");
        foreach (var rendererName in rendererNames)
        {
            var child = new GameObject(rendererName);
            child.AddComponent<Renderer>();
            child.transform.SetParent(model.transform);
        }
        var defaultSkin = ScriptableObject.CreateInstance<SkinDef>();
        defaultSkin.name = "skinBandit2Default";
        defaultSkin.nameToken = "BANDIT2_DEFAULT_SKIN_NAME";
        model.AddComponent<ModelSkinController>().skins = new[] { defaultSkin };
        var body = new GameObject("Bandit2Body");
        body.AddComponent<ModelLocator>().modelTransform = model.transform;
        return body;
    }

    // The loader adds the plug-in to an object, and the engine calls its Start
    public static void StartPlugin()
    {
        var plugin = new GameObject("BepInEx").AddComponent<BanditStrikerSkinPlugin>();
        typeof(BanditStrikerSkinPlugin).GetMethod("Start", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);
    }

    public static Language LoadLanguage()
    {
        var language = new Language(new Dictionary<string, string> { ["BANDIT2_DEFAULT_SKIN_NAME"] = "Default" });
        language.LoadStrings();
        return language;
    }
}
