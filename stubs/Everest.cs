// Stand-in for the mod loader (Everest), written from what the mod calls: the module base types,
// the logger, the entity attributes, and the loader's part in registering a module.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml.Linq;
using Celeste.Mod.Entities;
using Monocle;

namespace Celeste.Mod
{
    public class EverestModuleSettings { }

    public class EverestModuleSession { }

    public class EverestModuleSaveData { }

    public abstract class EverestModule
    {
        public EverestModuleSettings _Settings;
        public EverestModuleSession _Session;
        public EverestModuleSaveData _SaveData;

        public abstract Type SettingsType { get; }
        public abstract Type SessionType { get; }
        public abstract Type SaveDataType { get; }

        public virtual void Initialize() { }
        public abstract void Load();
        public abstract void Unload();
    }

    public enum LogLevel { Verbose, Info, Warn }

    public static class Logger
    {
        static readonly Dictionary<string, LogLevel> levels = new();

        public static void SetLogLevel(string tag, LogLevel level) => levels[tag] = level;

        /// <summary>Prints the line unless its level is below the tag's level (Info when none is set).</summary>
        public static void Log(LogLevel level, string tag, string message)
        {
            if (level >= levels.GetValueOrDefault(tag, LogLevel.Info))
            {
                Console.WriteLine($"log: ({level}) [{tag}] {message}");
            }
        }
    }

    /// <summary>The loader's part: registers a module, its data objects, sprites and custom entities.</summary>
    public static class Everest
    {
        public static readonly List<EverestModule> Modules = new();

        public static void Register(EverestModule module)
        {
            Modules.Add(module);
            module._Settings = (EverestModuleSettings)Activator.CreateInstance(module.SettingsType);
            module._SaveData = (EverestModuleSaveData)Activator.CreateInstance(module.SaveDataType);
            module._Session = (EverestModuleSession)Activator.CreateInstance(module.SessionType);

            Assembly assembly = module.GetType().Assembly;
            GFX.SpriteBank.Load(XDocument.Load(Path.Combine(Path.GetDirectoryName(assembly.Location), "Graphics", "Sprites.xml")));
            foreach (Type type in assembly.GetTypes())
            {
                foreach (CustomEntityAttribute attribute in type.GetCustomAttributes<CustomEntityAttribute>())
                {
                    foreach (string id in attribute.IDs)
                    {
                        Level.EntityLoaders[id] = (data, offset, gid) => (Entity)Activator.CreateInstance(type, data, offset, gid);
                    }
                }
            }

            module.Load();
            module.Initialize();
        }

        public static void Unregister(EverestModule module)
        {
            module.Unload();
            Modules.Remove(module);
        }
    }
}

namespace Celeste.Mod.Entities
{
    [AttributeUsage(AttributeTargets.Class)]
    public class CustomEntityAttribute : Attribute
    {
        public readonly string[] IDs;

        public CustomEntityAttribute(params string[] ids) => IDs = ids;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class RegisterStrawberryAttribute : Attribute
    {
        public RegisterStrawberryAttribute(bool tracked, bool blocksCollection) { }
    }
}

namespace Celeste.Mod.UI
{
    /// <summary>Marks the namespace of the loader's menus, which the mod imports.</summary>
    public static class UINamespace { }
}
