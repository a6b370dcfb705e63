/*
 * Scales pixel values by the screen's horizontal DPI relative to 96. The factor is measured once,
 * by a throwaway control, when the class is first used.
 */
using System.Drawing;
using System.Windows.Forms;

namespace RobotStudio.API.Internal
{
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
                using (var graphics = c.CreateGraphics())
                {
                    // E.g. 144 DPI gives Factor 1.5.
                    Factor = graphics.DpiX / 96f;
                }
            }

            _smallImageSize = new Size(16, 16);
            // Small images stay 16x16 up to a factor of 1.3; at 1.5 they become 24x24.
            if (Factor > 1.3f)
            {
                _smallImageSize.Width = (int)(16 * Factor);
                _smallImageSize.Height = (int)(16 * Factor);
            }
        }
        /// <summary>
        /// The offset damps the scaling: with Factor 1.5 and offset 1, 10 becomes (10*2.5)/2 = 12,
        /// not 15.
        /// </summary>
        public static int Adjust(int val, float offset = 0f)
        {
            return (int)((val * (offset + Factor)) / (offset + 1f));
        }

        public static Point Adjust(Point pt)
        {
            return new Point((int)(pt.X * Factor), (int)(pt.Y * Factor));
        }

        public static Padding Adjust(Padding p)
        {
            return new Padding(Adjust(p.Left), Adjust(p.Top), Adjust(p.Right), Adjust(p.Bottom));
        }

        public static Size Adjust(Size sz, float threshold = 1f)
        {
            // The size is returned unchanged unless Factor exceeds the threshold.
            if (Factor <= threshold)
                return sz;
            return new Size((int)(sz.Width * Factor), (int)(sz.Height * Factor));
        }

    }
}
