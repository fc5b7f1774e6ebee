using System;
using System.Windows.Media;

namespace DraneRia.Layout
{
    /// <summary>
    /// The default transform of an image in a tile: the trimmed area (or the whole image) fitted
    /// into the container and centred, or pushed to the left or right edge by the image's align.
    /// </summary>
    public static class StartupTranformartor
    {
        public static ImageTransformation CalculateTransformation(TileImage image, double width, double height)
        {
            double sourceX = 0;
            double sourceY = 0;
            double sourceWidth = image.ImageSource.Width;
            double sourceHeight = image.ImageSource.Height;
            if (image.Trimming)
            {
                sourceX = image.TrimX;
                sourceY = image.TrimY;
                sourceWidth = image.TrimWidth;
                sourceHeight = image.TrimHeight;
            }
            var matrix = Matrix.Identity;
            if (sourceWidth > 0 && sourceHeight > 0 && width > 0 && height > 0)
            {
                var scale = Math.Min(width / sourceWidth, height / sourceHeight);
                var x = (width - sourceWidth * scale) / 2;
                var y = (height - sourceHeight * scale) / 2;
                if (image.ImageAlign == TileImageAlign.Left)
                {
                    x = 0;
                }
                else if (image.ImageAlign == TileImageAlign.Right)
                {
                    x = width - sourceWidth * scale;
                }
                matrix.Translate(-sourceX, -sourceY);
                matrix.Scale(scale, scale);
                matrix.Translate(x, y);
            }
            return new ImageTransformation(new MatrixTransform(matrix)) { ContainerWidth = width, ContainerHeight = height };
        }
    }
}
