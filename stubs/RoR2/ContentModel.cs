// Stand-in for the game's character model content: CharacterModel and its displays, skins, item display rules, Inventory.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public enum EquipmentIndex
    {
        None = -1
    }

    public enum KeyItemIndex
    {
        None = -1
    }

    // Held items by name, the equipment and the key item; each change bumps version so models refresh their displays.
    public class Inventory : MonoBehaviour
    {
        internal readonly Dictionary<string, int> itemStacks = new Dictionary<string, int>();
        internal EquipmentIndex currentEquipmentIndex = EquipmentIndex.None;
        internal KeyItemIndex keyItemIndex = KeyItemIndex.None;
        internal int version;

        internal void GiveItem(string itemName, int count = 1)
        {
            itemStacks.TryGetValue(itemName, out int stack);
            stack = Math.Max(0, stack + count);
            if (stack == 0)
            {
                itemStacks.Remove(itemName);
            }
            else
            {
                itemStacks[itemName] = stack;
            }
            version++;
        }

        internal void SetEquipmentIndex(EquipmentIndex index)
        {
            currentEquipmentIndex = index;
            version++;
        }

        internal void SetKeyItem(KeyItemIndex index)
        {
            keyItemIndex = index;
            version++;
        }
    }

    public class CharacterModel : MonoBehaviour
    {
        public struct RendererInfo
        {
            internal Renderer renderer;
            internal Material defaultMaterial;
        }

        public struct LightInfo
        {
        }

        internal const string ItemPrefix = "ItemDisplay_", EquipmentPrefix = "EquipmentDisplay_", KeyItemPrefix = "KeyItemDisplay_";

        public CharacterBody body;
        public ItemDisplayRuleSet itemDisplayRuleSet;
        private SkinnedMeshRenderer mainSkinnedMeshRenderer;
        internal RendererInfo[] baseRendererInfos = new RendererInfo[0];
        internal readonly List<GameObject> shownDisplays = new List<GameObject>();
        private Inventory watched;
        private int seenVersion = -1;

        internal SkinnedMeshRenderer MainSkinnedMeshRenderer => mainSkinnedMeshRenderer;

        private void Awake()
        {
            for (Transform t = transform; body == null && t != null; t = t.parent)
            {
                body = t.GetComponent<CharacterBody>();
            }
            if (mainSkinnedMeshRenderer == null)
            {
                mainSkinnedMeshRenderer = GetComponentInChildren<SkinnedMeshRenderer>(true);
            }
        }

        // The game refreshes the displays whenever the body's inventory changes.
        private void Update()
        {
            Inventory inventory = body != null ? body.GetComponent<Inventory>() : null;
            if (inventory == null || (inventory == watched && inventory.version == seenVersion))
            {
                return;
            }
            watched = inventory;
            seenVersion = inventory.version;
            UpdateItemDisplay(inventory);
            SetEquipmentDisplay(inventory.currentEquipmentIndex);
            SetKeyItemDisplay(inventory.keyItemIndex);
        }

        internal void UpdateItemDisplay(Inventory inventory)
        {
            On.RoR2.CharacterModel.updateItemDisplay.Wrap<On.RoR2.CharacterModel.orig_UpdateItemDisplay>(
                (self, inv) => self.ShowSet(ItemPrefix, inv != null ? inv.itemStacks.Keys.ToArray() : new string[0]),
                (hook, next) => (self, inv) => hook(next, self, inv))(this, inventory);
        }

        internal void SetEquipmentDisplay(EquipmentIndex newEquipmentIndex)
        {
            On.RoR2.CharacterModel.setEquipmentDisplay.Wrap<On.RoR2.CharacterModel.orig_SetEquipmentDisplay>(
                (self, index) => self.ShowSet(EquipmentPrefix, index == EquipmentIndex.None ? new string[0] : new[] { ((int)index).ToString() }),
                (hook, next) => (self, index) => hook(next, self, index))(this, newEquipmentIndex);
        }

        internal void SetKeyItemDisplay(KeyItemIndex newKeyItemIndex)
        {
            On.RoR2.CharacterModel.setKeyItemDisplay.Wrap<On.RoR2.CharacterModel.orig_SetKeyItemDisplay>(
                (self, index) => self.ShowSet(KeyItemPrefix, index == KeyItemIndex.None ? new string[0] : new[] { ((int)index).ToString() }),
                (hook, next) => (self, index) => hook(next, self, index))(this, newKeyItemIndex);
        }

        // Shows one display object (a child of the model named prefix + id) per id and removes the other ones of that kind.
        private void ShowSet(string prefix, string[] ids)
        {
            shownDisplays.RemoveAll(d => d == null);
            foreach (GameObject display in shownDisplays.Where(d => d.name.StartsWith(prefix) && !ids.Contains(d.name.Substring(prefix.Length))).ToList())
            {
                shownDisplays.Remove(display);
                Destroy(display);
            }
            foreach (string id in ids.Where(id => !shownDisplays.Any(d => d.name == prefix + id)))
            {
                var display = new GameObject(prefix + id);
                display.transform.SetParent(transform, false);
                shownDisplays.Add(display);
            }
        }
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = new SkinDef[0];

        public int currentSkinIndex { get; private set; } = -1;

        // A body's model takes the skin the body was spawned with.
        private void Start()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                CharacterBody body = t.GetComponent<CharacterBody>();
                if (body != null)
                {
                    ApplySkin((int)body.skinIndex);
                    return;
                }
            }
        }

        internal void ApplySkin(int skinIndex)
        {
            if (skins == null || skinIndex < 0 || skinIndex >= skins.Length)
            {
                return;
            }
            currentSkinIndex = skinIndex;
            if (skins[skinIndex] != null)
            {
                skins[skinIndex].Apply(gameObject);
            }
        }
    }

    public class SkinDef : ScriptableObject
    {
        internal string nameToken;
        internal GameObject rootObject;
        internal Sprite icon;
        internal SkinDef[] baseSkins = new SkinDef[0];
        internal UnlockableDef unlockableDef;

        public SkinDefParams skinDefParams { get; internal set; }

        internal void Apply(GameObject model)
        {
            foreach (SkinDef baseSkin in baseSkins.Where(s => s != null && s != this))
            {
                baseSkin.Apply(model);
            }
            if (skinDefParams != null)
            {
                skinDefParams.Apply(rootObject != null ? rootObject : model, model);
            }
        }
    }

    public class SkinDefParams : ScriptableObject
    {
        public struct MeshReplacement
        {
            internal Renderer renderer;
            internal Mesh mesh;
        }

        public struct GameObjectActivation
        {
            internal GameObject gameObject;
            internal bool shouldActivate;
        }

        public struct ProjectileGhostReplacement
        {
        }

        public struct MinionSkinReplacement
        {
        }

        internal CharacterModel.RendererInfo[] rendererInfos = new CharacterModel.RendererInfo[0];
        internal MeshReplacement[] meshReplacements = new MeshReplacement[0];
        internal GameObjectActivation[] gameObjectActivations = new GameObjectActivation[0];
        internal ProjectileGhostReplacement[] projectileGhostReplacements = new ProjectileGhostReplacement[0];
        internal MinionSkinReplacement[] minionSkinReplacements = new MinionSkinReplacement[0];

        public CharacterModel.LightInfo[] lightReplacements { get; set; }

        // Objects are named relative to the skin's root object; they are found at the same place under the model.
        internal void Apply(GameObject root, GameObject model)
        {
            CharacterModel characterModel = model.GetComponent<CharacterModel>();
            if (characterModel != null && rendererInfos.Length > 0)
            {
                characterModel.baseRendererInfos = rendererInfos.Select(info => new CharacterModel.RendererInfo
                {
                    renderer = Map(root, model, info.renderer),
                    defaultMaterial = info.defaultMaterial
                }).ToArray();
                foreach (CharacterModel.RendererInfo info in characterModel.baseRendererInfos.Where(i => i.renderer != null))
                {
                    info.renderer.sharedMaterial = info.defaultMaterial;
                }
            }
            foreach (GameObjectActivation activation in gameObjectActivations)
            {
                Transform target = MapTransform(root.transform, model.transform, activation.gameObject != null ? activation.gameObject.transform : null);
                if (target != null)
                {
                    target.gameObject.SetActive(activation.shouldActivate);
                }
            }
            foreach (MeshReplacement replacement in meshReplacements)
            {
                if (Map(root, model, replacement.renderer) is SkinnedMeshRenderer skinned)
                {
                    skinned.sharedMesh = replacement.mesh;
                }
            }
        }

        private static T Map<T>(GameObject root, GameObject model, T component) where T : Component
        {
            Transform target = MapTransform(root.transform, model.transform, component != null ? component.transform : null);
            return target != null ? (T)target.gameObject.GetComponent(component.GetType()) : null;
        }

        private static Transform MapTransform(Transform root, Transform model, Transform t)
        {
            var path = new Stack<int>();
            for (; t != null && t != root; t = t.parent)
            {
                Transform parent = t.parent;
                int index = 0;
                while (parent != null && parent.GetChild(index) != t)
                {
                    index++;
                }
                path.Push(index);
            }
            if (t == null)
            {
                return null;
            }
            foreach (int index in path)
            {
                if (index >= model.childCount)
                {
                    return null;
                }
                model = model.GetChild(index);
            }
            return model;
        }
    }

    public class ItemDisplayRuleSet : ScriptableObject
    {
        public struct KeyAssetRuleGroup
        {
        }

        public KeyAssetRuleGroup[] keyAssetRuleGroups = new KeyAssetRuleGroup[0];
    }

    public class FootstepHandler : MonoBehaviour
    {
    }

    public class AnimationEvents : MonoBehaviour
    {
    }

    public class EventFunctions : MonoBehaviour
    {
    }

    public class OnEnableEvent : MonoBehaviour
    {
    }

    public class PlaySoundOnEvent : MonoBehaviour
    {
    }

    public class SfxLocator : MonoBehaviour
    {
    }

    public class CharacterSelectSurvivorPreviewDisplayController : MonoBehaviour
    {
    }
}
