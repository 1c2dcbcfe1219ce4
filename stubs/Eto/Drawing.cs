// Stand-in for Eto.Drawing, which NuGet does not serve here: the members that SnekCharmer calls, on System.Drawing.
namespace Eto.Drawing
{
    public struct Size
    {
        public Size(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; set; }
        public int Height { get; set; }
    }

    public struct Padding
    {
        internal readonly System.Windows.Forms.Padding Native;

        public Padding(int left, int top, int right, int bottom)
        {
            Native = new System.Windows.Forms.Padding(left, top, right, bottom);
        }
    }

    /// <summary>
    /// Holds only a System.Drawing color, with none of the R, G, B or A members of Eto's Color.
    /// </summary>
    public struct Color
    {
        internal readonly System.Drawing.Color Native;

        internal Color(System.Drawing.Color native)
        {
            Native = native;
        }
    }

    public static class Colors
    {
        public static Color Green => new Color(System.Drawing.Color.Green);
    }

    public static class SystemColors
    {
        public static Color Control => new Color(System.Drawing.SystemColors.Control);
        public static Color ControlText => new Color(System.Drawing.SystemColors.ControlText);
        public static Color DisabledText => new Color(System.Drawing.SystemColors.GrayText);
    }
}
