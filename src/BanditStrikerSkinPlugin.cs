/*
 * Adds a "Striker Skin" to the Bandit2Body character as a BepInEx plugin. Start loads an asset
 * bundle embedded in the assembly and hooks Language.LoadStrings so the skin's name token
 * resolves. It switches three bundle materials to the game's HGStandard shader. Once BodyCatalog
 * is available, it builds a SkinDef from bundle assets and Bandit's own renderers, appends it to
 * the model's skin controller, and writes the enlarged array back into BodyCatalog.skins. While
 * the SkinDef is built, SkinDef.Awake is hooked to a no-op and unhooked afterwards.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using MonoMod.RuntimeDetour.HookGen;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;

namespace BanditStrikerSkin
{
    [BepInPlugin("com.Cytavex.BanditStrikerSkin", "BanditStrikerSkin", "1.0.0")]
    public class BanditStrikerSkinPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Start; other static members reach the plugin's logger through it.
        /// </summary>
        internal static BanditStrikerSkinPlugin Instance { get; private set; }
        /// <summary>
        /// Null until Start has assigned Instance.
        /// </summary>
        internal static ManualLogSource InstanceLogger => Instance?.Logger;
        /// <summary>
        /// Filled once in Start and read by every later asset load, so those loads depend on Start
        /// having run first.
        /// </summary>
        private static AssetBundle assetBundle = null;
        /// <summary>
        /// Holds references to every bundle material whose shader was replaced with the game's
        /// shader.
        /// </summary>
        private static readonly List<Material> materialsWithRoRShader = new List<Material>();

        private void Start()
        {
            Instance = this;
            // Loads the asset bundle
            using (var assetStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("BanditStrikerSkin.cytavexbanditstrikerskin"))
            {
                // Disposing the stream after LoadFromStream is the pattern used here: the bundle
                // reference is stored in the static field before the using block ends.
                assetBundle = AssetBundle.LoadFromStream(assetStream);
            }

            // Skin building needs BodyCatalog to find the Bandit prefab and its skin array, so it
            // is deferred until the catalog reports it is available.
            RoR2.BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit);
            // Attaches a detour to Language.LoadStrings so that each string load also registers
            // the skin's name token.
            HookEndpointManager.Add(typeof(Language).GetMethod(nameof(Language.LoadStrings)), (Action<Action<Language>, Language>)LanguageLoadStrings);

            ReplaceShaders();
        }

        private static void ReplaceShaders()
        {
            LoadMaterialsWithReplacedShader(
                "RoR2/Base/Shaders/HGStandard.shader",
                "Assets/RoR2/Bandit/StrikerSkinRec/bodyMAT.mat", // Material path inside the asset bundle
                "Assets/RoR2/Bandit/StrikerSkinRec/shotgunMAT.mat",
                "Assets/RoR2/Bandit/StrikerSkinRec/revolverMAT.mat"
            );
        }

        /// <summary>
        /// Loads the shader synchronously through Addressables, then assigns that one shader
        /// instance to each named bundle material. With no material paths, only the shader load
        /// happens.
        /// </summary>
        private static void LoadMaterialsWithReplacedShader(string shaderPath, params string[] materialPaths)
        {
            // Load the replacement shader from RoR2 (in this case the shader to be used is HGStandard!)
            var shader = Addressables.LoadAssetAsync<Shader>(shaderPath).WaitForCompletion();

            foreach (var materialPath in materialPaths)
            {
                // Load the material from the asset bundle
                var material = assetBundle.LoadAsset<Material>(materialPath);
                material.shader = shader;

                // Keep track of the materials that now use the game's shader
                materialsWithRoRShader.Add(material);
            }
        }

        // Displays the name of the skin in the language of the game, in this case, displayed as English
        private static void LanguageLoadStrings(Action<Language> orig, Language self)
        {
            // Runs the game's own loading first, so the token is added on top of the strings it
            // loaded.
            orig.Invoke(self);

            self.SetStringByToken("CYTAVEX_SKIN_SKINDEFINITION_NAME", "Striker Skin");
        }

        // An empty hook that skips SkinDef.Awake while the skin is being built
        private static void Nothing(Action<SkinDef> orig, SkinDef self)
        {
        }

        /// <summary>
        /// Because this hook never calls orig, SkinDef.Awake does not run for SkinDefs created
        /// while it is attached, including the one made by CreateInstance below.
        /// AddBandit2BodySkinDefinitionSkin catches its own exceptions, so the Remove below is
        /// still reached when building fails, and SkinDefs created later run Awake normally.
        /// </summary>
        private static void BodyCatalogInit()
        {
            var skindefAwakeMethod = typeof(SkinDef).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic);
            HookEndpointManager.Add(skindefAwakeMethod, (Action<Action<SkinDef>, SkinDef>)Nothing);

            // Add new skin
            AddBandit2BodySkinDefinitionSkin();

            HookEndpointManager.Remove(skindefAwakeMethod, (Action<Action<SkinDef>, SkinDef>)Nothing);
        }

        /// <summary>
        /// Builds each SkinDef field inside TryCatchThrow, which labels any failure with the
        /// field's name. The outer catch logs that label as the failing field. If any step fails,
        /// the skin is not appended.
        /// </summary>
        private static void AddBandit2BodySkinDefinitionSkin()
        {
            string bodyName = "Bandit2Body";
            string skinName = "SkinDefinition";

            try
            {
                // Find the body and sort through the bandit body components
                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
                ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                GameObject model = modelLocator.modelTransform.gameObject;
                ModelSkinController skinController = model.GetComponent<ModelSkinController>();
                // The includeInactive argument also collects disabled children. The fixed indices
                // used below (0, 1, 2, 3, 4, 6, 7) depend on this order, and any missing index
                // throws inside the labelled block.
                Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);

                SkinDef skindef = ScriptableObject.CreateInstance<SkinDef>();
                // skin icon
                TryCatchThrow("Icon", delegate ()
                {
                    skindef.icon = assetBundle.LoadAsset<Sprite>(@"Assets\SkinMods\BanditStrikerSkin\Icons\SkinDefinitionIcon.png");
                });
                skindef.name = skinName;
                // skin name token, gets the name you add to language above
                skindef.nameToken = "CYTAVEX_SKIN_SKINDEFINITION_NAME";
                skindef.rootObject = model;

                TryCatchThrow("Base Skins", delegate ()
                {
                    // Uses Bandit's first existing skin (the default) as the base the new skin
                    // builds on.
                    skindef.baseSkins = new SkinDef[]
                    {
                    skinController.skins[0] // Default skin base
                    };
                });

                // No unlock requirement for this skin

                TryCatchThrow("Unlockable Name", delegate ()
                {
                    skindef.unlockableDef = null;
                });

                // a set of objects to enable/disable so our skin works as intended

                TryCatchThrow("Game Object Activations", delegate ()
                {
                    // Renderers 0, 1, 6 and 3 are switched off when this skin is applied.
                    skindef.gameObjectActivations = new SkinDef.GameObjectActivation[]
                    {
                    new SkinDef.GameObjectActivation
                    {
                        gameObject=renderers[0].gameObject,
                        shouldActivate=false
                    },
                    new SkinDef.GameObjectActivation
                    {
                        gameObject=renderers[1].gameObject,
                        shouldActivate=false
                    },
                    new SkinDef.GameObjectActivation
                    {
                        gameObject=renderers[6].gameObject,
                        shouldActivate=false
                    },
                    new SkinDef.GameObjectActivation
                    {
                        gameObject=renderers[3].gameObject,
                        shouldActivate=false
                    }
                    };
                });

                // the materials we use to access the textures we made

                TryCatchThrow("Renderer Infos", delegate ()
                {
                    // Each entry pairs a bundle material with a renderer. Renderers 2, 4 and 7 are
                    // the same ones that receive the replacement meshes below.
                    skindef.rendererInfos =
                    new CharacterModel.RendererInfo[]
                    {
                    new CharacterModel.RendererInfo
                    {
                         defaultMaterial = assetBundle.LoadAsset<Material>(@"Assets/RoR2/Bandit/StrikerSkinRec/bodyMAT.mat"),
                         defaultShadowCastingMode = ShadowCastingMode.On,
                         ignoreOverlays=false,
                         renderer=renderers[2]
                    },
                    new CharacterModel.RendererInfo
                    {
                         defaultMaterial = assetBundle.LoadAsset<Material>(@"Assets/RoR2/Bandit/StrikerSkinRec/shotgunMAT.mat"),
                         defaultShadowCastingMode = ShadowCastingMode.On,
                         ignoreOverlays=false,
                         renderer=renderers[4]
                    },
                    new CharacterModel.RendererInfo
                    {
                         defaultMaterial = assetBundle.LoadAsset<Material>(@"Assets/RoR2/Bandit/StrikerSkinRec/revolverMAT.mat"),
                         defaultShadowCastingMode = ShadowCastingMode.On,
                         ignoreOverlays=false,
                         renderer=renderers[7]
                    },
                    };
                });

                // the meshes we replace ror2's existing ones with

                TryCatchThrow("Mesh Replacements", delegate ()
                {
                    skindef.meshReplacements = new SkinDef.MeshReplacement[]
                    {
                    new SkinDef.MeshReplacement
                    {
                        mesh=assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\BanditStrikerSkin\Meshes\body.mesh"),
                        renderer=renderers[2]
                    },
                    new SkinDef.MeshReplacement
                    {
                        mesh=assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\BanditStrikerSkin\Meshes\BanditShotgunMesh.mesh"),
                        renderer=renderers[4]
                    },
                    new SkinDef.MeshReplacement
                    {
                        mesh=assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\BanditStrikerSkin\Meshes\BanditPistolMesh.mesh"),
                        renderer=renderers[7]
                    },
                    };
                });
                
                TryCatchThrow("Minion Skin Replacements", delegate ()
                {
                    // Explicitly empty arrays, so this skin swaps no minion skins and no
                    // projectile ghosts.
                    skindef.minionSkinReplacements = new SkinDef.MinionSkinReplacement[] { };
                });

                TryCatchThrow("Projectile Ghost Replacements", delegate ()
                {
                    skindef.projectileGhostReplacements = new SkinDef.ProjectileGhostReplacement[] { };
                });

                // add the new skin to the skincontroller, so that it's an applicable option ingame

                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                // Puts the new skin in the slot Array.Resize just added; for example, a length of
                // 4 becomes 5 and the skin goes to index 4.
                skinController.skins[skinController.skins.Length - 1] = skindef;
                // Array.Resize allocates a new array. The catalog's entry for this body index is
                // pointed at it so the catalog also lists the new skin.
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = skinController.skins;
            }
            catch (Exception e)
            {
                BanditStrikerSkinPlugin.InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                // The message is the TryCatchThrow label, for example "Renderer Infos".
                BanditStrikerSkinPlugin.InstanceLogger.LogWarning($"Field causing issue: {e.Message}");
                // Logs the underlying exception that was wrapped, or the exception itself if
                // nothing was wrapped, such as when the prefab lookup failed outside any labelled
                // block.
                BanditStrikerSkinPlugin.InstanceLogger.LogError(e.InnerException ?? e);
            }
        }

        /// <summary>
        /// Turns any exception from action into one whose Message is the given label, with the
        /// original kept as InnerException. A null action does nothing.
        /// </summary>
        private static void TryCatchThrow(string message, Action action)
        {
            try
            {
                action?.Invoke();
            }
            catch (Exception e)
            {
                throw new Exception(message, e);
            }
        }
    }
}
