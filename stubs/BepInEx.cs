// Stand-in for the BepInEx loader: the plug-in attribute, the plug-in base class, and the loader's
// own part, which adds each plug-in class of an assembly to a GameObject at the game's start.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
    }

    public static class Chainloader
    {
        public static void LoadPlugins(Assembly assembly)
        {
            var manager = new GameObject("BepInEx_Manager");
            foreach (Type type in assembly.GetTypes().Where(t => t.IsDefined(typeof(BepInPlugin))))
            {
                manager.AddComponent(type);
            }
        }
    }
}

namespace BepInEx.Configuration
{
    // Only here for the plug-in's using; the plug-in calls nothing of it.
    public class ConfigFile
    {
    }
}
