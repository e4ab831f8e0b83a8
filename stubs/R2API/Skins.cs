// Stand-in for R2API's Skins: builds a SkinDef and its SkinDefParams from SkinDefParamsInfo.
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
            skinParams.rendererInfos = info.RendererInfos ?? new CharacterModel.RendererInfo[0];
            skinParams.meshReplacements = info.MeshReplacements ?? new SkinDefParams.MeshReplacement[0];
            skinParams.gameObjectActivations = info.GameObjectActivations ?? new SkinDefParams.GameObjectActivation[0];
            skinParams.projectileGhostReplacements = info.ProjectileGhostReplacements ?? new SkinDefParams.ProjectileGhostReplacement[0];
            skinParams.minionSkinReplacements = info.MinionSkinReplacements ?? new SkinDefParams.MinionSkinReplacement[0];

            SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = info.Name;
            skin.nameToken = info.NameToken;
            skin.rootObject = info.RootObject;
            skin.icon = info.Icon;
            skin.unlockableDef = info.UnlockableDef;
            skin.baseSkins = info.BaseSkins ?? new SkinDef[0];
            skin.skinDefParams = skinParams;
            return skin;
        }
    }
}
