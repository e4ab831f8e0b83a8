/*
 * Tracks a mana resource for the body it is attached to, and replaces the character's visible
 * model with one loaded from the asset bundle. Mana has two states. In blue, spending lowers
 * currentMana. In red, mana stays at zero while a timer counts down, and FixedUpdate restores a
 * full bar when the timer ends. Max mana scales with body level, and each public mana method first
 * calls SyncMaxMana so the cap follows level-ups. Start hides the stock renderers and builds the
 * replacement model once; FixedUpdate rebuilds it whenever the body's skin index changes.
 */
using R2API.Utils;
using RoR2;
using System;
using UnityEngine;

namespace NorleNex
{
    public class SoraComponent : MonoBehaviour
    {
        public CharacterBody self;
        public CharacterDirection direction;
        public CharacterMotor motor;
        public float manaRechargeTimer;
        public bool isManaRecharging;
        public int manaStateVersion;
        public float manaFadeDuration = 0.75f;
        public float manaRechargeDuration = 15f;

        // Max mana grows linearly from the base value at level 1 to three times the base at level 99.
        public float CalculateMaxMana()
        {
            // With the default base of 100: level 1 gives 100, level 50 gives 100 × (1 + 2 × 0.5)
            // = 200, and level 99 gives 300. Higher levels stay at 300 because of the clamp. With
            // no body, the level is taken as 1.
            float level = self != null ? self.level : 1f;
            return baseMaxMana * (1f + (2f * Mathf.Clamp01((level - 1f) / 98f)));
        }
        /// <summary>
        /// Brings maxMana in line with the current level and adjusts currentMana to match. It also
        /// looks up the body again if it is still missing.
        /// </summary>
        public void SyncMaxMana()
        {
            if (self == null)
            {
                self = base.transform.root.GetComponentInChildren<CharacterBody>();
            }

            float newMaxMana = CalculateMaxMana();
            // A result of zero or less falls back to baseMaxMana.
            if (newMaxMana <= 0f)
            {
                newMaxMana = baseMaxMana;
            }

            float oldMaxMana = maxMana;
            if (!Mathf.Approximately(newMaxMana, oldMaxMana))
            {
                // Growth is added to current mana: with 40 mana, a cap rising from 100 to 102
                // leaves 42. A shrinking cap only clamps. While recharging, mana stays at zero.
                float delta = newMaxMana - oldMaxMana;
                maxMana = newMaxMana;

                if (isManaRecharging)
                {
                    currentMana = 0f;
                }
                else
                {
                    if (delta > 0f)
                    {
                        currentMana += delta;
                    }

                    currentMana = Mathf.Clamp(currentMana, 0f, maxMana);
                }
            }
            else if (!isManaRecharging)
            {
                // With the cap unchanged, mana is still clamped to 0..maxMana outside recharge.
                // This pulls any out-of-range value set on the public field back into range.
                currentMana = Mathf.Clamp(currentMana, 0f, maxMana);
            }
        }
        /// <summary>
        /// Returns a 0..1 fill value. During recharge it is the time left over the full duration,
        /// so it falls from 1 to 0; 10 s left of 15 gives about 0.67. Otherwise it is current over
        /// max, and 1 when the cap is zero or less.
        /// </summary>
        public float GetNormalizedManaDisplay()
        {
            SyncMaxMana();
            if (isManaRecharging)
            {
                if (manaRechargeDuration <= 0f)
                {
                    return 0f;
                }

                return Mathf.Clamp01(manaRechargeTimer / manaRechargeDuration);
            }

            if (maxMana <= 0f)
            {
                return 1f;
            }

            return Mathf.Clamp01(currentMana / maxMana);
        }
        /// <summary>
        /// Does nothing while recharging. A cost that takes mana to zero or below switches to the
        /// red state and does not leave a negative value. A negative cost can raise mana only up to
        /// maxMana.
        /// </summary>
        public void SubtractMana(float cost)
        {
            SyncMaxMana();
            if (!isManaRecharging)
            {
                currentMana -= cost;
                if (currentMana <= 0f)
                {
                    SetManaToRed();
                }
                else
                {
                    currentMana = Mathf.Clamp(currentMana, 0f, maxMana);
                }
            }
        }
        /// <summary>
        /// Enters the red state: mana set to zero, the timer set to the full recharge duration, and
        /// manaStateVersion raised. Every switch between states changes that counter.
        /// </summary>
        public void SetManaToRed()
        {
            SyncMaxMana();
            currentMana = 0f;
            isManaRecharging = true;
            manaRechargeTimer = manaRechargeDuration;
            manaStateVersion++;
        }
        /// <summary>
        /// Leaves the red state with a full bar. FixedUpdate calls this when the timer runs out.
        /// </summary>
        public void SetManaToBlue()
        {
            SyncMaxMana();
            currentMana = maxMana;
            isManaRecharging = false;
            manaRechargeTimer = 0f;
            manaStateVersion++;
        }
        /// <summary>
        /// Finds the body, direction and motor anywhere under the root object, then starts with a
        /// full bar at the level-based cap.
        /// </summary>
        private void Awake()
        {
            self = base.transform.root.GetComponentInChildren<CharacterBody>();
            direction = base.transform.root.GetComponentInChildren<CharacterDirection>();
            motor = base.transform.root.GetComponentInChildren<CharacterMotor>();

            maxMana = CalculateMaxMana();
            currentMana = maxMana;
            isManaRecharging = false;
            manaRechargeTimer = 0f;
        }
        /// <summary>
        /// uint.MaxValue matches no real skin index until a model has been built.
        /// </summary>
        private uint appliedSkinIndex = uint.MaxValue;
        /// <summary>
        /// Set once the animator is found in Start. It stops Start from running its setup again and
        /// gates the skin check in FixedUpdate.
        /// </summary>
        private bool modelInitialized = false;
        private Transform modelParent;
        private GameObject activeSoraModel;
        private void Start()
        {
            if (modelInitialized)
            {
                return;
            }

            // Components not found in Awake are searched for again here.
            if (self == null)
            {
                self = base.transform.root.GetComponentInChildren<CharacterBody>();
            }
            if (direction == null)
            {
                direction = base.transform.root.GetComponentInChildren<CharacterDirection>();
            }
            if (motor == null)
            {
                motor = base.transform.root.GetComponentInChildren<CharacterMotor>();
            }

            SyncMaxMana();

            // Without the asset bundle, Start stops before modelInitialized is set, so no model is
            // built and FixedUpdate never rebuilds one.
            if (Assets.MainAssetBundle == null)
            {
                Debug.LogError("[PlayableSora] MainAssetBundle is null in SoraComponent.Start()!");
                return;
            }
            // Simple plus/dot crosshair instead of the default CommandoCrosshair.
            if (self != null)
            {
                self.defaultCrosshairPrefab = Assets.SimpleDotCrosshair;
            }
            // Nothing is hidden or built unless the direction has a model animator.
            if (direction != null && direction.modelAnimator != null)
            {
                modelInitialized = true;
                modelParent = direction.modelAnimator.transform;

                // Every mesh renderer under the animator is switched off, except one on the
                // animator's own object. This hides the stock model before the replacement is
                // added.
                foreach (SkinnedMeshRenderer smr in direction.modelAnimator.GetComponentsInChildren<SkinnedMeshRenderer>())
                {
                    if (smr != null && smr.gameObject != modelParent.gameObject)
                    {
                        smr.gameObject.SetActive(false);
                    }
                }
                foreach (MeshRenderer mr in direction.modelAnimator.GetComponentsInChildren<MeshRenderer>())
                {
                    if (mr != null && mr.gameObject != modelParent.gameObject)
                    {
                        mr.gameObject.SetActive(false);
                    }
                }

                uint skinIndex = self != null ? self.skinIndex : 0u;
                BuildSoraModelForSkin(skinIndex);
            }
        }
        /// <summary>
        /// Loads the prefab for the skin index and replaces any model spawned before. It parents
        /// the new model under the animator's transform, then hands its Animator and main mesh to
        /// the rest of the character.
        /// </summary>
        private void BuildSoraModelForSkin(uint skinIndex)
        {
            if (Assets.MainAssetBundle == null || modelParent == null || direction == null)
            {
                return;
            }

            // Skin 1 has its own prefab and falls back to the default one if that fails to load.
            // Every other index, including 2, uses the default prefab.
            string prefabPath = skinIndex == 1u ? "assets/Sora/Model/ultf_xm_skin.prefab" : "assets/Sora/Model/model.prefab";
            object soraModelObj = Assets.MainAssetBundle.LoadAsset(prefabPath);
            GameObject soraModel = soraModelObj as GameObject;
            if (soraModel == null && skinIndex == 1u)
            {
                soraModelObj = Assets.MainAssetBundle.LoadAsset("assets/Sora/Model/model.prefab");
                soraModel = soraModelObj as GameObject;
            }
            // If nothing loaded, the current model and appliedSkinIndex stay as they are, so
            // FixedUpdate calls this again on the next tick.
            if (soraModel == null)
            {
                return;
            }

            if (activeSoraModel != null)
            {
                UnityEngine.Object.Destroy(activeSoraModel);
                activeSoraModel = null;
            }

            appliedSkinIndex = skinIndex;

            GameObject instance = UnityEngine.Object.Instantiate(soraModel);
            activeSoraModel = instance;
            // The model is placed 0.25 units above the parent, with the parent's rotation, before
            // parenting. That pose becomes its local offset.
            instance.transform.position = modelParent.position + (Vector3.up * 0.25f);
            instance.transform.rotation = modelParent.rotation;
            instance.transform.SetParent(modelParent);
            instance.SetActive(true);

            SkinnedMeshRenderer[] skinnedMeshes = instance.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            SkinnedMeshRenderer primarySoraSkinnedMesh = null;
            for (int i = 0; i < skinnedMeshes.Length; i++)
            {
                if (skinnedMeshes[i] != null)
                {
                    skinnedMeshes[i].enabled = true;
                    // updateWhenOffscreen keeps the skinned renderer updating regardless of where the mesh sits relative to the camera.
                    skinnedMeshes[i].updateWhenOffscreen = true;
                    // The primary mesh is the first skinned mesh with vertices, replaced by any
                    // later one named "mesh0" (ignoring case). It becomes the character model's
                    // main mesh and the fallback for particle shapes.
                    if (skinnedMeshes[i].sharedMesh != null && skinnedMeshes[i].sharedMesh.vertexCount > 0)
                    {
                        if (primarySoraSkinnedMesh == null ||
                            skinnedMeshes[i].gameObject.name.Equals("mesh0", StringComparison.OrdinalIgnoreCase))
                        {
                            primarySoraSkinnedMesh = skinnedMeshes[i];
                        }
                    }
                }
            }
            MeshRenderer[] meshRenderers = instance.GetComponentsInChildren<MeshRenderer>(true);
            for (int i = 0; i < meshRenderers.Length; i++)
            {
                if (meshRenderers[i] != null)
                {
                    meshRenderers[i].enabled = true;
                }
            }

            Animator replacementAnimator = instance.GetComponentInChildren<Animator>();
            if (replacementAnimator != null)
            {
                // Keep animator ticking even when Unity tries to cull it.
                replacementAnimator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                // Replacing the direction's animator reference makes animation driven through
                // direction act on the new model.
                direction.modelAnimator = replacementAnimator;
            }
            if (skinIndex == 2u)
            {
                // Anti-Sora (skin index 2): apply the anti-Sora costume to the spawned model.
                AntiSoraSkinHelper.ApplyAntiSoraSkin(instance);
            }
            // This runs on every rebuild, after the skin helper, so it sees the model in its final
            // setup.
            RebindMainMeshAndSanitizeParticles(primarySoraSkinnedMesh);
        }
        /// <summary>
        /// Points every CharacterModel under the root at the new main mesh through its private
        /// mainSkinnedMeshRenderer field. It then repairs particle systems whose emission shape
        /// depends on a mesh that is now hidden or empty.
        /// </summary>
        private void RebindMainMeshAndSanitizeParticles(SkinnedMeshRenderer primarySoraSkinnedMesh)
        {
            Transform root = base.transform.root;
            if (root == null)
            {
                return;
            }

            if (primarySoraSkinnedMesh != null)
            {
                CharacterModel[] characterModels = root.GetComponentsInChildren<CharacterModel>(true);
                for (int i = 0; i < characterModels.Length; i++)
                {
                    if (characterModels[i] != null)
                    {
                        characterModels[i].SetFieldValue("mainSkinnedMeshRenderer", primarySoraSkinnedMesh);
                    }
                }
            }

            ParticleSystem[] particleSystems = root.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < particleSystems.Length; i++)
            {
                ParticleSystem particleSystem = particleSystems[i];
                if (particleSystem == null)
                {
                    continue;
                }

                ParticleSystem.ShapeModule shape = particleSystem.shape;
                if (!shape.enabled)
                {
                    continue;
                }

                // A shape needs repair when its source renderer or mesh is missing, inactive,
                // disabled or has no vertices. The renderers hidden in Start are inactive, so
                // shapes that used them end up here.
                bool shouldSanitizeShape = false;
                if (shape.shapeType == ParticleSystemShapeType.SkinnedMeshRenderer)
                {
                    SkinnedMeshRenderer shapeSkinnedRenderer = shape.skinnedMeshRenderer;
                    if (shapeSkinnedRenderer == null || !shapeSkinnedRenderer.gameObject.activeInHierarchy || !shapeSkinnedRenderer.enabled || shapeSkinnedRenderer.sharedMesh == null || shapeSkinnedRenderer.sharedMesh.vertexCount == 0)
                    {
                        shouldSanitizeShape = true;
                    }
                }
                else if (shape.shapeType == ParticleSystemShapeType.MeshRenderer)
                {
                    MeshRenderer shapeMeshRenderer = shape.meshRenderer;
                    MeshFilter shapeMeshFilter = (shapeMeshRenderer != null) ? shapeMeshRenderer.GetComponent<MeshFilter>() : null;
                    if (shapeMeshRenderer == null || !shapeMeshRenderer.gameObject.activeInHierarchy || !shapeMeshRenderer.enabled || shapeMeshFilter == null || shapeMeshFilter.sharedMesh == null || shapeMeshFilter.sharedMesh.vertexCount == 0)
                    {
                        shouldSanitizeShape = true;
                    }
                }
                else if (shape.shapeType == ParticleSystemShapeType.Mesh)
                {
                    Mesh shapeMesh = shape.mesh;
                    if (shapeMesh == null || shapeMesh.vertexCount == 0)
                    {
                        shouldSanitizeShape = true;
                    }
                }

                // Repaired shapes emit from the primary mesh. With no primary mesh, the system's
                // emission is turned off and the system is stopped and cleared.
                if (shouldSanitizeShape)
                {
                    if (primarySoraSkinnedMesh != null)
                    {
                        shape.shapeType = ParticleSystemShapeType.SkinnedMeshRenderer;
                        shape.skinnedMeshRenderer = primarySoraSkinnedMesh;
                    }
                    else
                    {
                        var emission = particleSystem.emission;
                        emission.enabled = false;
                        particleSystem.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                    }
                }
            }
        }
        /// <summary>
        /// Each physics tick rebuilds the model on a skin change, syncs the mana cap again and runs
        /// down the recharge timer. At 0.02 s per tick, a 15 s recharge takes 750 ticks.
        /// </summary>
        private void FixedUpdate()
        {
            if (modelInitialized && self != null && self.skinIndex != appliedSkinIndex)
            {
                BuildSoraModelForSkin(self.skinIndex);
            }

            SyncMaxMana();
            if (isManaRecharging)
            {
                manaRechargeTimer -= Time.fixedDeltaTime;
                if (manaRechargeTimer <= 0f)
                {
                    SetManaToBlue();
                }
            }
        }
        /// <summary>
        /// The cap at level 1. Awake overwrites maxMana and currentMana using it.
        /// </summary>
        public float baseMaxMana = 100f;
        public float maxMana = 100f;
        public float currentMana = 100f;
    }
}
