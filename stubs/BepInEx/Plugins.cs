// Stand-in for BepInEx's plug-in types: the BepInPlugin attribute, PluginInfo and BaseUnityPlugin (a MonoBehaviour
// that carries its metadata, a log source and a config file at <config>/<GUID>.cfg).
using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out System.Version parsed) ? parsed : null;
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public static BepInPlugin FromType(Type pluginType)
        {
            object[] attributes = pluginType.GetCustomAttributes(typeof(BepInPlugin), false);
            return attributes.Length == 0 ? null : (BepInPlugin)attributes[0];
        }
    }

    /// <summary>
    /// Holds only the metadata, type name, location and instance; BepInEx's PluginInfo also lists
    /// the plug-in's dependencies, incompatibilities and target processes.
    /// </summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string TypeName { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }

        public override string ToString() => Metadata.Name + " " + Metadata.Version;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = BepInPlugin.FromType(GetType())
                ?? throw new InvalidOperationException("Can't create an instance of " + GetType().FullName + " because it inherits from BaseUnityPlugin and the BepInPlugin attribute is missing.");
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info) || info.TypeName != GetType().FullName)
                info = new PluginInfo { Metadata = metadata, TypeName = GetType().FullName, Location = GetType().Assembly.Location };
            info.Instance = this;
            Info = info;
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        public PluginInfo Info { get; }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}
