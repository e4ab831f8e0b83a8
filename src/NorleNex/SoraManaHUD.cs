/*
 * Adds a mana bar to a RoR2 HUD and keeps it in step with whichever body the HUD follows. The bar
 * is built once from a prefab child reparented onto the first skill icon. Creation is retried each
 * frame until the assets and anchor exist, and the bar is shown only while the followed body has a
 * SoraComponent. Each frame the slider follows that component's normalized display mana and the
 * text shows its rounded mana. Changes in state version or recharging switch between blue and red
 * styling and restart a fade-in coroutine.
 */
using RoR2;
using RoR2.UI;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NorleNex
{
	public class SoraManaHUD : MonoBehaviour
	{
		/// <summary>
		/// Background tints for the recharging (red) and normal (blue) looks; RechargingTextColor
		/// is the pale red used for the number text while recharging.
		/// </summary>
		private static readonly Color RedManaColor = new Color(1f, 0.19215687f, 0.16470589f, 1f);
		private static readonly Color BlueManaColor = new Color(0f, 0.011764706f, 1f, 1f);
		private static readonly Color RechargingTextColor = new Color(1f, 0.72f, 0.72f, 1f);

		private HUD hud;
		private GameObject manaBarRoot;
		private Slider manaBarSlider;
		private Image fillImage;
		private Image backgroundImage;
		private Image manaText;
		private TextMeshProUGUI manaValueText;
		private SoraComponent boundSora;
		private List<Image> allImages = new List<Image>();
		/// <summary>
		/// Caches of the last applied state and the numbers shown, so Update restyles and rewrites
		/// text only on change; -1 forces the first update.
		/// </summary>
		private int lastManaStateVersion = -1;
		private int lastDisplayedCurrentMp = -1;
		private int lastDisplayedMaxMp = -1;
		private bool lastRechargingState;
		private Coroutine fadeCoroutine;

		// Lower bound of the visible fill range on the slider
		private const float ManaValueOffset = 0.19f;

		private void Awake()
		{
			this.hud = base.GetComponent<HUD>();
			this.TryCreateManaBar();
		}

		private void TryCreateManaBar()
		{
			// Does nothing once the bar is built, or while the prefab or HUD is missing. Update
			// calls this again each frame until the bar exists.
			if (this.manaBarRoot != null || Assets.ManaBarCanvas == null || this.hud == null)
			{
				return;
			}

			// Try to attach to the skill icon area; fall back to a child named Skill1Root
			Transform anchor = null;
			if (this.hud.skillIcons != null && this.hud.skillIcons.Length > 0 && this.hud.skillIcons[0] != null)
			{
				anchor = this.hud.skillIcons[0].transform;
			}

			if (anchor == null)
			{
				anchor = this.hud.GetComponentsInChildren<Transform>(true)
					.FirstOrDefault(t => t != null && t.name.Contains("Skill1Root"));
			}

			if (anchor == null)
			{
				return;
			}

			GameObject prefabInstance = Object.Instantiate(Assets.ManaBarCanvas);
			if (prefabInstance == null || prefabInstance.transform.childCount == 0)
			{
				if (prefabInstance != null)
				{
					Object.Destroy(prefabInstance);
				}
				return;
			}

			Transform manaBarTransform = prefabInstance.transform.childCount > 1
				? prefabInstance.transform.GetChild(1)
				: prefabInstance.transform.GetChild(0);

			this.manaBarRoot = manaBarTransform.gameObject;
			this.manaBarRoot.name = "SoraManaBar";
			RectTransform manaBarRect = this.manaBarRoot.GetComponent<RectTransform>();
			if (manaBarRect != null)
			{
				manaBarRect.SetParent(anchor, false);
				manaBarRect.localRotation = Quaternion.identity;
				manaBarRect.localPosition = new Vector3(-5f, 50f, 0f);
			}
			else
			{
				manaBarTransform.SetParent(anchor, false);
				manaBarTransform.localRotation = Quaternion.identity;
				manaBarTransform.localPosition = new Vector3(-5f, 50f, 0f);
			}
			// The bar was reparented first, so destroying the rest of the prefab instance here
			// leaves the bar intact.
			Object.Destroy(prefabInstance);

			this.manaBarSlider = this.manaBarRoot.GetComponentInChildren<Slider>(true);
			if (this.manaBarSlider != null)
			{
				// The slider is display-only and spans 0 to 1, and Update maps mana into the upper
				// part of that range.
				this.manaBarSlider.interactable = false;
				this.manaBarSlider.minValue = 0f;
				this.manaBarSlider.maxValue = 1f;
				this.manaBarSlider.value = 1f;
			}

			this.allImages.Clear();
			foreach (Image image in this.manaBarRoot.GetComponentsInChildren<Image>(true))
			{
				if (image == null)
				{
					continue;
				}

				// Images stop catching pointer events and are kept for alpha fades. They are
				// sorted into background, fill and text icon by sprite name; images with other
				// sprites are only faded.
				image.raycastTarget = false;
				this.allImages.Add(image);

				if (image.sprite != null)
				{
					switch (image.sprite.name)
					{
						case "manaBackground":
							this.backgroundImage = image;
							break;
						case "manaFill":
							this.fillImage = image;
							break;
						case "manaText":
							this.manaText = image;
							break;
					}
				}
			}

			this.CreateManaValueText();
			// Starts in the normal look, without a fade, and hidden until Update finds a
			// SoraComponent.
			this.ApplyVisualMode(false, false);
			this.manaBarRoot.SetActive(false);
		}

		private void CreateManaValueText()
		{
			if (this.manaBarRoot == null || this.manaValueText != null)
			{
				return;
			}

			Transform textParent = this.manaBarSlider != null ? this.manaBarSlider.transform : this.manaBarRoot.transform;
			GameObject textGO = new GameObject("SoraManaValueText");
			RectTransform textRect = textGO.AddComponent<RectTransform>();
			textRect.SetParent(textParent, false);
			textRect.anchorMin = new Vector2(0.5f, 0.5f);
			textRect.anchorMax = new Vector2(0.5f, 0.5f);
			textRect.pivot = new Vector2(0.5f, 0.5f);
			textRect.sizeDelta = new Vector2(180f, 24f);
			textRect.localRotation = Quaternion.identity;
			textRect.localScale = Vector3.one;

			textRect.anchoredPosition = new Vector2(18f, 1f);

			this.manaValueText = textGO.AddComponent<TextMeshProUGUI>();
			// Borrows the font and material of the first text found under the HUD, so the number
			// matches the game's UI.
			TMP_Text textMeshProUGUI = this.hud.GetComponentInChildren<TMP_Text>(true);

			if (textMeshProUGUI != null)
			{
				if (textMeshProUGUI.font != null)
				{
					this.manaValueText.font = textMeshProUGUI.font;
				}

				if (textMeshProUGUI.fontSharedMaterial != null)
				{
					this.manaValueText.fontSharedMaterial = textMeshProUGUI.fontSharedMaterial;
				}
			}

			this.manaValueText.fontSize = 14f;
			this.manaValueText.alignment = TextAlignmentOptions.Midline;
			this.manaValueText.enableWordWrapping = false;
			this.manaValueText.raycastTarget = false;
			this.manaValueText.color = Color.white;
			this.manaValueText.text = "100 / 100";
			// Reset so the next Update overwrites the placeholder with real values.
			this.lastDisplayedCurrentMp = -1;
			this.lastDisplayedMaxMp = -1;
		}

		private void Update()
		{
			if (this.hud == null)
			{
				return;
			}

			if (this.manaBarRoot == null)
			{
				this.TryCreateManaBar();
				if (this.manaBarRoot == null)
				{
					return;
				}
			}

			SoraComponent soraComponent = (this.hud.targetBodyObject != null)
				? this.hud.targetBodyObject.GetComponent<SoraComponent>()
				: null;

			// Leaving a non-Sora body hides the bar and forgets the bound component, so a later
			// return counts as a new body and restyles with a fade.
			if (soraComponent == null)
			{
				if (this.manaBarRoot.activeSelf)
				{
					this.manaBarRoot.SetActive(false);
				}
				this.boundSora = null;
				return;
			}

			bool hasNewSora = this.boundSora != soraComponent;
			this.boundSora = soraComponent;

			if (!this.manaBarRoot.activeSelf)
			{
				this.manaBarRoot.SetActive(true);
			}

			// Restyling happens on a new body, a changed manaStateVersion or a flip of
			// isManaRecharging, and each restyle restarts the fade.
			if (hasNewSora || this.lastManaStateVersion != soraComponent.manaStateVersion || this.lastRechargingState != soraComponent.isManaRecharging)
			{
				this.lastManaStateVersion = soraComponent.manaStateVersion;
				this.lastRechargingState = soraComponent.isManaRecharging;
				this.ApplyVisualMode(soraComponent.isManaRecharging, true);
			}

			// Fill uses normalized display so recovery starts empty and visibly climbs.
			if (this.manaBarSlider != null)
			{
				// A display value of 0 maps to 0.19 and 1 maps to 1, so 0.5 gives 0.19 + 0.5 ×
				// 0.81 = 0.595; the slider never goes below 0.19.
				float displayNormalized = soraComponent.GetNormalizedManaDisplay();
				// Remap 0-1 into the visible range between ManaValueOffset and maxValue
				this.manaBarSlider.value = ManaValueOffset + displayNormalized * (this.manaBarSlider.maxValue - ManaValueOffset);
			}
			else
			{
				soraComponent.SyncMaxMana();
			}

			// Text always shows actual mana state
			if (this.manaValueText != null)
			{
				// Max is at least 1, and current is clamped into 0 to max and shows 0 while
				// recharging; for example, currentMana 37.6 of 100 reads 38 / 100.
				int maxMp = Mathf.Max(1, Mathf.RoundToInt(soraComponent.maxMana));
				int currentMp = soraComponent.isManaRecharging ? 0 : Mathf.Clamp(Mathf.RoundToInt(soraComponent.currentMana), 0, maxMp);
				// The string is rebuilt only when a shown number changes or the body is new, not
				// every frame.
				if (hasNewSora || currentMp != this.lastDisplayedCurrentMp || maxMp != this.lastDisplayedMaxMp)
				{
					this.lastDisplayedCurrentMp = currentMp;
					this.lastDisplayedMaxMp = maxMp;
					this.manaValueText.text = string.Format("{0} / {1}", currentMp, maxMp);
				}
			}
		}

		// Applies sprites, colors, and then optionally fades everything in over fadeDuration seconds.
		// fadeIn=false is used during initialization so bars appear instantly when the HUD first opens.
		private void ApplyVisualMode(bool recharging, bool fadeIn)
		{
			if (recharging)
			{
				if (this.fillImage != null && Assets.ManaFillRed != null)
				{
					this.fillImage.sprite = Assets.ManaFillRed;
				}

				if (this.manaText != null)
				{
					this.manaText.color = Color.red;
				}

				if (this.backgroundImage != null)
				{
					this.backgroundImage.color = RedManaColor;
				}

				if (this.manaValueText != null)
				{
					// Only the hue changes; the current alpha is kept so a running fade is not
					// disturbed.
					Color value = RechargingTextColor;
					value.a = this.manaValueText.color.a;
					this.manaValueText.color = value;
				}
			}
			else
			{
				if (this.fillImage != null && Assets.ManaFillBlue != null)
				{
					this.fillImage.sprite = Assets.ManaFillBlue;
				}

				if (this.manaText != null)
				{
					this.manaText.color = Color.white;
				}

				if (this.backgroundImage != null)
				{
					this.backgroundImage.color = BlueManaColor;
				}

				if (this.manaValueText != null)
				{
					Color value = Color.white;
					value.a = this.manaValueText.color.a;
					this.manaValueText.color = value;
				}
			}

			// Coroutines need an active, enabled component, so a fade starts only then. Any
			// earlier fade is stopped first so two fades never fight over alpha. Without a bound
			// Sora the fade lasts 0.75 s.
			if (fadeIn && isActiveAndEnabled)
			{
				if (this.fadeCoroutine != null)
				{
					this.StopCoroutine(this.fadeCoroutine);
				}

				float fadeDur = this.boundSora != null ? this.boundSora.manaFadeDuration : 0.75f;
				this.fadeCoroutine = this.StartCoroutine(FadeInRoutine(fadeDur));
			}
		}

		private IEnumerator FadeInRoutine(float duration)
		{
			// A zero or negative duration shows everything at full alpha at once.
			if (duration <= 0f)
			{
				SetAllAlpha(1f);
				yield break;
			}

			float elapsed = 0f;
			while (elapsed < duration)
			{
				// Alpha follows elapsed time, so 0.375 s into a 0.75 s fade gives 0.5, and the
				// loop finishes by setting exactly 1.
				SetAllAlpha(Mathf.Clamp01(elapsed / duration));
				elapsed += Time.deltaTime;
				yield return null;
			}

			SetAllAlpha(1f);
			this.fadeCoroutine = null;
		}

		private void SetAllAlpha(float alpha)
		{
			// Covers every image gathered when the bar was built plus the number text, skipping
			// images destroyed since.
			for (int i = 0; i < this.allImages.Count; i++)
			{
				Image img = this.allImages[i];
				if (img != null)
				{
					Color c = img.color;
					c.a = alpha;
					img.color = c;
				}
			}
			if (this.manaValueText != null)
			{
				Color c = this.manaValueText.color;
				c.a = alpha;
				this.manaValueText.color = c;
			}
		}

		private void OnDisable()
		{
			if (this.fadeCoroutine != null)
			{
				this.StopCoroutine(this.fadeCoroutine);
				this.fadeCoroutine = null;
			}
			// Forces full alpha so a fade cut off by disabling does not leave the bar partly
			// transparent when it returns.
			this.SetAllAlpha(1f);
		}

		private void OnDestroy()
		{
			// The bar was reparented under the skill icon anchor, so it is destroyed here
			// explicitly along with this component.
			if (this.manaBarRoot != null)
			{
				Object.Destroy(this.manaBarRoot);
				this.manaBarRoot = null;
			}
		}
	}
}
