/*
 * Handles a character's mana bar and custom model, and two network messages. SoraComponent finds
 * the body, direction and motor on its root object at Start. It hides the original model's
 * renderers, parents a loaded prefab under the animator and points the animator reference at the
 * prefab's Animator. Mana lives in a Slider value shifted by manaValueOffset. FixedUpdate flips
 * between a blue and a red state whenever that value reaches the offset, and each flip refills the
 * bar and starts a fade-in coroutine. The two MessageBase types carry a timed buff, or an animator
 * trigger name, together with a game object reference.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using MiniRpcLib;
using RoR2.UI;
using UnityEngine.UI;


namespace NorleNex
{
    public class ServerBuffContainer : MessageBase
    {
        public ServerBuffContainer(BuffIndex buff, float buffDuration, CharacterBody body)
        {
            this.buff = buff;
            this.buffDuration = buffDuration;
            this.body = body;
        }

        public void Execute()
        {
            this.body.AddTimedBuff(this.buff, this.buffDuration);
        }

        public override void Deserialize(NetworkReader reader)
        {
            // The buff travels as its enum name and is parsed back, so both ends need the same
            // BuffIndex names; the read order must match the write order in Serialize.
            this.buff = (BuffIndex)Enum.Parse(typeof(BuffIndex), reader.ReadString());
            this.buffDuration = reader.ReadSingle();
            this.body = reader.ReadGameObject().GetComponent<CharacterBody>();
        }

        public override void Serialize(NetworkWriter writer)
        {
            writer.Write(this.buff.ToString());
            writer.Write(this.buffDuration);
            writer.Write(this.body.gameObject);
        }

        public BuffIndex buff;

        public float buffDuration;

        public CharacterBody body;
    }

    public class ClientAnimatorTriggerContainer : MessageBase
    {
        public void Execute()
        {
            // The trigger goes to whatever modelAnimator holds when the message runs; after
            // SoraComponent.Start that is the custom model's Animator.
            CharacterDirection component = this.characterDirection.GetComponent<CharacterDirection>();
            component.modelAnimator.SetTrigger(this.animName);
        }

        public override void Serialize(NetworkWriter writer)
        {
            writer.Write(this.characterDirection);
            writer.Write(this.animName);
        }

        public override void Deserialize(NetworkReader reader)
        {
            this.characterDirection = reader.ReadGameObject();
            this.animName = reader.ReadString();
        }

        public GameObject characterDirection;

        public string animName;
    }

    public class SoraComponent : MonoBehaviour
    {
        public Slider ManaBarSlider = null;
        public float manaFadeDuration = 0.75f;

        /// <summary>
        /// Slider values at or below this offset count as empty mana, so only the range from the
        /// offset to maxValue holds mana.
        /// </summary>
        private float manaValueOffset = 0.19f;
        /// <summary>
        /// Seconds the red bar takes to drain from maxValue down to the offset.
        /// </summary>
        private float manaRechargeDuration = 15;

        private Color redManaColor = new Color32(255, 49, 42, 255);
        private Color backgroundBlueColor = new Color32(0, 3, 255, 255);

        public Image fillImage = null;
        public Image backgroundImage = null;
        public Image manaText = null;

        public bool isManaRecharging = false;

        public float baseMaxMana = 100;

        private Coroutine manaFadeCoroutine;

        public float currentMana
        {
            get
            {
                // Maps the slider range [offset, maxValue] onto [0, baseMaxMana]; with maxValue 1
                // and value 0.595 this gives 100 * 0.405 / 0.81 = 50.
                float value = (baseMaxMana * (ManaBarSlider.value - manaValueOffset) / (ManaBarSlider.maxValue - manaValueOffset));
                return value;
            }
        }

        public void SubtractMana(float cost)
        {
            float result = currentMana - cost;
            // Inverse of currentMana: 50 mana minus a cost of 20 leaves 30, giving 0.81 * 30 / 100
            // + 0.19 = 0.433; nothing clamps here, and FixedUpdate reacts once the value reaches
            // the offset.
            float value = (ManaBarSlider.maxValue - manaValueOffset) * result / baseMaxMana + manaValueOffset;
            this.ManaBarSlider.value = value;
        }

        public void SetManaToRed()
        {
            // In the red state the bar starts full and FixedUpdate drains it; reaching empty
            // switches back to blue.
            ManaBarSlider.value = ManaBarSlider.maxValue;
            isManaRecharging = true;
            fillImage.sprite = Assets.ManaFillRed;
            manaText.color = Color.red;
            backgroundImage.color = redManaColor;
            FadeMana(manaFadeDuration);
        }

        public void SetManaToBlue()
        {
            ManaBarSlider.value = ManaBarSlider.maxValue;
            isManaRecharging = false;
            fillImage.sprite = Assets.ManaFillBlue;
            manaText.color = Color.white;
            backgroundImage.color = backgroundBlueColor;
            FadeMana(manaFadeDuration);
        }

        public void FadeMana(float duration)
        {
            // Stops any running fade so that only one coroutine writes the alpha; coroutines run
            // on self, so Start must have set self first.
            if (manaFadeCoroutine != null) self.StopCoroutine(manaFadeCoroutine);
            manaFadeCoroutine = self.StartCoroutine(this.ManaFade(duration));
        }

        private IEnumerator ManaFade(float duration)
        {
            List<Image> images = ManaBarSlider.GetComponentsInChildren<Image>().ToList();
            float stopwatch = 0;
            Color tempColor;
            while (stopwatch < duration)
            {
                foreach (Image img in images)
                {
                    tempColor = img.color;
                    // Every Image under the slider ramps from alpha 0 toward 1 in fixed-update
                    // steps; with a duration of 0 the loop is skipped.
                    tempColor.a = stopwatch / duration;
                    img.color = tempColor;
                }
                stopwatch += Time.fixedDeltaTime;
                yield return new WaitForFixedUpdate();
            }
            // The last loop step leaves alpha below 1, so a final pass sets every image fully
            // opaque.
            foreach (Image img in images)
            {
                tempColor = img.color;
                tempColor.a = 1f;
                img.color = tempColor;
            }
        }

        public CharacterBody self;
        public CharacterDirection direction;
        public CharacterMotor motor;

        private void Start()
        {
            var SkinDisplay = Assets.MainAssetBundle.LoadAsset<GameObject>("assets/Sora/Model/model.prefab");
            // Searches the whole root hierarchy, so these components can sit on sibling objects.
            direction = transform.root.GetComponentInChildren<CharacterDirection>();
            self = transform.root.GetComponentInChildren<CharacterBody>();
            motor = transform.root.GetComponentInChildren<CharacterMotor>();

            if (self != null)
            {
                // Skin index 1 loads the alternate prefab; any other index keeps the default
                // model.
                switch (self.skinIndex)
                {
                    case 0:
                        break;

                    case 1:
                        SkinDisplay = Assets.MainAssetBundle.LoadAsset<GameObject>("assets/Sora/Model/ultf_xm_skin.prefab");
                        break;
                }
            }

            var tempSkinObj = GameObject.Instantiate(SkinDisplay);
            // Hides every renderer under the original animator; the new model is parented there
            // only after these loops, so it stays visible.
            foreach (SkinnedMeshRenderer gameObj in direction.modelAnimator.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                gameObj.gameObject.SetActive(false);
            }
            foreach (MeshRenderer gameObj in direction.modelAnimator.GetComponentsInChildren<MeshRenderer>())
            {
                gameObj.gameObject.SetActive(false);
            }
            self.crosshairPrefab = Resources.Load<GameObject>("prefabs/crosshair/simpledotcrosshair");
            tempSkinObj.transform.position = direction.modelAnimator.transform.position + (Vector3.up * 0.25f);
            tempSkinObj.transform.rotation = direction.modelAnimator.transform.rotation;
            tempSkinObj.transform.SetParent(direction.modelAnimator.transform);
            // From here on, direction.modelAnimator refers to the new model's Animator, and
            // trigger messages reach that Animator.
            direction.modelAnimator = tempSkinObj.GetComponentInChildren<Animator>();

            var CharModel = self.GetComponentInChildren<CharacterModel>();
            if (CharModel != null) CharModel.itemDisplayRuleSet = null; ;
        }

        private void FixedUpdate()
        {
            if (ManaBarSlider != null)
            {
                if (isManaRecharging)
                {
                    // Drains the full usable range over manaRechargeDuration; with a fixed step of
                    // 0.02 s, a duration of 15 and a maxValue of 1, each step removes 0.02 / 15 *
                    // 0.81 = 0.00108.
                    ManaBarSlider.value -= Time.fixedDeltaTime / manaRechargeDuration * (ManaBarSlider.maxValue - manaValueOffset);
                    if (ManaBarSlider.value <= manaValueOffset)
                    {
                        SetManaToBlue();
                    }
                }
                else
                {
                    // A blue bar that reaches the offset turns red, which refills the bar and
                    // starts the timed drain.
                    if (ManaBarSlider.value <= manaValueOffset)
                    {
                        SetManaToRed();
                    }
                }
            }
        }
    }
}
