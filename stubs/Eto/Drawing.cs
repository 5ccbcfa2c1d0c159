// Stand-in for Eto.Forms/Eto.Drawing, drawn with Windows Forms: colours, sizes and padding.
namespace Eto.Drawing
{
    public struct Color
    {
        public Color(float red, float green, float blue, float alpha = 1f)
        {
            R = red;
            G = green;
            B = blue;
            A = alpha;
        }

        public float R { get; set; }
        public float G { get; set; }
        public float B { get; set; }
        public float A { get; set; }

        internal System.Drawing.Color ToNative() =>
            System.Drawing.Color.FromArgb((int)Math.Round(A * 255), (int)Math.Round(R * 255), (int)Math.Round(G * 255), (int)Math.Round(B * 255));

        internal static Color FromNative(System.Drawing.Color c) =>
            new Color(c.R / 255f, c.G / 255f, c.B / 255f, c.A / 255f);
    }

    public static class Colors
    {
        public static Color Green => new Color(0f, 128 / 255f, 0f);
        public static Color Orange => new Color(1f, 165 / 255f, 0f);
        public static Color Red => new Color(1f, 0f, 0f);
    }

    public struct Size
    {
        public Size(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; set; }
        public int Height { get; set; }

        internal System.Drawing.Size ToNative() => new System.Drawing.Size(Width, Height);

        internal static Size FromNative(System.Drawing.Size s) => new Size(s.Width, s.Height);
    }

    public struct Padding
    {
        public Padding(int all) : this(all, all, all, all) { }

        public Padding(int left, int top, int right, int bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public int Left { get; set; }
        public int Top { get; set; }
        public int Right { get; set; }
        public int Bottom { get; set; }

        public static implicit operator Padding(int all) => new Padding(all);

        internal System.Windows.Forms.Padding ToNative() => new System.Windows.Forms.Padding(Left, Top, Right, Bottom);

        internal static Padding FromNative(System.Windows.Forms.Padding p) => new Padding(p.Left, p.Top, p.Right, p.Bottom);
    }
}
