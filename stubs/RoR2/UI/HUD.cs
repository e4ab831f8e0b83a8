// Stand-in for the game's HUD (RoR2.UI): the skill icons and a level text, built in Awake through the On.RoR2.UI.HUD.Awake handlers.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RoR2.UI
{
    public class HUD : MonoBehaviour
    {
        public SkillIcon[] skillIcons = new SkillIcon[0];
        internal TMP_Text levelText;

        public GameObject targetBodyObject { get; internal set; }

        private void Awake()
        {
            On.RoR2.UI.HUD.awake.Wrap<On.RoR2.UI.HUD.orig_Awake>(self => self.Build(), (hook, next) => self => hook(next, self))(this);
        }

        /// <summary>
        /// The four icons and the level text are created here at runtime, while the game's HUD
        /// comes with them already in its prefab.
        /// </summary>
        private void Build()
        {
            skillIcons = new SkillIcon[4];
            for (int i = 0; i < skillIcons.Length; i++)
            {
                var root = new GameObject("Skill" + (i + 1) + "Root");
                root.AddComponent<RectTransform>().SetParent(transform, false);
                root.AddComponent<Image>();
                skillIcons[i] = root.AddComponent<SkillIcon>();
            }
            var text = new GameObject("LevelText");
            text.AddComponent<RectTransform>().SetParent(transform, false);
            levelText = text.AddComponent<TextMeshProUGUI>();
            levelText.font = ScriptableObject.CreateInstance<TMP_FontAsset>();
        }

        // The icons follow the target body's four skill slots; the text shows its level.
        private void Update()
        {
            SkillLocator locator = targetBodyObject != null ? targetBodyObject.GetComponent<SkillLocator>() : null;
            GenericSkill[] slots = locator != null
                ? new[] { locator.primary, locator.secondary, locator.utility, locator.special }
                : new GenericSkill[4];
            for (int i = 0; i < skillIcons.Length && i < slots.Length; i++)
            {
                if (skillIcons[i] != null)
                {
                    skillIcons[i].targetSkill = slots[i];
                }
            }
            CharacterBody body = targetBodyObject != null ? targetBodyObject.GetComponent<CharacterBody>() : null;
            if (levelText != null)
            {
                levelText.text = body != null ? "Lv. " + (int)body.level : "";
            }
        }
    }

    public class SkillIcon : MonoBehaviour
    {
        internal GenericSkill targetSkill;
        private Image iconImage;

        private void Awake()
        {
            iconImage = GetComponent<Image>();
        }

        private void Update()
        {
            if (iconImage != null)
            {
                iconImage.sprite = targetSkill != null && targetSkill.skillDef != null ? targetSkill.skillDef.icon : null;
            }
        }
    }
}
