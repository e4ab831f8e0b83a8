// Stand-in for the game's character model content: CharacterModel and its displays, skins, item display rules, Inventory.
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

        internal void GiveItem(string itemName)
        {
            itemStacks.TryGetValue(itemName, out int stack);
            itemStacks[itemName] = stack + 1;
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
        }

        public struct LightInfo
        {
        }

        internal const string ItemPrefix = "ItemDisplay_", EquipmentPrefix = "EquipmentDisplay_", KeyItemPrefix = "KeyItemDisplay_";

        public CharacterBody body;
        public ItemDisplayRuleSet itemDisplayRuleSet;
        private SkinnedMeshRenderer mainSkinnedMeshRenderer;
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
        }
    }

    public class SkinDef : ScriptableObject
    {
        internal string nameToken;

        public SkinDefParams skinDefParams { get; internal set; }
    }

    public class SkinDefParams : ScriptableObject
    {
        public struct MeshReplacement
        {
        }

        public struct GameObjectActivation
        {
        }

        public struct ProjectileGhostReplacement
        {
        }

        public struct MinionSkinReplacement
        {
        }

        public CharacterModel.LightInfo[] lightReplacements { get; set; }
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
