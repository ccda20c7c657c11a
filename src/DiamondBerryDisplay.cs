/*
 * Monocle component that adds no behavior of its own: its Update only runs the base component
 * update.
 */
using Monocle;
using Celeste;
using Celeste.Mod;

using static Celeste.Mod.DiamondBerry.DiamondBerryModule;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.DiamondBerry
{
    public class DiamondBerryDisplay : Component
    {
        public DiamondBerryDisplay(bool active, bool visible) : base(active, visible)
        {
        }

        public override void Update()
        {
            base.Update();
        }
    }
}
