// Stand-in for BepInEx: the plug-in base class and the plug-in and dependency attributes.
using System;
using UnityEngine;

namespace BepInEx
{
    /// <summary>
    /// Empty in this stub, while BepInEx's BaseUnityPlugin gives each plug-in Logger, Config and
    /// Info.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        internal readonly string dependencyGuid;
        internal readonly Version minimumVersion;

        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion)
        {
            dependencyGuid = DependencyGUID;
            minimumVersion = Version.Parse(MinimumDependencyVersion);
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        internal readonly string guid, name;
        internal readonly Version version;

        public BepInPlugin(string GUID, string Name, string Version)
        {
            guid = GUID;
            name = Name;
            version = System.Version.Parse(Version);
        }
    }
}
