/*
 * Runs a batch document-processing tool. A form edits a process model of folders and options,
 * which is saved to and loaded from XML .sdam files, and a ProcessQueue turns each file in the
 * source folder into a job for a JobProcessor. Run submits every file already present, then a file
 * watcher queues new files and a one-second timer drains that queue into jobs. Each finished job
 * copies its results into the output or error folder, mirroring subfolders, and deletes the
 * source. A second timer refreshes statistics on the form by marshalling to the UI thread, so a
 * queue is only built once the form's handle exists.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Timers;
using System.Resources;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;

using BelsaTra.App;
using SolidFramework.Plumbing;
using SolidFramework.Services;
using SolidFramework.Services.Plumbing;
using SolidFramework.Converters.Plumbing;
using SolidFramework.Imaging.Plumbing;
using SolidFramework.Licensing;

namespace BelsaTra.Program
{
    /// <summary>
    /// Pairs a display name with the language code kept in ProcessModel.OCRLanguage. UpdateUI finds
    /// the item whose Code equals the model's value, and Option_Changed copies Code back into the
    /// model.
    /// </summary>
    public class OcrComboItem
    {
        #region Properties

        public string Name { get; set; }

        public string Code { get; set; }

        #endregion
    }

    /// <summary>
    /// Wraps a ValidationMode so the compliance combo box can show text through DisplayMember
    /// "Name", while UpdateUI and Option_Changed match on Mode and read it back.
    /// </summary>
    public class PdfAComplianceComboItem
    {
        #region Constructors

        public PdfAComplianceComboItem(ValidationMode mode)
        {
            this.Name = Utilities.ValidationModeToString(mode);
            this.Mode = mode;
        }

        #endregion

        #region Properties

        public String Name { get; set; }

        public ValidationMode Mode { get; set; }

        #endregion

    }

    /// <summary>
    /// Chosen in the form and stored in ProcessModel. SubmitJob switches on it to pick the job
    /// envelope type built for each file. The form constructor lists every value in declaration
    /// order.
    /// </summary>
    public enum ProcessType
    {
        ValidatePDFA,
        SearchablePDF,
        ConvertToPDFA,
        ExtractText,
        ConvertToWord
    }

    public partial class BatchMainForm : Form
    {
        #region Constructors

        /// <summary>
        /// Only fills the option combo boxes. The model and queue are set up in the Load handler,
        /// so UpdateUI, which reads processQueue, cannot run before then.
        /// </summary>
        public BatchMainForm(string[] args)
        {
            InitializeComponent();
            foreach (ProcessType processType in Enum.GetValues(typeof(ProcessType)))
            {
                this.comboBoxProcessType.Items.Add(processType);
            }
            // With DisplayMember set, the list shows Name while SelectedItem stays the
            // OcrComboItem itself, which UpdateUI and Option_Changed rely on.
            this.comboBoxOcrLanguage.DisplayMember = "Name";
            this.comboBoxOcrLanguage.Items.AddRange(new object[] {
                new OcrComboItem { Name = "Automatic", Code = "au" },
                new OcrComboItem { Name = "English", Code = "en" },
                new OcrComboItem { Name = "French", Code = "fr" },
                new OcrComboItem { Name = "German", Code = "de" },
                new OcrComboItem { Name = "Italian", Code = "it" },
                new OcrComboItem { Name = "Spanish", Code = "es" } });
            this.comboBoxPdfACompliance.DisplayMember = "Name";
            foreach (ValidationMode mode in Enum.GetValues(typeof(ValidationMode)))
            {
                this.comboBoxPdfACompliance.Items.Add(new PdfAComplianceComboItem(mode));
            }
            foreach (ReconstructionMode mode in Enum.GetValues(typeof(ReconstructionMode)))
            {
                this.comboBoxReconstructionMode.Items.Add(mode);
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// The name "Untitled.sdam" is only used for the title and as the dialog default. Untitled
        /// set to true sends the first save through the Save As dialog.
        /// </summary>
        private static ProcessModel NewProcessModel()
        {
            ProcessModel processModel = new ProcessModel();
            processModel.Untitled = true;
            processModel.Path = "Untitled" + ProcessFileExtension;
            return processModel;
        }

        /// <summary>
        /// The queue of the model that is dropped is stopped and closed, and the new model gets its own.
        /// </summary>
        private void SetProcessModel(ProcessModel processModel)
        {
            this.CloseProcessQueue();
            this.processModel = processModel;
            // The new queue has to exist before UpdateUI, which reads processQueue.Running and
            // Count. Its constructor also starts the one-second status timer.
            this.processQueue = new ProcessQueue(processModel, this.app, this);
            this.UpdateUI(processModel);
        }

        private void CloseProcessQueue()
        {
            if (this.processQueue != null)
            {
                // Stop is only called while Running, because it uses the watcher and queue timer
                // that Run creates.
                if (this.processQueue.Running)
                {
                    this.processQueue.Stop();
                }
                this.processQueue.Close();
                this.processQueue = null;
            }
        }

        /// <summary>
        /// Shows the state of the process. A model given is first shown in the option controls.
        /// </summary>
        internal void UpdateUI(ProcessModel shownModel)
        {
            if (shownModel != null)
            {
                // This flag makes Option_Changed ignore the change events that setting the
                // controls below raises, so showing a model does not mark it Modified.
                this.showingModel = true;
                this.comboBoxProcessType.SelectedItem = shownModel.ProcessType;
                this.textBoxSourceFolder.Text = shownModel.SourceFolder;
                this.textBoxOutputFolder.Text = shownModel.OutputFolder;
                this.textBoxErrorFolder.Text = shownModel.ErrorFolder;
                // FirstOrDefault yields null when the stored code matches no item, and the combo
                // is then left without a selection. Option_Changed then keeps the model's code
                // unchanged.
                this.comboBoxOcrLanguage.SelectedItem = this.comboBoxOcrLanguage.Items.Cast<OcrComboItem>().FirstOrDefault(item => item.Code == shownModel.OCRLanguage);
                this.comboBoxPdfACompliance.SelectedItem = this.comboBoxPdfACompliance.Items.Cast<PdfAComplianceComboItem>().FirstOrDefault(item => item.Mode == shownModel.PDFACompliance);
                this.comboBoxReconstructionMode.SelectedItem = shownModel.ReconstructionMode;
                this.checkBoxPDFASearchable.Checked = shownModel.PDFASearchable;
                this.checkBoxVerifyOnly.Checked = shownModel.VerifyOnly;
                this.radioButtonOptimizeSize.Checked = shownModel.OptimizeSize;
                this.radioButtonPreserveScannedImages.Checked = shownModel.PreserveScannedImages;
                this.radioButtonGray.Checked = shownModel.Gray;
                this.radioButtonMono.Checked = shownModel.Mono;
                this.numericUpDownJobTimeout.Value = shownModel.JobTimeout;
                this.showingModel = false;
            }
            // This part runs on every call, including the once-a-second calls from
            // ProcessQueue.UpdateStatus while running. Count rescans the source folder recursively
            // each time.
            bool running = this.processQueue.Running;
            this.buttonRun.Enabled = !running;
            this.buttonStop.Enabled = running;
            this.panelOptions.Enabled = !running;
            this.labelQueueCount.Text = "Files in the source folder: " + this.processQueue.Count;
            this.UpdateTitle();
        }

        private void UpdateTitle()
        {
            // For example, a modified "jobs.sdam" gives "jobs.sdam * - " followed by the product
            // name.
            this.Text = Path.GetFileName(this.processModel.Path) + (this.processModel.Modified ? " *" : string.Empty) + " - " + this.app.ProductName;
        }

        /// <summary>
        /// Asks before unsaved changes are dropped. True when they may be dropped.
        /// </summary>
        private bool ConfirmDiscard()
        {
            if (this.processModel == null || !this.processModel.Modified)
            {
                return true;
            }
            // Yes saves and returns SaveProcess's result, so cancelling the Save As dialog also
            // cancels the close, New or Open that asked.
            switch (MessageBox.Show(this, "Save the changes to " + Path.GetFileName(this.processModel.Path) + "?", this.app.ProductName, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question))
            {
                case DialogResult.Yes:
                    return this.SaveProcess(false);
                case DialogResult.No:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Saves the process, through Save As when asked or when it is untitled. False when cancelled.
        /// </summary>
        private bool SaveProcess(bool saveAs)
        {
            // An untitled model has no real path, so even a plain Save goes through the dialog.
            if (saveAs || this.processModel.Untitled)
            {
                using (SaveFileDialog dialog = new SaveFileDialog())
                {
                    dialog.Filter = ProcessFileFilter;
                    dialog.DefaultExt = ProcessFileExtension;
                    dialog.FileName = Path.GetFileName(this.processModel.Path);
                    // Returning here leaves Path and Untitled as they were, and the model stays
                    // Modified.
                    if (dialog.ShowDialog(this) != DialogResult.OK)
                    {
                        return false;
                    }
                    this.processModel.Path = dialog.FileName;
                    this.processModel.Untitled = false;
                }
            }
            // Save clears Modified. UpdateUI(null) then redraws only the title and the run state,
            // not the option controls.
            this.processModel.Save();
            this.UpdateUI(null);
            return true;
        }

        #endregion

        #region Event handlers

        private void BatchMainForm_Load(object sender, EventArgs e)
        {
            // The queue is made once the handle exists, as status updates from its timers are
            // posted to the window.
            if (MacroEngine.IsActive && MacroEngine.AutoExec != null)
            {
                // In macro mode the .sdam file named on the command line is loaded and run at
                // once, as if Run had been clicked. The folder check in buttonRun_Click can still
                // stop the run with a warning.
                this.SetProcessModel(ProcessModel.Load(MacroEngine.AutoExec));
                this.buttonRun_Click(this, EventArgs.Empty);
            }
            else
            {
                this.SetProcessModel(NewProcessModel());
            }
        }

        private void BatchMainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // If the save prompt is cancelled, the form stays open. Otherwise the queue is
            // stopped, waiting on jobs still running, and then closed.
            if (!this.ConfirmDiscard())
            {
                e.Cancel = true;
                return;
            }
            this.CloseProcessQueue();
        }

        private void Option_Changed(object sender, EventArgs e)
        {
            // Skips while UpdateUI fills the controls, and before Load has set the first model.
            if (this.showingModel || this.processModel == null)
            {
                return;
            }
            // Every option is copied on any change, so one handler serves all controls. The casts
            // need the process type, compliance and reconstruction combos to have a selection.
            this.processModel.ProcessType = (ProcessType)this.comboBoxProcessType.SelectedItem;
            this.processModel.SourceFolder = this.textBoxSourceFolder.Text;
            this.processModel.OutputFolder = this.textBoxOutputFolder.Text;
            this.processModel.ErrorFolder = this.textBoxErrorFolder.Text;
            // The OCR item is read with "as", so when nothing is selected the previous code is
            // kept.
            OcrComboItem ocrItem = this.comboBoxOcrLanguage.SelectedItem as OcrComboItem;
            if (ocrItem != null)
            {
                this.processModel.OCRLanguage = ocrItem.Code;
            }
            this.processModel.PDFACompliance = ((PdfAComplianceComboItem)this.comboBoxPdfACompliance.SelectedItem).Mode;
            this.processModel.ReconstructionMode = (ReconstructionMode)this.comboBoxReconstructionMode.SelectedItem;
            this.processModel.PDFASearchable = this.checkBoxPDFASearchable.Checked;
            this.processModel.VerifyOnly = this.checkBoxVerifyOnly.Checked;
            this.processModel.OptimizeSize = this.radioButtonOptimizeSize.Checked;
            this.processModel.PreserveScannedImages = this.radioButtonPreserveScannedImages.Checked;
            this.processModel.Gray = this.radioButtonGray.Checked;
            this.processModel.Mono = this.radioButtonMono.Checked;
            this.processModel.JobTimeout = (int)this.numericUpDownJobTimeout.Value;
            // Modified drives the asterisk in the title and the save prompt in ConfirmDiscard.
            this.processModel.Modified = true;
            this.UpdateTitle();
        }

        private void buttonFolder_Click(object sender, EventArgs e)
        {
            // Each browse button carries in its Tag the TextBox it fills. The dialog opens at the
            // path currently in that box.
            TextBox textBox = (TextBox)((Button)sender).Tag;
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.SelectedPath = textBox.Text;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    textBox.Text = dialog.SelectedPath;
                }
            }
        }

        private void buttonRun_Click(object sender, EventArgs e)
        {
            // All three folders must be non-empty and must exist. The first failing folder shows
            // the warning, and nothing is started.
            foreach (string folder in new string[] { this.processModel.SourceFolder, this.processModel.OutputFolder, this.processModel.ErrorFolder })
            {
                if (String.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                {
                    MessageBox.Show(this, "Choose a source, an output and an error folder that exist.", this.app.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }
            // Run submits the files already in the source folder before it starts watching for new
            // ones.
            this.processQueue.Run();
            this.UpdateUI(null);
        }

        private void buttonStop_Click(object sender, EventArgs e)
        {
            // Stop clears queued jobs and waits for running ones, so the UI thread blocks in this
            // call.
            this.processQueue.Stop();
            this.UpdateUI(null);
        }

        private void buttonResetStatistics_Click(object sender, EventArgs e)
        {
            // The UpdateStatus call inside ResetStatistics redraws the counters and worker rows.
            this.processQueue.ResetStatistics();
        }

        private void newToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // New and Open both ask about unsaved changes first. A cancelled prompt keeps the
            // current model and its queue.
            if (this.ConfirmDiscard())
            {
                this.SetProcessModel(NewProcessModel());
            }
        }

        private void openToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (!this.ConfirmDiscard())
            {
                return;
            }
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Filter = ProcessFileFilter;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    // If Load throws, SetProcessModel is never reached, so the current model and
                    // queue stay in place.
                    this.SetProcessModel(ProcessModel.Load(dialog.FileName));
                }
            }
        }

        private void saveToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The result is ignored. A cancelled dialog leaves the model unsaved and still
            // Modified.
            this.SaveProcess(false);
        }

        private void saveAsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.SaveProcess(true);
        }

        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Close raises FormClosing, which asks about unsaved changes.
            this.Close();
        }

        #endregion

        #region Data

        /// <summary>
        /// Serves as the Save dialog's default extension and in the filter. Main also treats a
        /// command-line file with this extension, in any letter case, as a macro to run.
        /// </summary>
        private const string ProcessFileExtension = ".sdam";
        private const string ProcessFileFilter = "Process files (*.sdam)|*.sdam";

        /// <summary>
        /// The shared application instance. Its ProductName appears in titles and message boxes,
        /// and the same instance is passed to each ProcessQueue.
        /// </summary>
        private BelsaTra.App.Application app = BelsaTra.App.Application.Instance;
        /// <summary>
        /// SetProcessModel replaces these two together, and each queue is built for exactly one
        /// model.
        /// </summary>
        internal ProcessModel processModel;
        internal ProcessQueue processQueue;

        // Set while a model is shown in the controls, so that their change events do not mark it Modified.
        private bool showingModel;

        #endregion
    }

    /// <summary>
    /// The entry point. It sets up a named mutex, the application language and the command-line
    /// flags, then runs either the support form or the batch form.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Kept in a static field so that the mutex handle lives as long as the process.
        /// </summary>
        private static System.Threading.Mutex myMutex;

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Set only when opening fails because no mutex of that name exists. The finally block
            // then creates one that this thread does not own.
            bool mutexMissing = false;

            // Now create the Mutex
            Capabilities capabilities = new Capabilities();
            // The name comes from Capabilities.SolidApplication, so processes with the same value
            // share one mutex.
            string mutexName = capabilities.SolidApplication + " Mutex";
            try
            {
                // Only WaitHandleCannotBeOpenedException is caught. Any other exception from
                // OpenExisting leaves Main.
                myMutex = System.Threading.Mutex.OpenExisting(mutexName);
            }

            // The named mutex does not exist so create it
            catch (System.Threading.WaitHandleCannotBeOpenedException ex)
            {
                mutexMissing = true;
            }
            finally
            {
                if (mutexMissing == true)
                {
                    myMutex = new System.Threading.Mutex(false, mutexName);
                }
            }
            
            BelsaTra.App.Application app = BelsaTra.App.Application.Instance;
            app.SetupApplicationLanguage();

            System.Windows.Forms.Application.EnableVisualStyles();

            // "/M" turns on macro mode and ends the scan, so any arguments after it are ignored.
            // Each existing file ending in .sdam, compared in any letter case, sets AutoExec, and
            // the last one wins. For example, "a.sdam b.sdam" runs b.sdam, while "/M a.sdam"
            // starts with a new model.
            foreach (string arg in args)
            {
                if (arg.ToUpperInvariant() == "/M")
                {
                    MacroEngine.IsActive = true;
                    break;
                }
                else if (File.Exists(arg))
                {
                    if (Path.GetExtension(arg).ToUpperInvariant() == ".SDAM")
                    {
                        MacroEngine.IsActive = true;
                        MacroEngine.AutoExec = arg;
                    }
                }
            }

            // "/H" is honoured only as the first argument. It shows the support form instead of
            // the batch form, after the loop above has already looked at the arguments.
            if (args.Length > 0 && string.Compare("/H", (args[0].ToUpperInvariant())) == 0)
            {
                System.Windows.Forms.Application.EnableVisualStyles();
                Support support = new Support(ref app, true, capabilities);
                support.StartPosition = FormStartPosition.WindowsDefaultLocation;
                support.ShowSupport();
                System.Windows.Forms.Application.Run(support);
                return;
            }
            else
            {
                BatchMainForm mainForm = new BatchMainForm(args);
                System.Windows.Forms.Application.Run(mainForm);
            }
        }
    }

    /// <summary>
    /// Holds the options of one batch process. XmlSerializer writes its public read-write
    /// properties except the three marked XmlIgnore, so a saved file does not record its own path
    /// or edit state.
    /// </summary>
    public class ProcessModel
    {
        #region Constructors

        /// <summary>
        /// The defaults are searchable PDF/A, preserved scanned images, automatic OCR ("au", the
        /// first combo entry), PDF/A-3B, and a 30-minute job timeout. ProcessType is left at its
        /// first value, ValidatePDFA.
        /// </summary>
        public ProcessModel()
        {
            this.PDFASearchable = true;
            this.VerifyOnly = false;
            this.OptimizeSize = false;
            this.PreserveScannedImages = true;
            this.Gray = false;
            this.Mono = false;
            this.OCRLanguage = "au";
            this.ReconstructionMode = ReconstructionMode.Normal;
            this.PDFACompliance = ValidationMode.PdfA_3B;
            this.JobTimeout = 30;
        }

        #endregion

        #region Save and Load support

        [XmlIgnore]
        public bool Modified { get; set; }

        [XmlIgnore]
        public bool Untitled { get; set; }

        [XmlIgnore]
        public String Path { get; set; }

        #endregion

        #region Properties

        public ProcessType ProcessType { get; set; }

        public string SourceFolder { get; set; }

        public string OutputFolder { get; set; }

        public string ErrorFolder { get; set; }

        /// <summary>
        /// SubmitJob also reads this flag for text extraction and Word conversion. There, true
        /// means OCR auto-detect and false means no OCR.
        /// </summary>
        public bool PDFASearchable { get; set; }

        /// <summary>
        /// OptimizeSize, PreserveScannedImages, Gray and Mono back four radio buttons. SubmitJob
        /// uses the first of OptimizeSize, Gray and Mono that is true, and otherwise preserves the
        /// original images.
        /// </summary>
        public bool OptimizeSize { get; set; }

        public bool PreserveScannedImages { get; set; }

        public bool Gray { get; set; }

        public bool Mono { get; set; }

        public string OCRLanguage { get; set; }

        public ReconstructionMode ReconstructionMode { get; set; }

        public ValidationMode PDFACompliance { get; set; }

        public bool VerifyOnly { get; set; }

        /// <summary>
        /// Given in minutes. Run turns it into the job processor's worker timeout.
        /// </summary>
        public int JobTimeout { get; set; }

        #endregion

        #region Methods

        public void Save()
        {
            // The StreamWriter creates or overwrites the file at Path. If serializing throws,
            // Modified stays set.
            XmlSerializer serializer = new XmlSerializer(this.GetType());
            using (StreamWriter fileWriter = new StreamWriter(this.Path))
            {
                serializer.Serialize(fileWriter, this);
            }
            this.Modified = false;
        }

        public static ProcessModel Load(string path)
        {
            ProcessModel processModel = null;
            XmlSerializer serializer = new XmlSerializer(typeof(ProcessModel));
            // FileMode.Open throws when the file does not exist.
            using (FileStream fileStream = new FileStream(path, FileMode.Open))
            {
                XmlTextReader xmlReader = new XmlTextReader(fileStream);
                // With no resolver set, the reader fetches no external DTDs or entities while
                // reading the XML.
                xmlReader.XmlResolver = null;
                processModel = (ProcessModel)serializer.Deserialize(xmlReader);
            }
            // Untitled and Path are not stored in the XML, so they are taken from the path the
            // file was read from.
            processModel.Modified = false;
            processModel.Untitled = false;
            processModel.Path = path;

            // PreserveScannedImages addition for 9.2
            if (!processModel.OptimizeSize &&
                !processModel.PreserveScannedImages &&
                !processModel.Gray &&
                !processModel.Mono)
            {
                // A file with none of the four image options set gets PreserveScannedImages.
                // Exactly one radio button is then checked when the model is shown, and SubmitJob
                // still picks PreserveOriginal.
                processModel.PreserveScannedImages = true;
            }
            return processModel;
        }

        #endregion
    }

    /// <summary>
    /// Turns a ProcessModel into jobs and files their results. Existing files are submitted by Run,
    /// and new ones arrive through a static watcher, queue and timer. A per-instance timer redraws
    /// statistics each second, and completion events move each result into the output or error
    /// folder.
    /// </summary>
    public class ProcessQueue
    {
        #region Types and Data

        /// <summary>
        /// The delegate type used to re-enter UpdateStatus on the UI thread through BeginInvoke.
        /// </summary>
        public delegate void MethodUpdateStatus();

        #endregion

        #region Constructors and Destructors

        public ProcessQueue(ProcessModel processModel, BelsaTra.App.Application app, BatchMainForm form)
        {
            this.processModel = processModel;
            this.app = app;
            this.form = form;
            // A watermark image is written here only when the user fails verification. Verified
            // users get a null path, which SubmitJob passes on to Word jobs.
            this.imageWatermarkPath = Path.Combine(app.UserPath, "SolidDefault_DocTrial");
            if (File.Exists(this.imageWatermarkPath))
            {
                // Any file left from an earlier session is removed first, so the file exists only
                // when the current user fails verification.
                File.Delete(this.imageWatermarkPath);
            }
            if (!app.VerifyUser())
            {
                System.Drawing.Image watermark = Properties.Resource.watermark;
                watermark.Save(this.imageWatermarkPath, System.Drawing.Imaging.ImageFormat.Png);
            }
            else
            {
                this.imageWatermarkPath = null;
            }
            this.jobProcessor = new JobProcessor();
            // UpdateStatus marshals itself to the UI thread, so the completion handler may call it
            // from whatever thread raises the event.
            this.jobProcessor.JobCompletedEvent += new EventHandler<JobCompletedEventArgs>(jobProcessor_JobCompletedEvent);
            // This first call also creates and starts the one-second update timer.
            this.UpdateStatus();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Written by UpdateStatus on the UI thread and read by the update timer's thread, both
        /// under lock(this).
        /// </summary>
        internal double JobsPerMinute { get; set; }

        /// <summary>
        /// Run sets it and Stop clears it. The form enables Run and Stop from it, and the queue
        /// timer stops draining once it is false.
        /// </summary>
        public bool Running { get; set; }
        #endregion

        #region Methods

        private string GetElapsedTimeString(TimeSpan elapsed)
        {
            // For example, 90 s gives TotalMinutes 1.5 and the minutes text "1.5", while 45 s
            // gives the seconds text "45.00". Exactly one minute still shows seconds, "60.00".
            if (elapsed.TotalMinutes > 1.0)
            {
                return string.Format(SharedResources.XMinutes, elapsed.TotalMinutes.ToString("F1"));
            }
            else
            {
                return string.Format(SharedResources.XSeconds, elapsed.TotalSeconds.ToString("F2"));
            }
        }

        /// <summary>
        /// Returns null for verified users. Otherwise it builds a diagonal, stroked text mark that
        /// ConvertToPDFA jobs carry.
        /// </summary>
        public TextWatermark GetTrialTextWatermark()
        {
            TextWatermark textWatermark = null;
            if (!app.VerifyUser())
            {
                textWatermark = new TextWatermark();
                textWatermark.Angle = 45;
                textWatermark.Color = Color.FromArgb(170, 202, 223);
                textWatermark.Text = Utilities.ProcessResourceTags(SharedResources.TrialWatermarkText, app.ProductName);
                textWatermark.Url = "http://www.docvendor.example/";
                textWatermark.Stroke = true;
                textWatermark.LineWeight = 3;
                textWatermark.SerifFont = false;
                textWatermark.Background = false;
            }
            return textWatermark;
        }

        public void UpdateStatus()
        {
            // A call arriving while another is under way on the UI thread returns at once instead
            // of redrawing again.
            if (this.inStatusUpdate > 0) return;
            // Calls from timer or job threads are posted to the UI thread and return at once, so
            // the counter and the controls are only changed on the UI thread.
            if (form.InvokeRequired)
            {
                form.BeginInvoke(new MethodUpdateStatus(UpdateStatus));
                return;
            }
            inStatusUpdate++;
            string statistics = string.Empty;
            // Entry 0 is read as the totals for the run, and entries from 1 on as one per worker.
            ReadOnlyCollection<WorkerStatistics> stats = this.jobProcessor.GetStatistics();
            if (stats.Count > 0)
            {
                TimeSpan currentElapsed = DateTime.Now - stats[0].CurrentStartTime;
                string currentElapsedStr = GetElapsedTimeString(currentElapsed);
                statistics = "   " + string.Format(SharedResources.ProcessedXJobsInY, stats[0].JobsProcessed, currentElapsedStr);
                if (stats[0].JobsProcessed > 0 && currentElapsed.TotalMinutes > 0.0)
                {
                    // For example, 12 jobs over 4.0 minutes give 3.0 jobs per minute. The value is
                    // shown with one decimal and kept for the graph.
                    double jobsPerMinute = stats[0].JobsProcessed / currentElapsed.TotalMinutes;
                    statistics += " " + string.Format(SharedResources.XJobsPerMinute, jobsPerMinute.ToString("F1"));
                    lock (this)
                    {
                        JobsPerMinute = jobsPerMinute;
                    }
                }
            }
            this.form.QueueLengthField.Text = statistics;
            if (stats.Count > 1)
            {
                // Rows are only ever added, up to one per worker, and never removed.
                while (this.form.listViewStatistics.Items.Count < stats.Count - 1)
                {
                    ListViewItem newListViewItem = new ListViewItem();
                    newListViewItem.Text = string.Empty;
                    newListViewItem.SubItems.Add(string.Empty);
                    this.form.listViewStatistics.Items.Add(newListViewItem);
                }
                // Active workers fill rows from the top in order, and idle workers take no row.
                // For example, with three workers where the first and third are active, rows 0 and
                // 1 are filled and the loop below blanks row 2.
                int worker = 0;
                for (int i = 1; i < stats.Count; i++)
                {
                    WorkerStatistics stat = stats[i];
                    ListViewItem listViewItem = this.form.listViewStatistics.Items[worker];
                    if (stat.Active)
                    {
                        listViewItem.Text = Path.GetFileName(stat.CurrentPath);
                        TimeSpan span = DateTime.Now - stat.CurrentStartTime;
                        listViewItem.SubItems[1].Text = GetElapsedTimeString(span);
                        worker++;
                    }
                }
                for (; worker < stats.Count - 1; worker++)
                {
                    ListViewItem listViewItem = this.form.listViewStatistics.Items[worker];
                    listViewItem.Text = string.Empty;
                    listViewItem.SubItems[1].Text = string.Empty;
                }
            }
            // While running, each status update also refreshes the form's buttons and its file
            // count.
            if (Running)
            {
                this.form.UpdateUI(null);
            }
            // The timer is created once. If it has been disabled, a new one replaces it. It raises
            // Elapsed on a pool thread, so its handler goes back through BeginInvoke.
            if (this.updateTimer == null || !this.updateTimer.Enabled)
            {
                this.updateTimer = new System.Timers.Timer();
                this.updateTimer.Interval = 1000;
                this.updateTimer.Elapsed += new ElapsedEventHandler(updateTimer_Elapsed);
                this.updateTimer.Enabled = true;
            }
            inStatusUpdate--;
        }

        /// <summary>
        /// Runs each second on a pool thread. It posts a status redraw and then pushes the stored
        /// rate to the graph, which may come from the previous redraw because the posted one runs
        /// later.
        /// </summary>
        private void updateTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            this.UpdateStatus();
            double jobsPerMinute = 0;
            lock (this)
            {
                jobsPerMinute = this.JobsPerMinute;
            }
            form.StatsGraph.Push(jobsPerMinute);
        }

        public void ResetStatistics()
        {
            // The rate stays 0 until a redraw sees at least one processed job after the reset.
            this.JobsPerMinute = 0;
            this.jobProcessor.ResetStatistics();
            this.UpdateStatus();
        }

        /// <summary>
        /// Stops both timers and kills any job still running before closing the processor. The
        /// static file watcher is disposed by the next Run.
        /// </summary>
        public void Close()
        {
            if (this.updateTimer != null)
            {
                this.updateTimer.Close();
                this.updateTimer = null;
            }

            if (queueTimer != null)
            {
                queueTimer.Close();
                queueTimer = null;
            }

            if (this.jobProcessor.IsBusy())
            {
                this.jobProcessor.Kill();
            }
            this.jobProcessor.Close();
        }

        /// <summary>
        /// Success sends the results to the output folder, while Error and any status not listed
        /// send them to the error folder. None and Cancelled are only logged, and the source file
        /// stays where it is. The envelope is disposed in every case.
        /// </summary>
        void jobProcessor_JobCompletedEvent(object sender, JobCompletedEventArgs e)
        {
            if (e.JobEnvelope != null)
            {
                Logging.Instance.WriteLine("Processing JobCompletedEvent\t" + e.JobEnvelope.Name + "\t" + e.JobEnvelope.Status.ToString() + "\t" + e.JobEnvelope.SourcePath);
                switch (e.JobEnvelope.Status)
                {
                    case JobStatus.Success:
                        this.ProcessToOutput(e.JobEnvelope);
                        this.UpdateStatus();
                        break;
                    case JobStatus.Error:
                    default:
                        this.ProcessToError(e.JobEnvelope);
                        this.UpdateStatus();
                        break;
                    case JobStatus.None:
                    case JobStatus.Cancelled:
                        Logging.Instance.WriteLine("Processed Cancelled\t" + e.JobEnvelope.Name + "\t" + e.JobEnvelope.SourcePath);
                        break;
                }
                e.JobEnvelope.Dispose();
            }
        }

        private void ProcessToError(JobEnvelope jobEnvelope)
        {
            // For example, SourceFolder C:\in, ErrorFolder C:\err and source C:\in\a\b\x.pdf give
            // the relative folder "\a\b", trimmed to "a\b", so the copy goes to C:\err\a\b\x.pdf.
            // The source path must begin with SourceFolder.
            string errorFolder = processModel.ErrorFolder;

            string path = jobEnvelope.SourcePath;
            string rootFolder = processModel.SourceFolder;
            string folder = Path.GetDirectoryName(path);
            folder = folder.Substring(rootFolder.Length);
            if (folder.Length > 0)
            {
                folder = folder.Substring(1);
                errorFolder = Path.Combine(errorFolder, folder);
                rootFolder = Path.Combine(rootFolder, folder);
                if (!Directory.Exists(errorFolder))
                {
                    Directory.CreateDirectory(errorFolder);
                }
            }
            string outputFile = Path.Combine(errorFolder, Path.GetFileName(jobEnvelope.SourcePath));
            // The original overwrites any earlier copy, and its attributes are reset so that a
            // read-only source does not yield a read-only copy.
            File.Copy(jobEnvelope.SourcePath, outputFile, true);
            File.SetAttributes(outputFile, System.IO.FileAttributes.Normal);

            string errorMessage = jobEnvelope.Status.ToString() + "\t" + jobEnvelope.Message.ToString();
            // The log takes the source's name with .log, so x.pdf gives x.log. It holds the status
            // and the message separated by a tab.
            outputFile = Path.ChangeExtension(outputFile, ".log");
            File.WriteAllText(outputFile, errorMessage);

            foreach (string outputPath in jobEnvelope.OutputPaths)
            {
                // The error copies of outputs are also named after the source, so a .log output
                // would overwrite the status log written just above. An output with the source's
                // own extension is named .output before it, to keep the copied original.
                string errorOutputPath = Path.Combine(errorFolder, Path.GetFileName(jobEnvelope.SourcePath));
                errorOutputPath = Path.ChangeExtension(errorOutputPath, Path.GetExtension(outputPath));
                if (String.Equals(Path.GetExtension(outputPath), Path.GetExtension(jobEnvelope.SourcePath), StringComparison.OrdinalIgnoreCase))
                {
                    errorOutputPath = Path.ChangeExtension(errorOutputPath, ".output" + Path.GetExtension(outputPath));
                }
                File.Copy(outputPath, errorOutputPath, true);
                File.SetAttributes(errorOutputPath, System.IO.FileAttributes.Normal);
            }

            // The source is deleted from its own subfolder under SourceFolder once its copies
            // exist. Its attributes are set to Normal first, removing any read-only flag.
            string sourceFilePath = Path.Combine(rootFolder, Path.GetFileName(jobEnvelope.SourcePath));
            if (File.Exists(sourceFilePath))
            {
                File.SetAttributes(sourceFilePath, System.IO.FileAttributes.Normal);
                Utilities.FileDelete(sourceFilePath);
            }
            Logging.Instance.WriteLine("Processed Error\t" + jobEnvelope.Name + "\t" + jobEnvelope.Status.ToString() + "\t" + jobEnvelope.Message + "\t" + jobEnvelope.SourcePath);
        }

        private void ProcessToOutput(JobEnvelope jobEnvelope)
        {
            // Each cast yields null unless the envelope is of that type, and the checks below
            // branch on those nulls.
            ValidatePdfAJobEnvelope validateJobEnvelope = jobEnvelope as ValidatePdfAJobEnvelope;
            ToPdfAJobEnvelope pdfAJobEnvelope = jobEnvelope as ToPdfAJobEnvelope;
            ToSearchablePdfAJobEnvelope searchablePdfAJobEnvelope = jobEnvelope as ToSearchablePdfAJobEnvelope;

            string outputFolder = processModel.OutputFolder;
            string rootFolder = processModel.SourceFolder;
            string path = jobEnvelope.SourcePath;
            string note = "Output";
            // A validation job whose PDF/A status is not Success goes to the error folder even
            // though the job itself succeeded, and its log line says "Error".
            if (validateJobEnvelope != null && validateJobEnvelope.PdfAStatus != PdfAConversionStatus.Success)
            {
                outputFolder = processModel.ErrorFolder;
                note = "Error";
            }
            string folder = Path.GetDirectoryName(path);
            // A source path with no directory part throws here instead of being filed.
            if (String.IsNullOrEmpty(folder)) 
            {
                throw new InvalidOperationException("ProcessToOutput source path directory name was null or empty.");
            }
            folder = folder.Substring(rootFolder.Length);
            if (folder.Length > 0)
            {
                folder = folder.Substring(1);
                outputFolder = Path.Combine(outputFolder, folder);
                rootFolder = Path.Combine(rootFolder, folder);
                if (!Directory.Exists(outputFolder))
                {
                    Directory.CreateDirectory(outputFolder);
                }
            }
            string status = string.Empty;

            if (validateJobEnvelope != null)
            {
                status = "\t" + validateJobEnvelope.PdfAStatus.ToString();
            }
            if (pdfAJobEnvelope != null)
            {
                status = "\t" + pdfAJobEnvelope.PdfAStatus.ToString();
            }
            if (searchablePdfAJobEnvelope != null)
            {
                status = "\t" + searchablePdfAJobEnvelope.PdfAStatus.ToString();
            }

            // Validation jobs keep a copy of the source file itself next to their outputs.
            if (validateJobEnvelope != null)
            {
                string outputFile = Path.Combine(outputFolder, Path.GetFileName(jobEnvelope.SourcePath));
                File.Copy(jobEnvelope.SourcePath, outputFile, true);
                File.SetAttributes(outputFile, System.IO.FileAttributes.Normal);
            }

            foreach (string outputPath in jobEnvelope.OutputPaths)
            {
                string extension = Path.GetExtension(outputPath);
                // An .xml output is skipped when the job succeeded and its PDF/A status passes:
                // Success for validation, or Success or NotConforming for the two conversions. A
                // report is therefore copied only for a failed validation or a conversion with any
                // other status.
                if (extension == ".xml" && jobEnvelope.Status == JobStatus.Success && !
                    (
                        ((validateJobEnvelope != null) && (validateJobEnvelope.PdfAStatus != PdfAConversionStatus.Success)) ||
                        ((pdfAJobEnvelope != null) && (pdfAJobEnvelope.PdfAStatus != PdfAConversionStatus.Success) && 
                          (pdfAJobEnvelope.PdfAStatus != PdfAConversionStatus.NotConforming)) ||
                        ((searchablePdfAJobEnvelope != null) && (searchablePdfAJobEnvelope.PdfAStatus != PdfAConversionStatus.Success) &&
                          (searchablePdfAJobEnvelope.PdfAStatus != PdfAConversionStatus.NotConforming))
                    )
                )
                {
                    continue;
                }
                string outputFile = Path.Combine(outputFolder, Path.GetFileName(jobEnvelope.SourcePath));
                // Each output takes the source's base name with the output's own extension, so
                // source x.tif with output .pdf becomes x.pdf in the output folder.
                outputFile = Path.ChangeExtension(outputFile, Path.GetExtension(outputPath));
                File.Copy(outputPath, outputFile, true);
                File.SetAttributes(outputFile, System.IO.FileAttributes.Normal);
            }

            string sourceFilePath = Path.Combine(rootFolder, Path.GetFileName(jobEnvelope.SourcePath));
            if (File.Exists(sourceFilePath))
            {
                File.SetAttributes(sourceFilePath, System.IO.FileAttributes.Normal);
                Utilities.FileDelete(sourceFilePath);
            }
            // The note is "Output" or "Error", and the status part is a tab and the PDF/A status,
            // or empty for other job types.
            Logging.Instance.WriteLine("Processed " + note + "\t" + jobEnvelope.Name + "\t" + jobEnvelope.Status.ToString() + status + "\t" + jobEnvelope.SourcePath);
        }

        #region FileSystemWatcher

        /// <summary>
        /// Returns true when the file can be opened for reading with no sharing, taken as a sign
        /// that no writer still holds it. Any IOException, including a missing file, counts as not
        /// ready. Other exceptions, such as denied access, reach the caller.
        /// </summary>
        public static bool IsFileReady(String path)
        {
            FileStream inputStream = null;
            try
            {
                inputStream = System.IO.File.Open(path, FileMode.Open, FileAccess.Read, FileShare.None);
            }
            catch (System.IO.IOException e)
            {
                // file was unable to be opened
                // File is still being written to
                return false;
            }
            finally
            {
                if (inputStream != null)
                {
                    inputStream.Close();
                }
            }

            return true;
        }

        /// <summary>
        /// Builds an envelope for the model's process type, reading the options at that moment,
        /// then sets its source path and submits it to the job processor.
        /// </summary>
        public void SubmitJob(string path)
        {
            JobEnvelope jobEnvelope = null;
            switch (this.processModel.ProcessType)
            {
                case ProcessType.ValidatePDFA:
                    {
                        ValidatePdfAJobEnvelope validateJobEnvelope = new ValidatePdfAJobEnvelope();
                        validateJobEnvelope.VerifyOnly = this.processModel.VerifyOnly;
                        jobEnvelope = validateJobEnvelope;
                        break;
                    }
                case ProcessType.SearchablePDF:
                    {
                        ToSearchablePdfJobEnvelope ocrJobEnvelope = new ToSearchablePdfJobEnvelope();
                        ocrJobEnvelope.OcrLanguage = this.processModel.OCRLanguage;
                        // The first true flag wins: OptimizeSize gives colour compression, then
                        // Gray, then Mono, and otherwise the originals are kept. For example, Gray
                        // and Mono both true give Gray.
                        if (this.processModel.OptimizeSize)
                        {
                            ocrJobEnvelope.OcrImageCompression = ImageCompression.Color;
                        }
                        else if (this.processModel.Gray)
                        {
                            ocrJobEnvelope.OcrImageCompression = ImageCompression.Gray;
                        }
                        else if (this.processModel.Mono)
                        {
                            ocrJobEnvelope.OcrImageCompression = ImageCompression.Monochrome;
                        }
                        else
                        {
                            ocrJobEnvelope.OcrImageCompression = ImageCompression.PreserveOriginal;
                        }
                        jobEnvelope = ocrJobEnvelope;
                        break;
                    }
                case ProcessType.ConvertToPDFA:
                    {
                        // PDFASearchable picks between a PDF/A conversion that runs OCR and a
                        // plain one. Both carry the trial text watermark, which is null for
                        // verified users.
                        if (this.processModel.PDFASearchable)
                        {
                            ToSearchablePdfAJobEnvelope searchablePdfAJobEnvelope = new ToSearchablePdfAJobEnvelope();
                            searchablePdfAJobEnvelope.OcrLanguage = this.processModel.OCRLanguage;
                            searchablePdfAJobEnvelope.ValidationMode = this.processModel.PDFACompliance;
                            if (this.processModel.OptimizeSize)
                            {
                                searchablePdfAJobEnvelope.OcrImageCompression = ImageCompression.Color;
                            }
                            else if (this.processModel.Gray)
                            {
                                searchablePdfAJobEnvelope.OcrImageCompression = ImageCompression.Gray;
                            }
                            else if (this.processModel.Mono)
                            {
                                searchablePdfAJobEnvelope.OcrImageCompression = ImageCompression.Monochrome;
                            }
                            else
                            {
                                searchablePdfAJobEnvelope.OcrImageCompression = ImageCompression.PreserveOriginal;
                            }
                            searchablePdfAJobEnvelope.TextWatermark = GetTrialTextWatermark();
                            jobEnvelope = searchablePdfAJobEnvelope;
                        }
                        else
                        {
                            ToPdfAJobEnvelope pdfAJobEnvelope = new ToPdfAJobEnvelope();
                            pdfAJobEnvelope.ValidationMode = this.processModel.PDFACompliance;
                            pdfAJobEnvelope.TextWatermark = GetTrialTextWatermark();
                            jobEnvelope = pdfAJobEnvelope;
                        }
                        break;
                    }
                case ProcessType.ExtractText:
                    {
                        ToTextJobEnvelope textJobEnvelope = new ToTextJobEnvelope();
                        textJobEnvelope.OcrLanguage = this.processModel.OCRLanguage;
                        // Here the same flag switches OCR: auto-detect when set, none when clear.
                        if (this.processModel.PDFASearchable)
                        {
                            textJobEnvelope.OcrMode = TextRecovery.AutoDetect;
                        }
                        else
                        {
                            textJobEnvelope.OcrMode = TextRecovery.None;
                        }
                        jobEnvelope = textJobEnvelope;
                        break;
                    }
                case ProcessType.ConvertToWord:
                    {
                        PdfToWordJobEnvelope pdfToWordJobEnvelope = new PdfToWordJobEnvelope();
                        pdfToWordJobEnvelope.OcrLanguage = this.processModel.OCRLanguage;
                        pdfToWordJobEnvelope.ReconstructionMode = this.processModel.ReconstructionMode;
                        // Null for verified users, as the constructor sets it.
                        pdfToWordJobEnvelope.ImageWatermarkPath = this.imageWatermarkPath;
                        if (this.processModel.PDFASearchable)
                        {
                            pdfToWordJobEnvelope.OcrMode = TextRecovery.AutoDetect;
                        }
                        else
                        {
                            pdfToWordJobEnvelope.OcrMode = TextRecovery.None;
                        }
                        jobEnvelope = pdfToWordJobEnvelope;
                        break;
                    }
            }
            // Every ProcessType value has a case above, so jobEnvelope has been set by this point.
            jobEnvelope.SourcePath = path;
            jobProcessor.SubmitJob(jobEnvelope);
            Logging.Instance.WriteLine("Submit Job\t" + jobEnvelope.Name + "\t" + path);
        }

        public void Run()
        {
            // Running is set before any job is submitted, so completion events already refresh the
            // form's run state.
            this.Running = true;
            Logging.Instance.WriteLine("Run Process\t" + processModel.Path);
            Logging.Instance.WriteLine("Option ProcessType\t" + processModel.ProcessType.ToString());
            Logging.Instance.WriteLine("Option PDFACompliance\t" + processModel.PDFACompliance.ToString());
            Logging.Instance.WriteLine("Option OptimizeSize\t" + processModel.OptimizeSize);
            Logging.Instance.WriteLine("Option PDFASearchable\t" + processModel.PDFASearchable);
            Logging.Instance.WriteLine("Option VerifyOnly\t" + processModel.VerifyOnly);
            Logging.Instance.WriteLine("Option OCRLanguage\t" + processModel.OCRLanguage);
            Logging.Instance.WriteLine("Option SourceFolder\t" + processModel.SourceFolder);
            Logging.Instance.WriteLine("Option OutputFolder\t" + processModel.OutputFolder);
            Logging.Instance.WriteLine("Option ErrorFolder\t" + processModel.ErrorFolder);
            // For example, JobTimeout 30 gives a TimeSpan of 30 minutes per worker job.
            jobProcessor.WorkerTimeOut = new TimeSpan(0, this.processModel.JobTimeout, 0);

            // Every file already present, in all subfolders, is submitted directly. Only files
            // created after the watcher starts go through theQueue.
            foreach (var theFile in Directory.GetFiles(processModel.SourceFolder, "*.*", System.IO.SearchOption.AllDirectories))
            {
                this.SubmitJob(theFile);
            }

            // A fresh queue drops any paths left from an earlier run. These static fields are
            // shared by all ProcessQueue instances.
            theQueue = new ConcurrentQueue<string>();

            // The watcher and timer of an earlier run are released.
            if (_fileWatcher != null)
            {
                _fileWatcher.Dispose();
            }
            if (queueTimer != null)
            {
                queueTimer.Close();
            }

            // Created is the one event subscribed, and watcher_Created queues each new path for
            // the timer.
            _fileWatcher = new FileSystemWatcher(processModel.SourceFolder);

            // Set a buffer equal to MS maximum of 64KB
            _fileWatcher.InternalBufferSize = 65536;

            // Include SubDirectories
            _fileWatcher.IncludeSubdirectories = true;

            // Only watch for file name changes
            _fileWatcher.NotifyFilter = System.IO.NotifyFilters.FileName;

            // Commence watching
            _fileWatcher.EnableRaisingEvents = true;

            // Watch for creation events
            _fileWatcher.Created += new FileSystemEventHandler(watcher_Created);
            // Drains theQueue once a second on a pool thread.
            queueTimer = new System.Timers.Timer();
            queueTimer.Elapsed += new ElapsedEventHandler(queueTimer_Elapsed);
            queueTimer.Interval = 1000;
            queueTimer.Enabled = true;

            // The label is set from the caller's thread, which is the UI thread when Run comes
            // from the Run button.
            form.labelFileWatcherStatus.Text = SharedResources.ProcessRunning;

            Logging.Instance.WriteLine(SharedResources.RunningProcess + "\t" + processModel.Path);
        }

        void queueTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Disabled first so that the next tick cannot re-enter a long drain. It is enabled
            // again only after the queue empties while Running.
            queueTimer.Enabled = false;
            while (!theQueue.IsEmpty)
            {
                if (Running)
                {
                    string theFile;
                    // TryDequeue leaves theFile null if the queue turned out empty, and the check
                    // below logs that case as an empty path.
                    theQueue.TryDequeue(out theFile);
                    if (!string.IsNullOrEmpty(theFile))
                    {
                        Logging.Instance.WriteLine("Queue timer processing: " + theFile);
                        // A failure is logged and the drain goes on, so the timer is enabled again.
                        try
                        {
                            // Waits in 500 ms steps until the file can be opened exclusively, or
                            // is gone. There is no upper bound, so a file that stays locked holds
                            // up the whole queue on this timer thread.
                            while (File.Exists(theFile) && !IsFileReady(theFile))
                            {
                                System.Threading.Thread.Sleep(500);
                            }
                            // Paths containing this marker text are waited on but never submitted,
                            // so such a file stays in the source folder.
                            if (!theFile.Contains("testfile42random424242.4242"))
                            {
                                // The attributes are reset to Normal before the job is submitted.
                                File.SetAttributes(theFile, System.IO.FileAttributes.Normal);
                                this.SubmitJob(theFile);
                                this.UpdateStatus();
                            }
                        }
                        catch (Exception ex)
                        {
                            Logging.Instance.WriteLine("Queue timer failed: " + theFile + "\t" + ex.Message);
                        }
                    }
                    else
                    {
                        Logging.Instance.WriteLine("Queue timer got empty path!");
                    }
                }
                else
                {
                    // When stopped mid-drain, the handler returns with the timer still disabled
                    // and the remaining paths left in the queue. The next Run replaces the queue.
                    return;
                }
            }
            queueTimer.Enabled = true;
        }

        public void Stop()
        {
            Logging.Instance.WriteLine(SharedResources.StoppingProcess + "\t" + processModel.Path);
            this.Running = false;
            // These lines dereference the static timer and watcher that Run creates. The form
            // calls Stop only while Running.
            queueTimer.Enabled = false;
            _fileWatcher.EnableRaisingEvents = false;
            // Delegates compare by target and method, so this removes the handler that Run added.
            _fileWatcher.Created -= new FileSystemEventHandler(watcher_Created);
            this.jobProcessor.ClearRemainingQueue();
            // Blocks the caller until the jobs already running have finished.
            this.jobProcessor.WaitTillComplete();
            form.labelFileWatcherStatus.Text = SharedResources.ProcessPaused;
            Logging.Instance.WriteLine(SharedResources.StoppedProcess + "\t" + processModel.Path);
        }

        #endregion

        /// <summary>
        /// Counts all files under the source folder, recursively, each time it is read. It returns
        /// 0 when the folder is unset or missing.
        /// </summary>
        public int Count
        {
            get
            {
                if (String.IsNullOrEmpty(processModel.SourceFolder))
                {
                    return 0;
                }
                else
                {
                    if (!Directory.Exists(processModel.SourceFolder))
                    {
                        return 0;
                    }
                    else
                    {
                        return Directory.GetFiles(processModel.SourceFolder, "*.*", System.IO.SearchOption.AllDirectories).Length;
                    }
                }
            }
        }

        /// <summary>
        /// Runs on a watcher thread. ConcurrentQueue lets it enqueue while the timer thread
        /// dequeues.
        /// </summary>
        private void watcher_Created(object sender, FileSystemEventArgs e)
        {
            theQueue.Enqueue(e.FullPath);
            Logging.Instance.WriteLine("New file detected: " + e.FullPath);
        }

        #endregion

        #region Data

        private ProcessModel processModel;
        private BelsaTra.App.Application app;

        private BatchMainForm form;
        private JobProcessor jobProcessor;

        // Re-entrancy guard to prevent status update getting into a loop
        private int inStatusUpdate;

        // Timer to update the job queue statistics
        private System.Timers.Timer updateTimer;

        // File watcher
        private static FileSystemWatcher _fileWatcher;
        /// <summary>
        /// Paths of newly created files, waiting for the queue timer to submit them.
        /// </summary>
        private static ConcurrentQueue<String> theQueue;
        private static System.Timers.Timer queueTimer;

        /// <summary>
        /// The path of the trial image watermark, or null once the user is verified.
        /// </summary>
        string imageWatermarkPath;

        #endregion
    }
}
