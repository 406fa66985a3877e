// Stand-in for the phone platform's System.Windows value types (Silverlight), as far as the built code uses them.
namespace System.Windows
{
    /// <summary>A width and a height.</summary>
    public struct Size
    {
        public Size(double width, double height)
        {
            Width = width;
            Height = height;
        }

        public double Width { get; set; }

        public double Height { get; set; }
    }
}
