/*
 * Converts a model hierarchy into a dark shadow look in three steps. It swaps every renderer's
 * materials for tinted clones, recolors the particle systems already on the model, and builds a
 * three-layer smoke aura parented under the root. A cleanup component is found or added on the
 * root first, because the material step and the aura step both register every material they create
 * in its list. When the root or that component is destroyed, those runtime materials are destroyed
 * with it. On a repeat call, the earlier clones become the originals that get cloned again, and
 * the old aura is replaced.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using PlayableSora;

namespace NorleNex
{
    public static class AntiSoraSkinHelper
    {
        /// <summary>
        /// A null root returns without doing anything. Reusing an existing cleanup component keeps
        /// a single component per root, so repeat calls add to one list.
        /// </summary>
        public static void ApplyAntiSoraSkin(GameObject soraModelRoot)
        {
            if (soraModelRoot == null) return;

            var cleanup = soraModelRoot.GetComponent<AntiSoraModelCleanup>();
            if (cleanup == null)
            {
                cleanup = soraModelRoot.AddComponent<AntiSoraModelCleanup>();
            }

            // The particle tint runs before the aura is built, so the aura's own systems keep
            // their configured start colors.
            ApplyShadowMaterials(soraModelRoot, cleanup);
            DarkenExistingModelParticles(soraModelRoot);
            AttachSmokyShadowAura(soraModelRoot, cleanup);
        }

        /// <summary>
        /// The fallback colors apply only when no replacement texture is resolved. The specular and
        /// emission colors apply to every non-face clone, picked by body or keyblade.
        /// </summary>
        private static readonly Color FallbackShadowBodyColor = new Color(0.055f, 0.058f, 0.100f, 1f);
        private static readonly Color ShadowBodySpecular = new Color(0.180f, 0.200f, 0.340f, 1f);
        private static readonly Color ShadowBodyEmission = new Color(0.008f, 0.009f, 0.022f, 1f);

        private static readonly Color FallbackShadowKeybladeColor = new Color(0.050f, 0.055f, 0.105f, 1f);
        private static readonly Color ShadowKeybladeSpecular = new Color(0.240f, 0.260f, 0.440f, 1f);
        private static readonly Color ShadowKeybladeEmission = new Color(0.015f, 0.014f, 0.042f, 1f);

        /// <summary>
        /// Color times float scales all four components, giving (3.4, 2.72, 0.34, 3.4), which is an
        /// emission brighter than 1 for the face.
        /// </summary>
        private static readonly Color GoldenEyeEmission = new Color(1f, 0.8f, 0.1f, 1f) * 3.4f;
        /// <summary>
        /// The alpha of 0.65 makes the recolored particles partly transparent.
        /// </summary>
        private static readonly Color ShadowParticleTint = new Color(0.050f, 0.040f, 0.140f, 0.650f);

        /// <summary>
        /// Picks a replacement texture by a case-insensitive substring match on the material name
        /// or an exact match on the object name, and the first matching rule wins. For example, an
        /// object named "mesh5" gets AntiSoraBody0Tex whatever its material is called. A null
        /// result sends the caller to the flat fallback color.
        /// </summary>
        private static Texture2D ResolveShadowTexture(string goName, string matName, bool isKeyblade)
        {
            if (!isKeyblade)
            {
                if (matName.IndexOf("texture000", StringComparison.OrdinalIgnoreCase) >= 0 || goName.Equals("mesh0", StringComparison.OrdinalIgnoreCase) || goName.Equals("mesh5", StringComparison.OrdinalIgnoreCase))
                    return Assets.AntiSoraBody0Tex;
                if (matName.IndexOf("texture001", StringComparison.OrdinalIgnoreCase) >= 0 || goName.Equals("mesh1", StringComparison.OrdinalIgnoreCase) || goName.Equals("mesh6", StringComparison.OrdinalIgnoreCase))
                    return Assets.AntiSoraBody1Tex;
                if (matName.IndexOf("texture002", StringComparison.OrdinalIgnoreCase) >= 0 || goName.Equals("mesh2", StringComparison.OrdinalIgnoreCase))
                    return Assets.AntiSoraBody2Tex;
                if (matName.IndexOf("texture004", StringComparison.OrdinalIgnoreCase) >= 0 || goName.Equals("mesh4", StringComparison.OrdinalIgnoreCase))
                    return Assets.AntiSoraBody4Tex;
            }
            else
            {
                // Keyblade rules use a substring match on both names, so an object whose name
                // merely contains "Oblivion" still matches.
                if (matName.IndexOf("oath", StringComparison.OrdinalIgnoreCase) >= 0 || goName.IndexOf("polySurface481", StringComparison.OrdinalIgnoreCase) >= 0)
                    return Assets.AntiSoraOathTex;
                if (matName.IndexOf("obl", StringComparison.OrdinalIgnoreCase) >= 0 || goName.IndexOf("Oblivion", StringComparison.OrdinalIgnoreCase) >= 0)
                    return Assets.AntiSoraOblivionTex;
            }
            return null;
        }

        /// <summary>
        /// Makes two passes. Skinned renderers are treated as body or face, and plain MeshRenderers
        /// are always treated as keyblade. Inactive children are included, so parts that are
        /// currently hidden are swapped too.
        /// </summary>
        private static void ApplyShadowMaterials(GameObject soraModelRoot, AntiSoraModelCleanup cleanup)
        {
            var skinnedRenderers = soraModelRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            foreach (var skinnedRenderer in skinnedRenderers)
            {
                if (skinnedRenderer == null) continue;
                // A whole new array is built and assigned back through the setter, because
                // changing elements of the returned array does not update the renderer.
                var mats = skinnedRenderer.sharedMaterials;
                if (mats == null || mats.Length == 0) continue;

                Material[] newMats = new Material[mats.Length];
                string goName = skinnedRenderer.gameObject.name;
                // The face is found either by the object named exactly "mesh3" or, per slot, by a
                // material name containing "texture003".
                bool isFaceMesh = goName.Equals("mesh3", StringComparison.OrdinalIgnoreCase);

                for (int i = 0; i < mats.Length; i++)
                {
                    var orig = mats[i];
                    // A null slot stays null in the new array, so empty slots remain empty.
                    if (orig == null) continue;

                    bool isFaceMat = isFaceMesh || orig.name.IndexOf("texture003", StringComparison.OrdinalIgnoreCase) >= 0;

                    Material shadowMat = CreateShadowMaterial(orig, goName, isFaceMat, false);
                    // Every clone is registered so the cleanup component can destroy it later.
                    cleanup.ClonedMaterials.Add(shadowMat);
                    newMats[i] = shadowMat;
                }
                skinnedRenderer.sharedMaterials = newMats;
            }

            var meshRenderers = soraModelRoot.GetComponentsInChildren<MeshRenderer>(true);
            foreach (var meshRenderer in meshRenderers)
            {
                if (meshRenderer == null) continue;
                var mats = meshRenderer.sharedMaterials;
                if (mats == null || mats.Length == 0) continue;

                Material[] newMats = new Material[mats.Length];
                string goName = meshRenderer.gameObject.name;

                for (int i = 0; i < mats.Length; i++)
                {
                    var orig = mats[i];
                    if (orig == null) continue;

                    // Mesh renderers never take the face path and always use the keyblade values.
                    Material shadowMat = CreateShadowMaterial(orig, goName, false, true);
                    cleanup.ClonedMaterials.Add(shadowMat);
                    newMats[i] = shadowMat;
                }
                meshRenderer.sharedMaterials = newMats;
            }
        }

        /// <summary>
        /// Clones the original, which keeps its shader and properties, then overrides only the
        /// properties the shader has. Every write is guarded by HasProperty, so a shader without a
        /// property just skips it. Face materials return early: they get the face texture, a white
        /// tint, a golden emission, and low gloss, and metallic is left untouched.
        /// </summary>
        private static Material CreateShadowMaterial(Material orig, string goName, bool isFaceMat, bool isKeyblade)
        {
            var shadowMat = new Material(orig);
            shadowMat.name = orig.name + "_AntiSora";

            if (isFaceMat)
            {
                if (Assets.AntiSoraFaceTex != null && shadowMat.HasProperty("_MainTex"))
                    shadowMat.SetTexture("_MainTex", Assets.AntiSoraFaceTex);
                if (shadowMat.HasProperty("_Color"))
                    shadowMat.SetColor("_Color", Color.white);

                if (Assets.AntiSoraFaceEmission != null && shadowMat.HasProperty("_EmissionMap"))
                    shadowMat.SetTexture("_EmissionMap", Assets.AntiSoraFaceEmission);

                // The emission keyword is enabled even when the shader has no _EmissionColor.
                shadowMat.EnableKeyword("_EMISSION");
                if (shadowMat.HasProperty("_EmissionColor"))
                    shadowMat.SetColor("_EmissionColor", GoldenEyeEmission);

                if (shadowMat.HasProperty("_SpecColor"))
                    shadowMat.SetColor("_SpecColor", new Color(0.060f, 0.060f, 0.110f, 1f));
                if (shadowMat.HasProperty("_Glossiness"))
                    shadowMat.SetFloat("_Glossiness", 0.08f);

                return shadowMat;
            }

            // With a texture and _MainTex, the texture is shown untinted through a white _Color.
            // Otherwise the original texture is kept and darkened by the fallback color, which
            // also happens when a texture resolves but the shader lacks _MainTex.
            Texture2D shadowTexture = ResolveShadowTexture(goName, orig.name, isKeyblade);
            if (shadowTexture != null && shadowMat.HasProperty("_MainTex"))
            {
                shadowMat.SetTexture("_MainTex", shadowTexture);
                if (shadowMat.HasProperty("_Color"))
                    shadowMat.SetColor("_Color", Color.white);
            }
            else
            {
                if (shadowMat.HasProperty("_Color"))
                    shadowMat.SetColor("_Color", isKeyblade ? FallbackShadowKeybladeColor : FallbackShadowBodyColor);
            }

            // Keyblades come out shinier than the body: gloss 0.42 versus 0.28, and metallic 0.35
            // versus 0.12.
            if (shadowMat.HasProperty("_SpecColor"))
                shadowMat.SetColor("_SpecColor", isKeyblade ? ShadowKeybladeSpecular : ShadowBodySpecular);
            if (shadowMat.HasProperty("_Glossiness"))
                shadowMat.SetFloat("_Glossiness", isKeyblade ? 0.42f : 0.28f);
            if (shadowMat.HasProperty("_Metallic"))
                shadowMat.SetFloat("_Metallic", isKeyblade ? 0.35f : 0.12f);

            shadowMat.EnableKeyword("_EMISSION");
            if (shadowMat.HasProperty("_EmissionColor"))
                shadowMat.SetColor("_EmissionColor", isKeyblade ? ShadowKeybladeEmission : ShadowBodyEmission);

            return shadowMat;
        }

        /// <summary>
        /// Overwrites the start color of every particle system under the root, including inactive
        /// ones. Only particles emitted afterwards take the tint.
        /// </summary>
        private static void DarkenExistingModelParticles(GameObject soraModelRoot)
        {
            var particles = soraModelRoot.GetComponentsInChildren<ParticleSystem>(true);
            foreach (var particle in particles)
            {
                if (particle == null) continue;
                var main = particle.main;
                main.startColor = new ParticleSystem.MinMaxGradient(ShadowParticleTint);
            }
        }

        /// <summary>
        /// Uses the asset material's shader unless its name contains "Additive". Otherwise it tries
        /// the named shaders in order, since Shader.Find returns null when a shader is absent. A
        /// null result means no aura is built. The one material made here is shared by all three
        /// aura layers and registered for cleanup.
        /// </summary>
        private static Material CreateShadowSmokeMaterial(AntiSoraModelCleanup cleanup)
        {
            Shader shader = null;
            if (Assets.ShadowSmokeMaterial != null
                && Assets.ShadowSmokeMaterial.shader != null
                && Assets.ShadowSmokeMaterial.shader.name.IndexOf("Additive", StringComparison.OrdinalIgnoreCase) < 0)
            {
                shader = Assets.ShadowSmokeMaterial.shader;
            }

            if (shader == null)
            {
                shader = Shader.Find("Particles/Alpha Blended")
                    ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended")
                    ?? Shader.Find("Sprites/Default");
            }

            if (shader == null)
            {
                Debug.LogWarning("[PlayableSora] Could not resolve an Alpha-Blended particle shader for Anti sora smoke!");
                return null;
            }

            var smokeMat = new Material(shader);
            smokeMat.name = "AntiSoraShadowSmokeMat";
            // The Transparent render queue makes the smoke draw after opaque geometry.
            smokeMat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;

            if (Assets.AntiSoraSmokeTex != null && smokeMat.HasProperty("_MainTex"))
                smokeMat.SetTexture("_MainTex", Assets.AntiSoraSmokeTex);
            if (smokeMat.HasProperty("_TintColor"))
                smokeMat.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
            if (smokeMat.HasProperty("_Color"))
                smokeMat.SetColor("_Color", Color.white);
            if (smokeMat.HasProperty("_InvFade"))
                smokeMat.SetFloat("_InvFade", 3.0f);

            cleanup.ClonedMaterials.Add(smokeMat);
            return smokeMat;
        }

        /// <summary>
        /// Turns off shadow casting and receiving for the smoke. Length and velocity scale only
        /// affect Stretch mode, so they are set only then, with defaults of 1 and 0. Each layer
        /// passes a different sorting fudge, which shifts its sort order against other transparent
        /// objects.
        /// </summary>
        private static void ConfigureRenderer(ParticleSystemRenderer renderer, Material smokeMat, ParticleSystemRenderMode mode, float sortingFudge, float lengthScale = 1f, float velocityScale = 0f)
        {
            renderer.renderMode = mode;
            renderer.sharedMaterial = smokeMat;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.allowRoll = true;
            renderer.sortingFudge = sortingFudge;

            if (mode == ParticleSystemRenderMode.Stretch)
            {
                renderer.lengthScale = lengthScale;
                renderer.velocityScale = velocityScale;
            }
        }

        /// <summary>
        /// Removes a previous direct child named "AntiSoraShadowAura" so repeat calls don't stack
        /// auras. Destroy is deferred to the end of the frame. If no smoke material can be made,
        /// the old aura is still removed and no new one is created.
        /// </summary>
        private static void AttachSmokyShadowAura(GameObject soraModelRoot, AntiSoraModelCleanup cleanup)
        {
            var existing = soraModelRoot.transform.Find("AntiSoraShadowAura");
            if (existing != null)
            {
                UnityEngine.Object.Destroy(existing.gameObject);
            }

            var smokeMat = CreateShadowSmokeMaterial(cleanup);
            if (smokeMat == null) return;

            // Every aura object copies the root's layer, so cameras and culling masks that show
            // the model also show the smoke.
            int layer = soraModelRoot.layer;

            var auraRoot = new GameObject("AntiSoraShadowAura");
            auraRoot.layer = layer;
            auraRoot.transform.SetParent(soraModelRoot.transform, false);
            // The aura center sits 0.82 above the root. The mist child's offset of -0.32 puts it
            // at 0.50.
            auraRoot.transform.localPosition = new Vector3(0f, 0.82f, 0f);
            auraRoot.transform.localRotation = Quaternion.identity;
            auraRoot.transform.localScale = Vector3.one;

            var coreGo = new GameObject("ShadowBlackSmoke");
            coreGo.layer = layer;
            coreGo.transform.SetParent(auraRoot.transform, false);
            var core = coreGo.AddComponent<ParticleSystem>();
            // AddComponent starts a default system playing, and some main settings, such as
            // duration, can't be changed while it plays. So each system is stopped and cleared
            // first, then configured, and started together at the end.
            core.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var cMain = core.main;
            cMain.loop = true;
            cMain.prewarm = true;
            cMain.playOnAwake = true;
            // AlwaysSimulate keeps the smoke running while off-screen, so it is already present
            // when the camera looks back.
            cMain.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            cMain.duration = 2.0f;
            cMain.startLifetime = new ParticleSystem.MinMaxCurve(0.85f, 1.45f);
            cMain.startSpeed = new ParticleSystem.MinMaxCurve(0.25f, 0.78f);
            cMain.startSize = new ParticleSystem.MinMaxCurve(0.48f, 0.98f);
            // Each particle gets a random start rotation across a full turn of 0 to 2π radians.
            cMain.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            cMain.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.015f, 0.015f, 0.030f, 0.92f),
                new Color(0.060f, 0.055f, 0.140f, 0.86f));
            // A negative gravity modifier makes the smoke drift upward instead of falling.
            cMain.gravityModifier = new ParticleSystem.MinMaxCurve(-0.22f);
            // In world space, smoke already emitted stays where it was released, so it trails
            // behind a moving model.
            cMain.simulationSpace = ParticleSystemSimulationSpace.World;
            // At 28 per second with lifetimes up to 1.45 s, about 41 particles are alive, well
            // under the cap of 128.
            cMain.maxParticles = 128;

            var cEmission = core.emission;
            cEmission.enabled = true;
            cEmission.rateOverTime = new ParticleSystem.MinMaxCurve(28f);

            var cShape = core.shape;
            cShape.enabled = true;
            cShape.shapeType = ParticleSystemShapeType.Sphere;
            cShape.radius = 0.48f;

            var cColor = core.colorOverLifetime;
            cColor.enabled = true;
            var cGrad = new Gradient();
            // Alpha fades in from 0 to 0.88 by 15% of life, eases to 0.58 at 68%, then reaches 0
            // at death, so particles neither pop in nor pop out.
            cGrad.SetKeys(
                new[] {
                    new GradientColorKey(Color.white, 0f),
                    new GradientColorKey(new Color(0.85f, 0.85f, 1f), 1f),
                },
                new[] {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(0.88f, 0.15f),
                    new GradientAlphaKey(0.58f, 0.68f),
                    new GradientAlphaKey(0f, 1f),
                });
            cColor.color = new ParticleSystem.MinMaxGradient(cGrad);

            var cSize = core.sizeOverLifetime;
            cSize.enabled = true;
            // This multiplies the start size. For example, a 0.98 particle grows to about 1.29 at
            // 45% of life and shrinks to 0.49 at the end.
            cSize.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 0.55f), new Keyframe(0.45f, 1.32f), new Keyframe(1f, 0.50f)));

            var cRot = core.rotationOverLifetime;
            cRot.enabled = true;
            // Spin is random between -1.4 and 1.4 radians per second, in either direction.
            cRot.z = new ParticleSystem.MinMaxCurve(-1.4f, 1.4f);

            var cNoise = core.noise;
            cNoise.enabled = true;
            cNoise.strength = new ParticleSystem.MinMaxCurve(0.58f);
            cNoise.frequency = 1.25f;
            cNoise.scrollSpeed = new ParticleSystem.MinMaxCurve(0.65f);

            ConfigureRenderer(coreGo.GetComponent<ParticleSystemRenderer>(), smokeMat, ParticleSystemRenderMode.Billboard, 1f);

            // The mist is larger, slower, sparser and fainter than the core, and sits lower.
            var mistGo = new GameObject("ShadowRisingMist");
            mistGo.layer = layer;
            mistGo.transform.SetParent(auraRoot.transform, false);
            mistGo.transform.localPosition = new Vector3(0f, -0.32f, 0f);
            var mist = mistGo.AddComponent<ParticleSystem>();
            mist.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var mMain = mist.main;
            mMain.loop = true;
            mMain.prewarm = true;
            mMain.playOnAwake = true;
            mMain.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            mMain.duration = 2.5f;
            mMain.startLifetime = new ParticleSystem.MinMaxCurve(1.1f, 1.85f);
            mMain.startSpeed = new ParticleSystem.MinMaxCurve(0.18f, 0.55f);
            mMain.startSize = new ParticleSystem.MinMaxCurve(0.78f, 1.4f);
            mMain.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            mMain.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.020f, 0.020f, 0.045f, 0.66f),
                new Color(0.080f, 0.070f, 0.180f, 0.58f));
            mMain.gravityModifier = new ParticleSystem.MinMaxCurve(-0.16f);
            mMain.simulationSpace = ParticleSystemSimulationSpace.World;
            // At 16 per second with lifetimes up to 1.85 s, about 30 particles are alive, under
            // the cap of 64.
            mMain.maxParticles = 64;

            var mEmission = mist.emission;
            mEmission.enabled = true;
            mEmission.rateOverTime = new ParticleSystem.MinMaxCurve(16f);

            var mShape = mist.shape;
            mShape.enabled = true;
            mShape.shapeType = ParticleSystemShapeType.Sphere;
            mShape.radius = 0.6f;

            var mColor = mist.colorOverLifetime;
            mColor.enabled = true;
            var mGrad = new Gradient();
            mGrad.SetKeys(
                new[] {
                    new GradientColorKey(Color.white, 0f),
                    new GradientColorKey(new Color(0.85f, 0.85f, 1f), 1f),
                },
                new[] {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(0.65f, 0.20f),
                    new GradientAlphaKey(0.42f, 0.70f),
                    new GradientAlphaKey(0f, 1f),
                });
            mColor.color = new ParticleSystem.MinMaxGradient(mGrad);

            var mSize = mist.sizeOverLifetime;
            mSize.enabled = true;
            mSize.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 0.62f), new Keyframe(0.55f, 1.35f), new Keyframe(1f, 0.72f)));

            var mRot = mist.rotationOverLifetime;
            mRot.enabled = true;
            mRot.z = new ParticleSystem.MinMaxCurve(-0.8f, 0.8f);

            var mNoise = mist.noise;
            mNoise.enabled = true;
            mNoise.strength = new ParticleSystem.MinMaxCurve(0.45f);
            mNoise.frequency = 0.85f;
            mNoise.scrollSpeed = new ParticleSystem.MinMaxCurve(0.45f);

            ConfigureRenderer(mistGo.GetComponent<ParticleSystemRenderer>(), smokeMat, ParticleSystemRenderMode.Billboard, 0.5f);

            // The wisps are small, fast and strongly noisy, and are drawn stretched to read as
            // streaks.
            var wispsGo = new GameObject("ShadowInkWisps");
            wispsGo.layer = layer;
            wispsGo.transform.SetParent(auraRoot.transform, false);
            var wisps = wispsGo.AddComponent<ParticleSystem>();
            wisps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var wMain = wisps.main;
            wMain.loop = true;
            wMain.prewarm = true;
            wMain.playOnAwake = true;
            wMain.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            wMain.duration = 2.0f;
            wMain.startLifetime = new ParticleSystem.MinMaxCurve(0.55f, 1.0f);
            wMain.startSpeed = new ParticleSystem.MinMaxCurve(0.7f, 1.55f);
            wMain.startSize = new ParticleSystem.MinMaxCurve(0.18f, 0.38f);
            wMain.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.015f, 0.015f, 0.030f, 0.95f),
                new Color(0.090f, 0.080f, 0.240f, 0.90f));
            wMain.gravityModifier = new ParticleSystem.MinMaxCurve(-0.38f);
            wMain.simulationSpace = ParticleSystemSimulationSpace.World;
            // At 24 per second with lifetimes up to 1.0 s, about 24 particles are alive, under the
            // cap of 80.
            wMain.maxParticles = 80;

            var wEmission = wisps.emission;
            wEmission.enabled = true;
            wEmission.rateOverTime = new ParticleSystem.MinMaxCurve(24f);

            var wShape = wisps.shape;
            wShape.enabled = true;
            wShape.shapeType = ParticleSystemShapeType.Sphere;
            wShape.radius = 0.46f;

            var wColor = wisps.colorOverLifetime;
            wColor.enabled = true;
            var wGrad = new Gradient();
            wGrad.SetKeys(
                new[] {
                    new GradientColorKey(Color.white, 0f),
                    new GradientColorKey(new Color(0.85f, 0.85f, 1f), 1f),
                },
                new[] {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(0.92f, 0.14f),
                    new GradientAlphaKey(0.58f, 0.65f),
                    new GradientAlphaKey(0f, 1f),
                });
            wColor.color = new ParticleSystem.MinMaxGradient(wGrad);

            var wSize = wisps.sizeOverLifetime;
            wSize.enabled = true;
            // The curve ends at 0.18, so each wisp tapers to a thin tail before it dies.
            wSize.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 0.72f), new Keyframe(0.5f, 1.05f), new Keyframe(1f, 0.18f)));

            var wNoise = wisps.noise;
            wNoise.enabled = true;
            wNoise.strength = new ParticleSystem.MinMaxCurve(1f);
            wNoise.frequency = 1.65f;
            wNoise.scrollSpeed = new ParticleSystem.MinMaxCurve(0.9f);

            // Stretch mode lengthens each wisp along its motion by 2.4 times its size, plus more
            // for faster particles through the 0.28 velocity scale.
            ConfigureRenderer(wispsGo.GetComponent<ParticleSystemRenderer>(), smokeMat, ParticleSystemRenderMode.Stretch, 2.0f, 2.4f, 0.28f);

            // Playback starts only after all settings are applied. Prewarm makes each system begin
            // as if it had already run one full cycle.
            core.Play(true);
            mist.Play(true);
            wisps.Play(true);

            Debug.Log($"[PlayableSora] Attached Anti sora shadow smoke aura (shader='{smokeMat.shader.name}', layer={layer}).");
        }

        /// <summary>
        /// Owns the materials created at runtime for one root. These are not freed with the scene
        /// objects, so OnDestroy destroys each one that is not null and empties the list.
        /// </summary>
        private sealed class AntiSoraModelCleanup : MonoBehaviour
        {
            /// <summary>
            /// The readonly modifier fixes only the list instance, and both helper passes append to
            /// it.
            /// </summary>
            public readonly List<Material> ClonedMaterials = new List<Material>();

            private void OnDestroy()
            {
                for (int i = 0; i < ClonedMaterials.Count; i++)
                {
                    if (ClonedMaterials[i] != null)
                        UnityEngine.Object.Destroy(ClonedMaterials[i]);
                }
                ClonedMaterials.Clear();
            }
        }
    }
}
