using System.Drawing;
using System.Windows.Forms;

namespace BelsaTra.Program
{
    partial class BatchMainForm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.menuStrip = new MenuStrip();
            this.fileToolStripMenuItem = new ToolStripMenuItem("&File");
            this.panelOptions = new Panel();
            this.comboBoxProcessType = new ComboBox();
            this.textBoxSourceFolder = new TextBox();
            this.textBoxOutputFolder = new TextBox();
            this.textBoxErrorFolder = new TextBox();
            this.comboBoxOcrLanguage = new ComboBox();
            this.comboBoxPdfACompliance = new ComboBox();
            this.comboBoxReconstructionMode = new ComboBox();
            this.checkBoxPDFASearchable = new CheckBox();
            this.checkBoxVerifyOnly = new CheckBox();
            this.groupBoxImages = new GroupBox();
            this.radioButtonOptimizeSize = new RadioButton();
            this.radioButtonPreserveScannedImages = new RadioButton();
            this.radioButtonGray = new RadioButton();
            this.radioButtonMono = new RadioButton();
            this.numericUpDownJobTimeout = new NumericUpDown();
            this.buttonRun = new Button();
            this.buttonStop = new Button();
            this.buttonResetStatistics = new Button();
            this.labelFileWatcherStatus = new Label();
            this.labelQueueCount = new Label();
            this.QueueLengthField = new Label();
            this.listViewStatistics = new ListView();
            this.StatsGraph = new StatsGraph();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownJobTimeout)).BeginInit();
            this.SuspendLayout();
            //
            // menuStrip
            //
            this.menuStrip.Items.Add(this.fileToolStripMenuItem);
            this.fileToolStripMenuItem.DropDownItems.Add("&New", null, this.newToolStripMenuItem_Click);
            this.fileToolStripMenuItem.DropDownItems.Add("&Open...", null, this.openToolStripMenuItem_Click);
            this.fileToolStripMenuItem.DropDownItems.Add("&Save", null, this.saveToolStripMenuItem_Click);
            this.fileToolStripMenuItem.DropDownItems.Add("Save &As...", null, this.saveAsToolStripMenuItem_Click);
            this.fileToolStripMenuItem.DropDownItems.Add(new ToolStripSeparator());
            this.fileToolStripMenuItem.DropDownItems.Add("E&xit", null, this.exitToolStripMenuItem_Click);
            //
            // panelOptions: a label and a control a row
            //
            this.panelOptions.Bounds = new Rectangle(0, 27, 640, 360);
            this.AddOption("Process type:", this.comboBoxProcessType, 0);
            this.AddOption("Source folder:", this.textBoxSourceFolder, 1);
            this.AddOption("Output folder:", this.textBoxOutputFolder, 2);
            this.AddOption("Error folder:", this.textBoxErrorFolder, 3);
            this.AddOption("OCR language:", this.comboBoxOcrLanguage, 4);
            this.AddOption("PDF/A compliance:", this.comboBoxPdfACompliance, 5);
            this.AddOption("Reconstruction mode:", this.comboBoxReconstructionMode, 6);
            this.AddOption("Job time-out (minutes):", this.numericUpDownJobTimeout, 10);
            this.checkBoxPDFASearchable.Bounds = new Rectangle(12, 218, 250, 24);
            this.checkBoxPDFASearchable.Text = "Searchable (OCR)";
            this.checkBoxPDFASearchable.CheckedChanged += new System.EventHandler(this.Option_Changed);
            this.checkBoxVerifyOnly.Bounds = new Rectangle(270, 218, 250, 24);
            this.checkBoxVerifyOnly.Text = "Verify only";
            this.checkBoxVerifyOnly.CheckedChanged += new System.EventHandler(this.Option_Changed);
            this.groupBoxImages.Bounds = new Rectangle(12, 248, 612, 50);
            this.groupBoxImages.Text = "Images";
            this.AddImageOption(this.radioButtonOptimizeSize, "Optimize size", 10);
            this.AddImageOption(this.radioButtonPreserveScannedImages, "Preserve scanned images", 150);
            this.AddImageOption(this.radioButtonGray, "Gray", 360);
            this.AddImageOption(this.radioButtonMono, "Monochrome", 480);
            this.numericUpDownJobTimeout.Maximum = new decimal(new int[] { 1440, 0, 0, 0 });
            this.numericUpDownJobTimeout.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.numericUpDownJobTimeout.Width = 80;
            this.numericUpDownJobTimeout.Value = new decimal(new int[] { 30, 0, 0, 0 });
            this.numericUpDownJobTimeout.ValueChanged += new System.EventHandler(this.Option_Changed);
            this.panelOptions.Controls.AddRange(new Control[] { this.checkBoxPDFASearchable, this.checkBoxVerifyOnly, this.groupBoxImages });
            //
            // Run, statistics
            //
            this.buttonRun.Bounds = new Rectangle(12, 395, 80, 26);
            this.buttonRun.Text = "Run";
            this.buttonRun.Click += new System.EventHandler(this.buttonRun_Click);
            this.buttonStop.Bounds = new Rectangle(100, 395, 80, 26);
            this.buttonStop.Text = "Stop";
            this.buttonStop.Click += new System.EventHandler(this.buttonStop_Click);
            this.buttonResetStatistics.Bounds = new Rectangle(188, 395, 130, 26);
            this.buttonResetStatistics.Text = "Reset statistics";
            this.buttonResetStatistics.Click += new System.EventHandler(this.buttonResetStatistics_Click);
            this.labelFileWatcherStatus.Bounds = new Rectangle(330, 400, 294, 20);
            this.labelQueueCount.Bounds = new Rectangle(12, 430, 612, 20);
            this.QueueLengthField.Bounds = new Rectangle(12, 452, 612, 20);
            this.listViewStatistics.Bounds = new Rectangle(12, 478, 300, 120);
            this.listViewStatistics.View = View.Details;
            this.listViewStatistics.Columns.Add("File", 180);
            this.listViewStatistics.Columns.Add("Time", 100);
            this.StatsGraph.Bounds = new Rectangle(324, 478, 300, 120);
            //
            // BatchMainForm
            //
            this.ClientSize = new Size(640, 610);
            this.Controls.AddRange(new Control[] {
                this.panelOptions, this.buttonRun, this.buttonStop, this.buttonResetStatistics, this.labelFileWatcherStatus,
                this.labelQueueCount, this.QueueLengthField, this.listViewStatistics, this.StatsGraph, this.menuStrip });
            this.MainMenuStrip = this.menuStrip;
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Load += new System.EventHandler(this.BatchMainForm_Load);
            this.FormClosing += new FormClosingEventHandler(this.BatchMainForm_FormClosing);
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownJobTimeout)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Puts a labelled option control in its row of the options panel. A folder's text box
        /// gets a browse button beside it.
        /// </summary>
        private void AddOption(string label, Control control, int row)
        {
            int top = 8 + 30 * row;
            this.panelOptions.Controls.Add(new Label { Text = label, Bounds = new Rectangle(12, top + 3, 150, 20) });
            control.Location = new Point(170, top);
            control.Width = 220;
            ComboBox comboBox = control as ComboBox;
            if (comboBox != null)
            {
                comboBox.DropDownStyle = ComboBoxStyle.DropDownList;
                comboBox.SelectedIndexChanged += new System.EventHandler(this.Option_Changed);
            }
            else if (control is TextBox)
            {
                control.Width = 410;
                control.TextChanged += new System.EventHandler(this.Option_Changed);
                Button button = new Button { Text = "...", Tag = control, Bounds = new Rectangle(588, top - 2, 36, 24) };
                button.Click += new System.EventHandler(this.buttonFolder_Click);
                this.panelOptions.Controls.Add(button);
            }
            this.panelOptions.Controls.Add(control);
        }

        private void AddImageOption(RadioButton radioButton, string text, int left)
        {
            radioButton.Text = text;
            radioButton.AutoSize = true;
            radioButton.Location = new Point(left, 20);
            radioButton.CheckedChanged += new System.EventHandler(this.Option_Changed);
            this.groupBoxImages.Controls.Add(radioButton);
        }

        #endregion

        private MenuStrip menuStrip;
        private ToolStripMenuItem fileToolStripMenuItem;
        private Panel panelOptions;
        internal ComboBox comboBoxProcessType;
        internal TextBox textBoxSourceFolder;
        internal TextBox textBoxOutputFolder;
        internal TextBox textBoxErrorFolder;
        internal ComboBox comboBoxOcrLanguage;
        internal ComboBox comboBoxPdfACompliance;
        internal ComboBox comboBoxReconstructionMode;
        internal CheckBox checkBoxPDFASearchable;
        internal CheckBox checkBoxVerifyOnly;
        private GroupBox groupBoxImages;
        internal RadioButton radioButtonOptimizeSize;
        internal RadioButton radioButtonPreserveScannedImages;
        internal RadioButton radioButtonGray;
        internal RadioButton radioButtonMono;
        internal NumericUpDown numericUpDownJobTimeout;
        internal Button buttonRun;
        internal Button buttonStop;
        internal Button buttonResetStatistics;
        internal Label labelFileWatcherStatus;
        internal Label labelQueueCount;
        internal Label QueueLengthField;
        internal ListView listViewStatistics;
        internal StatsGraph StatsGraph;
    }
}
