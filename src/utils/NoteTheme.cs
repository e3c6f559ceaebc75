/*
 * Holds a fixed set of note colour themes indexed by an integer id. Make builds each one from a
 * paper colour and a header colour, while the text, header text and icon hover colours are the
 * same in all of them. The instances are created once and shared, and their setters are private,
 * so callers cannot change a theme.
 */
using System.Drawing;

namespace VelleTix.utils
{
    /// <summary>A note's colours: the paper, its header and the icons on it, looked up by theme id.</summary>
    public sealed class NoteTheme
    {
        public Color Back { get; private set; }
        public Color Text { get; private set; }
        public Color Chrome { get; private set; }
        public Color ChromeText { get; private set; }
        public Color IconHover { get; private set; }

        /// <summary>
        /// ById looks themes up by position, so a theme's place in this array is its id.
        /// </summary>
        private static readonly NoteTheme[] Themes =
        {
            Make(Color.FromArgb(255, 255, 255), Color.FromArgb(248, 250, 252)),
            Make(Color.FromArgb(255, 249, 219), Color.FromArgb(255, 242, 184)),
            Make(Color.FromArgb(232, 243, 255), Color.FromArgb(214, 232, 252)),
            Make(Color.FromArgb(231, 247, 236), Color.FromArgb(210, 238, 219)),
            Make(Color.FromArgb(255, 236, 240), Color.FromArgb(252, 218, 226)),
            Make(Color.FromArgb(242, 236, 252), Color.FromArgb(228, 217, 248)),
        };

        private static NoteTheme Make(Color back, Color chrome)
        {
            return new NoteTheme { Back = back, Chrome = chrome, Text = Color.FromArgb(43, 47, 54), ChromeText = Color.FromArgb(60, 66, 75), IconHover = Color.FromArgb(74, 127, 193) };
        }

        public static NoteTheme Default { get { return Themes[0]; } }

        /// <summary>An unknown id falls back to the default theme.</summary>
        public static NoteTheme ById(int id) { return id >= 0 && id < Themes.Length ? Themes[id] : Themes[0]; }
    }
}
