using System.Windows;
using System.Windows.Media;

namespace DraneRia.Layout
{
    /// <summary>
    /// The transform from image pixels to the tile canvas: pan, zoom, rotation and flips, each
    /// added to the current matrix. Rotation and flips turn about the centre of the container.
    /// </summary>
    public class ImageTransformation
    {
        private Matrix _matrix;

        public ImageTransformation(MatrixTransform transform)
        {
            _matrix = transform != null ? transform.Value : Matrix.Identity;
        }

        public double ContainerWidth { get; set; }

        public double ContainerHeight { get; set; }

        public MatrixTransform CurrentTransform
        {
            get { return new MatrixTransform(_matrix); }
        }

        public Matrix Value
        {
            get { return _matrix; }
        }

        /// <summary>
        /// Canvas point to image point.
        /// </summary>
        public Point OriginalPoint(Point point)
        {
            var inverse = _matrix;
            if (!inverse.HasInverse)
            {
                return point;
            }
            inverse.Invert();
            return inverse.Transform(point);
        }

        /// <summary>
        /// Image point to canvas point.
        /// </summary>
        public Point TransformedPoint(Point point)
        {
            return _matrix.Transform(point);
        }

        public void Move(double dx, double dy)
        {
            _matrix.Translate(dx, dy);
        }

        /// <summary>
        /// Zooms about the centre of the container.
        /// </summary>
        public void Zoom(double factor)
        {
            Zoom(factor, new Point(ContainerWidth / 2, ContainerHeight / 2));
        }

        /// <summary>
        /// Zooms about a canvas point, which stays where it is.
        /// </summary>
        public void Zoom(double factor, Point center)
        {
            _matrix.ScaleAt(factor, factor, center.X, center.Y);
        }

        public void Rotate(double angle)
        {
            _matrix.RotateAt(angle, ContainerWidth / 2, ContainerHeight / 2);
        }

        public void FlipHorizontal()
        {
            _matrix.ScaleAt(-1, 1, ContainerWidth / 2, ContainerHeight / 2);
        }

        public void FlipVertical()
        {
            _matrix.ScaleAt(1, -1, ContainerWidth / 2, ContainerHeight / 2);
        }

        /// <summary>
        /// Adds a transform after the current one.
        /// </summary>
        public void ApplyTransform(Transform transform)
        {
            if (transform != null)
            {
                _matrix.Append(transform.Value);
            }
        }
    }
}
