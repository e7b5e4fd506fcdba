using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RalviLia.UI
{
    internal static partial class IconFactory
    {
        /// <summary>
        /// Draws into a size x size bitmap at 96 dpi; the drawing gets s = size. The bitmap is
        /// frozen so the ribbon can use it from any thread.
        /// </summary>
        private static BitmapSource Render(int size, Action<DrawingContext, double> draw)
        {
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
                draw(dc, size);
            var bmp = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(visual);
            bmp.Freeze();
            return bmp;
        }
    }
}
