// A stand-in for the PDF engine SDK's job envelopes, written from the program's calls. The
// conversions are plain: the source is read with PdfPig and its pages or text are written out.
// No PDF/A conversion, OCR or Word layout is done.
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using SolidFramework.Converters.Plumbing;
using SolidFramework.Imaging.Plumbing;
using SolidFramework.Plumbing;
using SolidFramework.Services.Plumbing;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace SolidFramework.Services
{
    public abstract class JobEnvelope : IDisposable
    {
        #region Properties

        public string Name { get; internal set; }

        public string SourcePath { get; set; }

        public JobStatus Status { get; internal set; }

        public string Message { get; internal set; }

        public Collection<string> OutputPaths { get; } = new Collection<string>();

        #endregion

        #region Methods

        /// <summary>
        /// Removes the job's temporary outputs.
        /// </summary>
        public void Dispose()
        {
            if (this.outputFolder != null && Directory.Exists(this.outputFolder))
            {
                Directory.Delete(this.outputFolder, true);
            }
        }

        internal void Execute()
        {
            try
            {
                using (PdfDocument document = PdfDocument.Open(this.SourcePath))
                {
                    this.Convert(document);
                }
                this.Status = JobStatus.Success;
            }
            catch (Exception ex)
            {
                this.Status = JobStatus.Error;
                this.Message = ex.Message;
            }
        }

        protected abstract void Convert(PdfDocument document);

        /// <summary>
        /// A path in the job's own temporary folder, named after the source.
        /// </summary>
        protected string AddOutputPath(string extension)
        {
            if (this.outputFolder == null)
            {
                this.outputFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(this.outputFolder);
            }
            string path = Path.Combine(this.outputFolder, Path.GetFileNameWithoutExtension(this.SourcePath) + extension);
            this.OutputPaths.Add(path);
            return path;
        }

        /// <summary>
        /// Writes the .xml report. A document passes when its metadata declares a PDF/A part.
        /// </summary>
        protected PdfAConversionStatus WriteReport(PdfDocument document)
        {
            XmpMetadata metadata;
            // In this stub a report passes on the bare text "pdfaid:part" in the XMP metadata,
            // whereas the SDK's validation checks the document against the PDF/A rules.
            bool declared = document.TryGetXmpMetadata(out metadata) &&
                Encoding.UTF8.GetString(metadata.GetXmlBytes().ToArray()).Contains("pdfaid:part");
            PdfAConversionStatus status = declared ? PdfAConversionStatus.Success : PdfAConversionStatus.NotConforming;
            new XElement("PdfAReport",
                new XAttribute("Source", this.SourcePath),
                new XAttribute("Status", status)).Save(this.AddOutputPath(".xml"));
            return status;
        }

        /// <summary>
        /// Copies the source's pages to a .pdf, with the watermark's text on each page when one is given.
        /// </summary>
        protected void WritePdf(PdfDocument document, TextWatermark textWatermark)
        {
            using (PdfDocumentBuilder builder = new PdfDocumentBuilder())
            {
                PdfDocumentBuilder.AddedFont font = builder.AddStandard14Font(Standard14Font.Helvetica);
                for (int i = 1; i <= document.NumberOfPages; i++)
                {
                    PdfPageBuilder page = builder.AddPage(document, i);
                    if (textWatermark != null)
                    {
                        page.SetTextAndFillColor(textWatermark.Color.R, textWatermark.Color.G, textWatermark.Color.B);
                        page.AddText(textWatermark.Text, 18, new PdfPoint(36, 36), font);
                    }
                }
                File.WriteAllBytes(this.AddOutputPath(".pdf"), builder.Build());
            }
        }

        protected static string GetText(PdfDocument document)
        {
            return string.Join(Environment.NewLine, document.GetPages().Select(page => page.Text));
        }

        #endregion

        #region Data

        private string outputFolder;

        #endregion
    }

    public class ValidatePdfAJobEnvelope : JobEnvelope
    {
        public bool VerifyOnly { get; set; }

        public PdfAConversionStatus PdfAStatus { get; private set; }

        protected override void Convert(PdfDocument document)
        {
            this.PdfAStatus = this.WriteReport(document);
        }
    }

    public class ToPdfAJobEnvelope : JobEnvelope
    {
        public ValidationMode ValidationMode { get; set; }

        public TextWatermark TextWatermark { get; set; }

        public PdfAConversionStatus PdfAStatus { get; private set; }

        protected override void Convert(PdfDocument document)
        {
            this.WritePdf(document, this.TextWatermark);
            this.PdfAStatus = this.WriteReport(document);
        }
    }

    public class ToSearchablePdfAJobEnvelope : JobEnvelope
    {
        public string OcrLanguage { get; set; }

        public ValidationMode ValidationMode { get; set; }

        public ImageCompression OcrImageCompression { get; set; }

        public TextWatermark TextWatermark { get; set; }

        public PdfAConversionStatus PdfAStatus { get; private set; }

        /// <summary>
        /// ValidationMode, OcrLanguage and OcrImageCompression are never read in this stub, unlike
        /// the SDK's envelope, which uses them for the target PDF/A level, the OCR language and the
        /// image compression.
        /// </summary>
        protected override void Convert(PdfDocument document)
        {
            this.WritePdf(document, this.TextWatermark);
            this.PdfAStatus = this.WriteReport(document);
        }
    }

    public class ToSearchablePdfJobEnvelope : JobEnvelope
    {
        public string OcrLanguage { get; set; }

        public ImageCompression OcrImageCompression { get; set; }

        protected override void Convert(PdfDocument document)
        {
            this.WritePdf(document, null);
        }
    }

    public class ToTextJobEnvelope : JobEnvelope
    {
        public string OcrLanguage { get; set; }

        public TextRecovery OcrMode { get; set; }

        protected override void Convert(PdfDocument document)
        {
            File.WriteAllText(this.AddOutputPath(".txt"), GetText(document));
        }
    }

    public class PdfToWordJobEnvelope : JobEnvelope
    {
        public string OcrLanguage { get; set; }

        public ReconstructionMode ReconstructionMode { get; set; }

        public string ImageWatermarkPath { get; set; }

        public TextRecovery OcrMode { get; set; }

        /// <summary>
        /// Writes an .rtf with the watermark image, when one is set, and a paragraph a page.
        /// </summary>
        protected override void Convert(PdfDocument document)
        {
            StringBuilder rtf = new StringBuilder(@"{\rtf1\ansi\deff0{\fonttbl{\f0 Helvetica;}}");
            if (this.ImageWatermarkPath != null)
            {
                byte[] png = File.ReadAllBytes(this.ImageWatermarkPath);
                rtf.Append(@"{\pict\pngblip\picwgoal1440\pichgoal1440 ").Append(BitConverter.ToString(png).Replace("-", "")).Append(@"}\par");
            }
            foreach (Page page in document.GetPages())
            {
                foreach (char c in page.Text)
                {
                    if (c == '\\' || c == '{' || c == '}')
                    {
                        rtf.Append('\\').Append(c);
                    }
                    else if (c > 127)
                    {
                        rtf.Append(@"\u").Append((int)c).Append('?');
                    }
                    else
                    {
                        rtf.Append(c);
                    }
                }
                rtf.Append(@"\par");
            }
            File.WriteAllText(this.AddOutputPath(".rtf"), rtf.Append('}').ToString());
        }
    }
}
