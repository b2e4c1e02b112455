namespace System.Windows
{
    /// <summary>
    /// Stand-in for the WPF Rect, which this platform lacks: a rectangle by its left, top, width
    /// and height. Like WPF, it refuses a negative width or height.
    /// </summary>
    public struct Rect
    {
        public Rect(double x, double y, double width, double height)
        {
            if (width < 0 || height < 0)
            {
                throw new ArgumentException("Width and height must not be negative.");
            }
            Left = x;
            Top = y;
            Width = width;
            Height = height;
        }

        public double Left { get; }
        public double Top { get; }
        public double Width { get; }
        public double Height { get; }
    }
}
