// A stand-in for the PDF engine SDK's enums and watermark settings, written from the program's calls.
using System.Drawing;

namespace SolidFramework.Plumbing
{
    public enum ValidationMode
    {
        PdfA_1B,
        PdfA_1A,
        PdfA_2B,
        PdfA_2U,
        PdfA_2A,
        PdfA_3B,
        PdfA_3U,
        PdfA_3A
    }

    public enum PdfAConversionStatus
    {
        Success,
        NotConforming
    }

    public class TextWatermark
    {
        #region Properties

        public double Angle { get; set; }

        public Color Color { get; set; }

        public string Text { get; set; }

        public string Url { get; set; }

        public bool Stroke { get; set; }

        public double LineWeight { get; set; }

        public bool SerifFont { get; set; }

        public bool Background { get; set; }

        #endregion
    }
}

namespace SolidFramework.Converters.Plumbing
{
    public enum ReconstructionMode
    {
        Normal,
        Flowing,
        Exact
    }

    public enum TextRecovery
    {
        None,
        AutoDetect
    }
}

namespace SolidFramework.Imaging.Plumbing
{
    public enum ImageCompression
    {
        PreserveOriginal,
        Color,
        Gray,
        Monochrome
    }
}

namespace SolidFramework.Services.Plumbing
{
    public enum JobStatus
    {
        None,
        Success,
        Error,
        Cancelled
    }
}
