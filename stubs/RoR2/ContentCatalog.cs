// Stand-in for the game's catalogs and definitions: SurvivorDef, BodyCatalog, Language, local users, viewables, legacy loads.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public enum SurvivorIndex
    {
        None = -1
    }

    public enum BodyIndex
    {
        None = -1
    }

    public class UnlockableDef : ScriptableObject
    {
    }

    public class SurvivorDef : ScriptableObject
    {
        public string cachedName;
        public string displayNameToken;
        public string descriptionToken;
        public string outroFlavorToken;
        public string mainEndingEscapeFailureFlavorToken;
        public GameObject bodyPrefab;
        public GameObject displayPrefab;
        public Color primaryColor;
        public float desiredSortPosition;
        public UnlockableDef unlockableDef;
        public SurvivorIndex survivorIndex = SurvivorIndex.None;
    }

    public static class BodyCatalog
    {
        private static GameObject[] bodyPrefabs = new GameObject[0];
        private static readonly Dictionary<string, BodyIndex> nameToIndex = new Dictionary<string, BodyIndex>();

        public static BodyIndex FindBodyIndex(string bodyName)
        {
            return bodyName != null && nameToIndex.TryGetValue(bodyName, out BodyIndex index) ? index : BodyIndex.None;
        }

        public static GameObject GetBodyPrefab(BodyIndex bodyIndex)
        {
            return (uint)bodyIndex < (uint)bodyPrefabs.Length ? bodyPrefabs[(int)bodyIndex] : null;
        }

        // The game's catalog start, run through the On.RoR2.BodyCatalog.Init handlers.
        internal static IEnumerator Init()
        {
            return On.RoR2.BodyCatalog.init.Wrap<On.RoR2.BodyCatalog.orig_Init>(InitCatalog, (hook, next) => () => hook(next))();
        }

        // Collects the game's bodies and the added ones first; the indices are published only when the catalog is done.
        private static IEnumerator InitCatalog()
        {
            var found = new List<GameObject>();
            foreach (GameObject body in GamePrefabs.Bodies.Concat(R2API.ContentAddition.bodies))
            {
                if (body != null && !found.Contains(body))
                {
                    found.Add(body);
                }
            }
            yield return null;
            bodyPrefabs = found.ToArray();
            nameToIndex.Clear();
            for (int i = 0; i < bodyPrefabs.Length; i++)
            {
                if (nameToIndex.ContainsKey(bodyPrefabs[i].name))
                {
                    Debug.LogError($"BodyCatalog: duplicate body name \"{bodyPrefabs[i].name}\"; the later one is not found by name.");
                    continue;
                }
                nameToIndex[bodyPrefabs[i].name] = (BodyIndex)i;
            }
        }
    }

    public static class LocalUserManager
    {
        private static readonly List<LocalUser> localUsers = new List<LocalUser>();

        public static LocalUser GetFirstLocalUser() => localUsers.Count > 0 ? localUsers[0] : null;

        internal static LocalUser AddLocalUser()
        {
            var user = new LocalUser { userProfile = new UserProfile() };
            localUsers.Add(user);
            return user;
        }

        internal static void ClearLocalUsers() => localUsers.Clear();
    }

    public class LocalUser
    {
        public UserProfile userProfile { get; internal set; }
        internal NetworkUser currentNetworkUser;
    }

    public class UserProfile
    {
        private SurvivorDef survivorPreference;

        public SurvivorDef GetSurvivorPreference() => survivorPreference;

        internal void SetSurvivorPreference(SurvivorDef survivorDef) => survivorPreference = survivorDef;
    }

    // The game's token table; unknown tokens come back unchanged.
    public class Language
    {
        internal static readonly Language currentLanguage = new Language();

        private readonly Dictionary<string, string> tokens = new Dictionary<string, string>
        {
            { "COMMANDO_BODY_NAME", "Commando" },
            { "LEMURIAN_BODY_NAME", "Lemurian" }
        };

        private Language()
        {
        }

        internal static string GetString(string token) => currentLanguage.GetLocalizedStringByToken(token);

        internal static bool IsTokenRegistered(string token) => currentLanguage.TokenIsRegistered(token);

        internal string GetLocalizedStringByToken(string token)
        {
            return On.RoR2.Language.getLocalizedStringByToken.Wrap<On.RoR2.Language.orig_GetLocalizedStringByToken>(
                (self, t) => t != null && self.tokens.TryGetValue(t, out string value) ? value : t,
                (hook, next) => (self, t) => hook(next, self, t))(this, token);
        }

        internal bool TokenIsRegistered(string token)
        {
            return On.RoR2.Language.tokenIsRegistered.Wrap<On.RoR2.Language.orig_TokenIsRegistered>(
                (self, t) => t != null && self.tokens.ContainsKey(t),
                (hook, next) => (self, t) => hook(next, self, t))(this, token);
        }
    }

    public static class ViewablesCatalog
    {
        public class Node
        {
            internal readonly string name;
            internal readonly bool isFolder;
            internal readonly Node parent;

            public Node(string name, bool isFolder, Node parent = null)
            {
                this.name = name;
                this.isFolder = isFolder;
                this.parent = parent;
            }
        }
    }

    public static class LegacyResourcesAPI
    {
        public static T Load<T>(string path) where T : Object => GamePrefabs.Load(path) as T;
    }
}
