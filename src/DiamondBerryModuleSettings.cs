/*
 * Empty settings type that gives the module a SettingsType to register.
 */
namespace Celeste.Mod.DiamondBerry
{
    public class DiamondBerryModuleSettings : EverestModuleSettings
    {
       
    }
}
