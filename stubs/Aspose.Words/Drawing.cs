// Small stand-in for the commercial Aspose.Words library (it needs a paid licence), written from the
// calls in Pelvitix/Reporting and RacReport.cs. This file: inline pictures that the merge engine
// creates for image fields; Docx.Writer stores them as PNG parts. Pictures already in a template are
// kept unchanged as raw content.
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Aspose.Words.Drawing
{
    public enum ShapeType { Image }

    /// <summary>Pictures are always written inline with the text.</summary>
    public enum WrapType { Inline }

    public class ImageSize
    {
        internal ImageSize(double widthPoints, double heightPoints)
        {
            WidthPoints = widthPoints;
            HeightPoints = heightPoints;
        }

        public double WidthPoints { get; }
        public double HeightPoints { get; }
    }

    public class ImageData
    {
        internal byte[] Png;

        public ImageSize ImageSize { get; internal set; } = new ImageSize(0, 0);

        public void SetImage(Image image)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                image.Save(stream, ImageFormat.Png);
                Png = stream.ToArray();
            }
            ImageSize = new ImageSize(ConvertUtil.PixelToPoint(image.Width, image.HorizontalResolution),
                ConvertUtil.PixelToPoint(image.Height, image.VerticalResolution));
        }
    }

    public class Shape : Inline
    {
        public Shape(Document doc, ShapeType shapeType) : base(doc) { }

        public override NodeType NodeType => NodeType.Shape;
        public ImageData ImageData { get; private set; } = new ImageData();
        public double Width { get; set; }
        public double Height { get; set; }
        public WrapType WrapType { get; set; }
        public bool IsImage => true;
        public bool HasImage => ImageData.Png != null;
        public string AlternativeText { get; set; } = string.Empty;

        protected override Node CloneShallow()
        {
            Shape copy = (Shape)base.CloneShallow();
            copy.ImageData = new ImageData { Png = ImageData.Png, ImageSize = ImageData.ImageSize };
            return copy;
        }
    }
}
