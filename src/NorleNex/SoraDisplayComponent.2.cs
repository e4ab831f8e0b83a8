/*
 * Awake swaps this display object's model for the default prefab. It places a single instance at
 * each skinned renderer in turn, so the last renderer found decides its position. It then disables
 * the skinned and plain mesh renderers under this object.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace NorleNex
{
    public class SoraDisplayComponent : MonoBehaviour
    {
        private void Awake()
        {
            var SkinDisplay = Assets.MainAssetBundle.LoadAsset<GameObject>("assets/Sora/Model/model.prefab");
            var tempSkinObj = GameObject.Instantiate(SkinDisplay);
            foreach (SkinnedMeshRenderer gameObj in transform.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                tempSkinObj.transform.position = gameObj.transform.position;
                tempSkinObj.transform.rotation = gameObj.transform.rotation;
                tempSkinObj.transform.localScale = gameObj.transform.localScale;
                // The new instance goes to the renderer's parent rather than under the renderer,
                // so disabling the renderer's object on the next line does not hide the instance.
                tempSkinObj.transform.SetParent(gameObj.transform.parent);
                gameObj.gameObject.SetActive(false);
            }
            foreach (MeshRenderer gameObj in transform.GetComponentsInChildren<MeshRenderer>())
            {
                gameObj.gameObject.SetActive(false);
            }
        }
    }
}
