// Stand-in for R2API's Skins: CreateNewSkinDef makes a SkinDef that keeps only the name and name token it is given,
// with an empty SkinDefParams named after it.
using RoR2;
using UnityEngine;

namespace R2API
{
    public struct SkinDefParamsInfo
    {
        public string Name;
        public string NameToken;
        public GameObject RootObject;
        public UnlockableDef UnlockableDef;
        public SkinDef[] BaseSkins;
        public Sprite Icon;
        public CharacterModel.RendererInfo[] RendererInfos;
        public SkinDefParams.MeshReplacement[] MeshReplacements;
        public SkinDefParams.GameObjectActivation[] GameObjectActivations;
        public SkinDefParams.ProjectileGhostReplacement[] ProjectileGhostReplacements;
        public SkinDefParams.MinionSkinReplacement[] MinionSkinReplacements;
    }

    public static class Skins
    {
        public static SkinDef CreateNewSkinDef(SkinDefParamsInfo info)
        {
            SkinDefParams skinParams = ScriptableObject.CreateInstance<SkinDefParams>();
            skinParams.name = info.Name + "Params";

            SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = info.Name;
            skin.nameToken = info.NameToken;
            skin.skinDefParams = skinParams;
            return skin;
        }
    }
}
