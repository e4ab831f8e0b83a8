/*
 * Replaces the stock meshes of a display object with the model prefabs the character uses. Update
 * polls the ModelSkinController and rebuilds the model when the skin changes. Awake records the
 * stock mesh's pose so each rebuilt model sits in the same place. A sound is posted shortly after
 * each enable and stopped when the object is disabled or destroyed.
 */
using UnityEngine;
using RoR2;

namespace NorleNex
{
    public class SoraDisplayComponent : MonoBehaviour
    {
        private ModelSkinController skinController;
        private GameObject currentModel;
        private Transform modelParent;
        private Vector3 modelPos;
        private Quaternion modelRot;
        private Vector3 modelScale = Vector3.one;
        private uint lobbySoundPlayId;

        private void Awake()
        {
            // Wwise posts events on an AkGameObj, so one is added if absent.
            if (GetComponent<AkGameObj>() == null)
            {
                gameObject.AddComponent<AkGameObj>();
            }

            skinController = GetComponentInChildren<ModelSkinController>();

            // Each pass overwrites the saved pose and parent, so the last skinned renderer found
            // decides them. With none, the model is placed at the world origin without a parent.
            foreach (SkinnedMeshRenderer smr in transform.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                modelPos = smr.transform.position;
                modelRot = smr.transform.rotation;
                modelScale = smr.transform.localScale;
                modelParent = smr.transform.parent;
                smr.gameObject.SetActive(false);
            }

            foreach (MeshRenderer mr in transform.GetComponentsInChildren<MeshRenderer>())
            {
                mr.gameObject.SetActive(false);
            }

            // Without a skin controller, skin 0 is shown and Update never changes it.
            ApplyDisplayModel(skinController != null ? skinController.currentSkinIndex : 0);
        }

        // Plays the lobby sound shortly after every (re)enable. OnDisable and OnDestroy cancel it.
        private void OnEnable()
        {
            Invoke(nameof(PlayLobbySound), 0.05f);
        }

        /// <summary>
        /// The playing ID from PostEvent is kept so OnDisable or OnDestroy can stop the sound. 0
        /// means nothing is tracked.
        /// </summary>
        private void PlayLobbySound()
        {
            lobbySoundPlayId = AkSoundEngine.PostEvent(global::PlayableSora.Sounds.LIGHT_ATTACK_RANDOM, gameObject);
        }

        private void OnDisable()
        {
            CancelInvoke(nameof(PlayLobbySound));
            if (lobbySoundPlayId != 0U)
            {
                AkSoundEngine.StopPlayingID(lobbySoundPlayId);
                lobbySoundPlayId = 0U;
            }
        }

        private void OnDestroy()
        {
            CancelInvoke(nameof(PlayLobbySound));
            if (lobbySoundPlayId != 0U)
            {
                AkSoundEngine.StopPlayingID(lobbySoundPlayId);
                lobbySoundPlayId = 0U;
            }
        }

        /// <summary>
        /// Update compares the controller's skin with this value and rebuilds when they differ.
        /// </summary>
        private int lastSkinIndex = -1;

        private void Update()
        {
            if (skinController != null && skinController.currentSkinIndex != lastSkinIndex)
            {
                ApplyDisplayModel(skinController.currentSkinIndex);
            }
        }

        private void ApplyDisplayModel(int skinIndex)
        {
            // The index is stored before loading, so a prefab that fails to load is not retried
            // until the skin index changes again.
            lastSkinIndex = skinIndex;
            if (Assets.MainAssetBundle == null)
            {
                return;
            }

            // Skin 1 has no fallback here; if its prefab is missing, the previous model stays.
            string prefabPath = skinIndex == 1 ? "assets/Sora/Model/ultf_xm_skin.prefab" : "assets/Sora/Model/model.prefab";
            object assetObj = Assets.MainAssetBundle.LoadAsset(prefabPath);
            GameObject soraModel = assetObj as GameObject;
            if (soraModel == null)
            {
                return;
            }

            if (currentModel != null)
            {
                UnityEngine.Object.Destroy(currentModel);
            }

            currentModel = UnityEngine.Object.Instantiate(soraModel);
            currentModel.transform.position = modelPos;
            currentModel.transform.rotation = modelRot;
            currentModel.transform.localScale = modelScale;
            if (modelParent != null)
            {
                currentModel.transform.SetParent(modelParent);
            }

            // Skin 2 uses the default prefab with the skin helper applied on top.
            if (skinIndex == 2)
            {
                AntiSoraSkinHelper.ApplyAntiSoraSkin(currentModel);
            }
        }
    }
}
