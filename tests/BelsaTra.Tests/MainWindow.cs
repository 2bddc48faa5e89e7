/*
 * Drives the batch program's main window from xUnit tests. Each instance makes a unique temp
 * folder holding src (with a sub folder), out and err, then runs the window on its own STA thread
 * with a message loop. Controls are reached by marshalling calls onto that thread through
 * Form.Invoke, so Start, or Run which calls it, must come before Invoke or Get. WritePdf and
 * WritePdfA make input files with PdfPig. Dispose closes the window, waits for its thread and
 * deletes the folder tree.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using BelsaTra.Program;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

// The process queue's watcher is shared by every instance, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelsaTra.Tests
{
    /// <summary>
    /// The main window in a message loop of its own, as the program runs it, over new source,
    /// output and error folders.
    /// </summary>
    sealed class MainWindow : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        public BatchMainForm Form;
        private Thread thread;

        public MainWindow()
        {
            // Creating src/sub also creates src and the root folder, so one call builds the whole
            // source tree.
            Directory.CreateDirectory(this.Source("sub"));
            Directory.CreateDirectory(this.Output(string.Empty));
            Directory.CreateDirectory(this.Error(string.Empty));
        }

        public string Source(string name) { return Path.Combine(this.Folder, "src", name); }

        public string Output(string name) { return Path.Combine(this.Folder, "out", name); }

        public string Error(string name) { return Path.Combine(this.Folder, "err", name); }

        /// <summary>
        /// Starts the program's own entry point, or the window alone when no arguments are given.
        /// </summary>
        public void Start(params string[] args)
        {
            this.thread = new Thread(() =>
            {
                if (args.Length > 0)
                {
                    // With arguments, the assembly's entry point is invoked with them as the
                    // program's command line, and that entry point opens the window.
                    typeof(BatchMainForm).Assembly.EntryPoint.Invoke(null, new object[] { args });
                }
                else
                {
                    System.Windows.Forms.Application.Run(new BatchMainForm(args));
                }
            });
            // Windows Forms controls and their message loop need a single-threaded apartment.
            this.thread.SetApartmentState(ApartmentState.STA);
            this.thread.Start();
            WaitFor(() => System.Windows.Forms.Application.OpenForms.Count > 0);
            // The first open form in the process is taken to be this window, which relies on tests
            // running one at a time.
            this.Form = (BatchMainForm)System.Windows.Forms.Application.OpenForms[0];
            // The field is read on the window's thread, and waiting for it keeps a test from
            // acting before the window has a process queue.
            WaitFor(() => this.Get(() => this.Form.processQueue != null));
        }

        /// <summary>
        /// Sets the process type and folders in the window's controls and clicks Run.
        /// </summary>
        public void Run(ProcessType processType)
        {
            this.Start();
            this.Invoke(() =>
            {
                this.Form.comboBoxProcessType.SelectedItem = processType;
                this.Form.textBoxSourceFolder.Text = this.Source(string.Empty);
                this.Form.textBoxOutputFolder.Text = this.Output(string.Empty);
                this.Form.textBoxErrorFolder.Text = this.Error(string.Empty);
                this.Form.buttonRun.PerformClick();
            });
        }

        public void Invoke(Action action)
        {
            this.Form.Invoke(action);
        }

        public T Get<T>(Func<T> value)
        {
            return (T)this.Form.Invoke(value);
        }

        public static void WaitFor(Func<bool> condition)
        {
            // At most 300 tries 100 ms apart, so about 30 seconds before giving up.
            for (int i = 0; i < 300 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            // The condition is checked once more so that a timeout fails the test instead of
            // returning quietly.
            Assert.True(condition());
        }

        public static void WritePdf(string path, string text)
        {
            PdfDocumentBuilder builder = new PdfDocumentBuilder();
            PdfPageBuilder page = builder.AddPage(PageSize.A4);
            // 72 points is one inch, so the text starts an inch from the left edge, in 12-point
            // Helvetica.
            page.AddText(text, 12, new PdfPoint(72, 720), builder.AddStandard14Font(Standard14Font.Helvetica));
            File.WriteAllBytes(path, builder.Build());
        }

        /// <summary>
        /// A blank page whose metadata declares PDF/A-2b.
        /// </summary>
        public static void WritePdfA(string path)
        {
            PdfDocumentBuilder builder = new PdfDocumentBuilder();
            builder.ArchiveStandard = PdfAStandard.A2B;
            builder.AddPage(PageSize.A4);
            File.WriteAllBytes(path, builder.Build());
        }

        public void Dispose()
        {
            // If Start never ran there is no window or thread, and only the folder is removed.
            if (this.Form != null)
            {
                this.Invoke(() =>
                {
                    this.Form.processModel.Modified = false;
                    this.Form.Close();
                });
                // Join waits for the window's message loop to end before its folders are deleted.
                this.thread.Join();
            }
            Directory.Delete(this.Folder, true);
        }
    }
}
