// Stand-in for the BepInEx plug-in loader's plug-in side: the BepInPlugin attribute, BaseUnityPlugin
// (a MonoBehaviour with a log source named after the plug-in and its own config file) and Paths
// (the BepInEx folder; the launcher sets it from --dir).
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public Version Version { get; protected set; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            Version v;
            this.Version = System.Version.TryParse(Version, out v) ? v : null;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public BepInPlugin Metadata { get; private set; }
        protected ManualLogSource Logger { get; private set; }
        public ConfigFile Config { get; private set; }

        protected BaseUnityPlugin()
        {
            Metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (Metadata == null) throw new InvalidOperationException(GetType().Name + " has no BepInPlugin attribute");
            Logger = BepInEx.Logging.Logger.CreateLogSource(Metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Metadata.GUID + ".cfg"), false, Metadata);
        }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; private set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx");
        public static string ConfigPath { get { return Path.Combine(BepInExRootPath, "config"); } }

        public static void SetRoot(string dir) { BepInExRootPath = Path.GetFullPath(dir); }
    }
}
