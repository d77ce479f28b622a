/*
 * Holds the shared colour palette that the setup's controls read, such as the raised row surface
 * and the text colours ConflictList uses.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ValtarenDesign {
    /// <summary>
    /// All values are fixed RGB triples; FromArgb with three arguments sets alpha to 255, so every
    /// colour is fully opaque.
    /// </summary>
    internal static class Design {
        internal const int Strip = 4;
        internal static readonly Color Surface = Color.FromArgb(27, 29, 31);
        internal static readonly Color GradientTop = Color.FromArgb(38, 41, 44);
        internal static readonly Color GradientBottom = Color.FromArgb(21, 23, 25);
        internal static readonly Color SurfaceRaised = Color.FromArgb(34, 37, 39);
        internal static readonly Color SurfaceHover = Color.FromArgb(45, 48, 51);
        internal static readonly Color SurfaceSelected = Color.FromArgb(54, 58, 61);
        internal static readonly Color Border = Color.FromArgb(64, 67, 70);
        internal static readonly Color Divider = Color.FromArgb(49, 52, 55);
        internal static readonly Color Text = Color.FromArgb(230, 228, 221);
        internal static readonly Color TextSecondary = Color.FromArgb(164, 166, 161);
        internal static readonly Color TextMuted = Color.FromArgb(124, 127, 123);
        internal static readonly Color TextUp = Color.FromArgb(151, 204, 128);
        /// <summary>
        /// ConflictList uses this for rows that still lack a decision.
        /// </summary>
        internal static readonly Color TextDown = Color.FromArgb(222, 132, 120);
        /// <summary>
        /// Seven entries, so any index used on it must stay within 0 to 6.
        /// </summary>
        internal static readonly Color[] Ranks = {
            Color.FromArgb(168, 174, 188), Color.FromArgb(245, 245, 252),
            Color.FromArgb(146, 221, 101), Color.FromArgb(111, 189, 255),
            Color.FromArgb(202, 151, 254), Color.FromArgb(255, 213, 104),
            Color.FromArgb(255, 164, 103)
        };
    }
}
