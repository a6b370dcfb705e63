using System.Drawing;
using System.Windows.Forms;

namespace RobotStudio.API.Internal
{
    /// <summary>
    /// Scaling relative to 96 DPI, taken from the primary display once, when the type is first
    /// used.
    /// </summary>
    public static class DpiSupport
    {
        public static float Factor { get; private set; }
        public static Size SmallImageSize
        {
            get { return _smallImageSize; }
        }
        static Size _smallImageSize;
        static DpiSupport()
        {
            using (var c = new Control())
            {
                using (var e = c.CreateGraphics())
                {
                    DpiSupport.Factor = e.DpiX / 96f;
                }
            }

            DpiSupport._smallImageSize = new Size(0x10, 0x10);
            // Small images stay 16x16 up to 130% scaling; at 150% (factor 1.5) they become 24x24.
            if (DpiSupport.Factor > 1.3f)
            {
                _smallImageSize.Width = (int)(0x10 * DpiSupport.Factor);
                _smallImageSize.Height = (int)(0x10 * DpiSupport.Factor);
            }
        }
        /// <summary>
        /// The offset damps scaling: for val 10, offset 1 and Factor 2, the result is 10*3/2 = 15
        /// instead of 20.
        /// </summary>
        public static int Adjust(int val, float offset = 0f)
        {
            return (int)((val * (offset + DpiSupport.Factor)) / (offset + 1f));
        }

        public static Point Adjust(Point pt)
        {
            return new Point((int)(pt.X * DpiSupport.Factor), (int)(pt.Y * DpiSupport.Factor));
        }

        public static Padding Adjust(Padding p)
        {
            return new Padding(Adjust(p.Left, 0f), Adjust(p.Top, 0f), Adjust(p.Right, 0f), Adjust(p.Bottom, 0f));
        }

        /// <summary>
        /// Sizes are left as they are unless Factor exceeds the threshold; fractions are truncated,
        /// so 17 at 1.25 gives 21.
        /// </summary>
        public static Size Adjust(Size sz, float threshold = 1f)
        {
            if (Factor <= threshold)
                return sz;
            return new Size((int)(sz.Width * Factor), (int)(sz.Height * Factor));
        }

    }
}
