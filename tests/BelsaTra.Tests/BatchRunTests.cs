/*
 * Runs the batch processor end to end through the MainWindow harness, one processing type per
 * test. Each test writes input files into the source folder and calls Run, or calls Run first and
 * then writes the files. It then polls with WaitFor until results appear or the sources are gone,
 * and checks the output and error folders, the page text and the form's fields. PdfText reads back
 * what a run wrote so the tests can search the page text.
 */
using System.IO;
using System.Linq;
using BelsaTra.Program;
using UglyToad.PdfPig;
using Xunit;

namespace BelsaTra.Tests
{
    public class BatchRunTests
    {
        /// <summary>
        /// Opens the file with PdfPig and joins the text of every page with newlines, so Contains
        /// finds a phrase on any page; the using block closes the file before the caller asserts.
        /// </summary>
        private static string PdfText(string path)
        {
            using (PdfDocument document = PdfDocument.Open(path))
            {
                return string.Join("\n", document.GetPages().Select(page => page.Text));
            }
        }

        [Fact]
        public void ValidatePDFA_passes_a_declared_PDFA_and_sends_the_others_to_error_with_their_report()
        {
            using (MainWindow window = new MainWindow())
            {
                MainWindow.WritePdfA(window.Source("archive.pdf"));
                MainWindow.WritePdf(window.Source("hello.pdf"), "Hello batch");
                window.Run(ProcessType.ValidatePDFA);
                // The conforming file lands in the output folder, and the failing one lands in the
                // error folder with a report named after it with an .xml extension.
                MainWindow.WaitFor(() => File.Exists(window.Output("archive.pdf")) && File.Exists(window.Error("hello.xml")));
                Assert.True(File.Exists(window.Error("hello.pdf")));
                Assert.Contains("NotConforming", File.ReadAllText(window.Error("hello.xml")));
                // A file that passes gets no report beside it.
                Assert.False(File.Exists(window.Output("archive.xml")));
                // Each processed source leaves the source folder, whichever folder it was sent to.
                MainWindow.WaitFor(() => !File.Exists(window.Source("hello.pdf")) && !File.Exists(window.Source("archive.pdf")));
            }
        }

        [Fact]
        public void SearchablePDF_mirrors_a_subfolder_without_a_watermark()
        {
            using (MainWindow window = new MainWindow())
            {
                // The relative path sub/deep.pdf must come out under the same subfolder of the
                // output folder.
                MainWindow.WritePdf(window.Source("sub/deep.pdf"), "Deep page");
                window.Run(ProcessType.SearchablePDF);
                // The source vanishing is the signal the test waits for before it reads the
                // output.
                MainWindow.WaitFor(() => !File.Exists(window.Source("sub/deep.pdf")));
                string text = PdfText(window.Output("sub/deep.pdf"));
                Assert.Contains("Deep page", text);
                // No trial text appears here, although the licence check refuses, unlike in the
                // ConvertToPDFA test below.
                Assert.DoesNotContain("trial", text);
            }
        }

        [Fact]
        public void ConvertToPDFA_writes_the_trial_watermark_as_the_licence_check_refuses()
        {
            using (MainWindow window = new MainWindow())
            {
                MainWindow.WritePdf(window.Source("hello.pdf"), "Hello batch");
                window.Run(ProcessType.ConvertToPDFA);
                // The licence stub's Verify returns false, so this run is in trial mode and the
                // watermark sentence ends up in the page text.
                MainWindow.WaitFor(() => !File.Exists(window.Source("hello.pdf")));
                string text = PdfText(window.Output("hello.pdf"));
                Assert.Contains("Hello batch", text);
                Assert.Contains("trial version of BelsaTra Batch", text);
            }
        }

        [Fact]
        public void ExtractText_sends_a_file_that_is_not_a_PDF_to_error_with_its_log_and_counts_both()
        {
            using (MainWindow window = new MainWindow())
            {
                MainWindow.WritePdf(window.Source("hello.pdf"), "Hello batch");
                // The file has a .pdf name but plain text content, so its job fails.
                File.WriteAllText(window.Source("notes.pdf"), "not a pdf");
                window.Run(ProcessType.ExtractText);
                MainWindow.WaitFor(() => File.Exists(window.Error("notes.log")) && !File.Exists(window.Source("hello.pdf")));
                Assert.Contains("Hello batch", File.ReadAllText(window.Output("hello.txt")));
                Assert.True(File.Exists(window.Error("notes.pdf")));
                // The log for the failed job is named after the file with a .log extension, and
                // its text starts with Error and a tab.
                Assert.StartsWith("Error\t", File.ReadAllText(window.Error("notes.log")));
                Assert.False(File.Exists(window.Source("notes.pdf")));

                // The statistics line counts both jobs, the failed one included.
                MainWindow.WaitFor(() => window.Get(() => window.Form.QueueLengthField.Text).Contains("Processed 2 jobs in"));
                Assert.Contains("jobs per minute", window.Get(() => window.Form.QueueLengthField.Text));
                window.Invoke(() => window.Form.buttonResetStatistics.PerformClick());
                // Resetting is checked straight after the click, with no wait.
                Assert.Contains("Processed 0 jobs in", window.Get(() => window.Form.QueueLengthField.Text));
            }
        }

        [Fact]
        public void ConvertToWord_takes_a_file_arriving_after_Run_and_embeds_the_watermark_image()
        {
            using (MainWindow window = new MainWindow())
            {
                // Run with an empty source folder only starts watching.
                window.Run(ProcessType.ConvertToWord);
                Assert.Equal("Watching the source folder", window.Get(() => window.Form.labelFileWatcherStatus.Text));
                // A file gone before the queue timer reaches it must not hold up the queue.
                File.WriteAllText(window.Source("gone.tmp"), string.Empty);
                File.Delete(window.Source("gone.tmp"));
                // This file is written after the vanished one, so its processing shows that the
                // queue moved past the gap.
                MainWindow.WritePdf(window.Source("late.pdf"), "Late page");
                MainWindow.WaitFor(() => !File.Exists(window.Source("late.pdf")));
                string rtf = File.ReadAllText(window.Output("late.rtf"));
                Assert.StartsWith(@"{\rtf1", rtf);
                // In RTF, \pict\pngblip begins an embedded PNG picture, which is how the watermark
                // image appears in the document.
                Assert.Contains(@"\pict\pngblip", rtf);
                Assert.Contains("Late page", rtf);
                window.Invoke(() => window.Form.buttonStop.PerformClick());
                Assert.Equal("Stopped", window.Get(() => window.Form.labelFileWatcherStatus.Text));
            }
        }
    }
}
