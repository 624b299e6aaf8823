/*
 * Supplies a dark colour scheme for menus. DarkMenuRenderer passes a DarkMenuColors table to the
 * professional tool strip renderer, which reads the overridden colours when it paints drop-downs,
 * selections, image margins and separators.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SytaLin.Launcher {
    internal sealed class DarkMenuRenderer : ToolStripProfessionalRenderer {
        public DarkMenuRenderer() : base(new DarkMenuColors()) { }
    }

    internal sealed class DarkMenuColors : ProfessionalColorTable {
        /// <summary>
        /// The first argument is alpha, so the selection highlight is drawn at 60 of 255 opacity
        /// over the background, and the separators likewise use alpha 70.
        /// </summary>
        public override Color MenuItemSelected { get { return Color.FromArgb(60, 60, 25, 24); } }
        public override Color MenuItemBorder { get { return Theme.RedBright; } }
        public override Color ToolStripDropDownBackground { get { return Color.FromArgb(13, 17, 20); } }
        public override Color ImageMarginGradientBegin { get { return Color.FromArgb(13, 17, 20); } }
        public override Color ImageMarginGradientMiddle { get { return Color.FromArgb(13, 17, 20); } }
        public override Color ImageMarginGradientEnd { get { return Color.FromArgb(13, 17, 20); } }
        public override Color SeparatorDark { get { return Color.FromArgb(70, 60, 55, 50); } }
        public override Color SeparatorLight { get { return Color.FromArgb(70, 60, 55, 50); } }
    }
}
