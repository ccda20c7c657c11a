/*
 * Stores whether golden berries are being removed for mutual exclusion in this session.
 */
namespace Celeste.Mod.DiamondBerry;

public class DiamondBerryModuleSession : EverestModuleSession
{
    public bool MutuallyExclusiveGoldens { get; set; }
}
