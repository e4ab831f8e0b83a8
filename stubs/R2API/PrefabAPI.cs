// Stand-in for R2API's PrefabAPI: prefab clones; the networked ones are kept for network registration.
using System.Collections.Generic;
using UnityEngine;

namespace R2API
{
    public static class PrefabAPI
    {
        internal static readonly List<GameObject> networkedPrefabs = new List<GameObject>();

        public static GameObject InstantiateClone(GameObject g, string nameToSet, bool registerNetwork = true)
        {
            GameObject clone = UnityEngine.Object.ClonePrefab(g, nameToSet);
            if (registerNetwork)
            {
                networkedPrefabs.Add(clone);
            }
            return clone;
        }
    }
}
