/*
 * Registers this mod with Everest and exposes a static singleton plus typed accessors for its
 * settings, session and save data. The constructor stores the instance, which every static
 * accessor dereferences, and sets the module's log level to Info. Initialize registers Strawberry
 * with the Monocle tracker, which lets the entity hooks list strawberries through
 * Tracker.GetEntities<Strawberry>. Load and Unload hand hook setup and removal to the DiamondBerry
 * entity.
 */
using System;
using Microsoft.Xna.Framework;
using Monocle;
using MonoMod.ModInterop;
using MonoMod.RuntimeDetour;

using System.Runtime.CompilerServices;

using MonoMod.Utils;

using Mono.Cecil;
using Mono.Cecil.Cil;

using MonoMod.Cil;

using Celeste.Mod.UI;
using Celeste.Mod.DiamondBerry.Entities;
using System.Runtime;

namespace Celeste.Mod.DiamondBerry
{
    public class DiamondBerryModule : EverestModule
    {
        public static DiamondBerryModule Instance { get; private set; }

        public override Type SettingsType => typeof(DiamondBerryModuleSettings);
        public static DiamondBerryModuleSettings Settings => (DiamondBerryModuleSettings)Instance._Settings;

        public override Type SessionType => typeof(DiamondBerryModuleSession);
        public static DiamondBerryModuleSession Session => (DiamondBerryModuleSession)Instance._Session;

        public override Type SaveDataType => typeof(DiamondBerryModuleSaveData);
        public static DiamondBerryModuleSaveData SaveData => (DiamondBerryModuleSaveData)Instance._SaveData;

        public DiamondBerryModule()
        {
            Instance = this;
            Logger.SetLogLevel("DiamondBerryModule", LogLevel.Info);
        }

        public override void Initialize()
        {
            Tracker.AddTypeToTracker(typeof(Strawberry), null, true);
        }

        public override void Load()
        {
            Entities.DiamondBerry.Load();
        }

        public override void Unload()
        {
            Entities.DiamondBerry.Unload();
        }
    }
}
