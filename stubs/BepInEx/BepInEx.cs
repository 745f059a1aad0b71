/*
 * Stand-in for the BepInEx 5 loader API that the plugin uses: the BepInPlugin attribute, the
 * BaseUnityPlugin base class that gives a plugin its Logger and Config, and Paths. The folders
 * live under BepInEx/ in the working directory, as they do under the game's folder.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>Marks a plugin class with its GUID, display name and version.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }
    }

    /// <summary>Where the loader keeps its files.</summary>
    public static class Paths
    {
        public static string BepInExRootPath { get { return Path.Combine(Directory.GetCurrentDirectory(), "BepInEx"); } }
        public static string ConfigPath { get { return Path.Combine(BepInExRootPath, "config"); } }
    }

    /// <summary>Base of every plugin: the loader adds it to its manager object as a component.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
        }
    }
}
