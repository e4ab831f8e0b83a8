// Stand-in for the game's skill content (RoR2.Skills): SkillDef and SkillFamily with its variants.
using EntityStates;
using UnityEngine;

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public SerializableEntityStateType activationState;
        public string activationStateMachineName = "Weapon";
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1;
        public int rechargeStock = 1;
        public string skillName;
        public string skillNameToken;
        public string skillDescriptionToken;
        public bool resetCooldownTimerOnUse;
        public bool beginSkillCooldownOnSkillEnd;
        public InterruptPriority interruptPriority = InterruptPriority.Any;
        public bool isCombatSkill = true;
        public bool cancelSprintingOnActivation = true;
        public bool canceledFromSprinting;
        public bool mustKeyPress;
        public int requiredStock = 1;
        public int stockToConsume = 1;
        public Sprite icon;
    }

    public class SkillFamily : ScriptableObject
    {
        public struct Variant
        {
            public SkillDef skillDef;
            public UnlockableDef unlockableDef;
            public ViewablesCatalog.Node viewableNode;
        }

        public uint defaultVariantIndex;
        public Variant[] variants = new Variant[0];
    }
}
