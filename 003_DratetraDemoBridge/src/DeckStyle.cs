/*
 * Holds the fixed RGB palette for generated slides (background, green and gold accents, ink and
 * muted text, card, border and stripe tones) plus MixColors, the colour cycle shared by
 * composition-chart segments and their legend.
 */
using System.Drawing;

namespace Dratetra.DemoBridge {
    /// <summary>演示配色：墨绿 + 金色的中国风商务色板，与 SheetBuilder 的表格配色一致。</summary>
    internal static class DeckStyle {
        public static readonly Color Bg = Color.FromArgb(250, 248, 242);
        public static readonly Color Green = Color.FromArgb(30, 91, 63);
        public static readonly Color Gold = Color.FromArgb(191, 150, 72);
        public static readonly Color Ink = Color.FromArgb(24, 49, 36);
        public static readonly Color Muted = Color.FromArgb(100, 112, 104);
        public static readonly Color Card = Color.FromArgb(255, 254, 250);
        public static readonly Color Border = Color.FromArgb(205, 214, 208);
        public static readonly Color Terra = Color.FromArgb(176, 82, 52);
        public static readonly Color Stripe = Color.FromArgb(247, 250, 246);
        public static readonly Color White = Color.FromArgb(255, 255, 255);
        public static readonly Color GreenSoft = Color.FromArgb(232, 243, 228);
        public static readonly Color BlueM = Color.FromArgb(44, 82, 124);

        /// <summary>构成图扇区与图例共用的循环配色。</summary>
        public static readonly Color[] MixColors = {
            Green, Gold, BlueM, Terra, Color.FromArgb(112, 158, 124), Color.FromArgb(150, 130, 100),
        };
    }
}
