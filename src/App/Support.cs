/*
 * Builds the support window: a read-only, scrolling text box filled with this installation's
 * details and a Close button docked beneath it. The constructor only lays out the controls, so the
 * box stays empty until ShowSupport is called. ShowSupport puts together the product name,
 * assembly version, the engine's application name, licence state, user folder, log path and the
 * log's last lines. The text is read once per call, so a log that grows later shows only after
 * another call.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace BelsaTra.App
{
    /// <summary>
    /// The support window: what support needs to know of this installation.
    /// </summary>
    public class Support : Form
    {
        #region Constructors

        /// <param name="standalone">True when the window runs on its own, from "/H".</param>
        public Support(ref Application app, bool standalone, Capabilities capabilities)
        {
            // Both objects are only stored here and read later by ShowSupport.
            this.app = app;
            this.capabilities = capabilities;
            this.textBoxSupport = new TextBox();
            this.textBoxSupport.Multiline = true;
            this.textBoxSupport.ReadOnly = true;
            this.textBoxSupport.ScrollBars = ScrollBars.Both;
            this.textBoxSupport.Dock = DockStyle.Fill;
            Button buttonClose = new Button();
            buttonClose.Text = "Close";
            buttonClose.Dock = DockStyle.Bottom;
            buttonClose.Click += (sender, e) => this.Close();
            this.Controls.Add(this.textBoxSupport);
            this.Controls.Add(buttonClose);
            this.ClientSize = new System.Drawing.Size(640, 420);
            // A standalone window gets a taskbar button of its own; otherwise it has none.
            this.ShowInTaskbar = standalone;
            this.Text = app.ProductName + " Support";
        }

        #endregion

        #region Methods

        public void ShowSupport()
        {
            // The path comes from the Logging singleton, which builds it from
            // Application.Instance, not from the app passed in.
            string logPath = Logging.Instance.LogPath;
            StringBuilder text = new StringBuilder();
            text.AppendLine("Product: " + this.app.ProductName);
            text.AppendLine("Version: " + typeof(Support).Assembly.GetName().Version);
            text.AppendLine("Application: " + this.capabilities.SolidApplication);
            // The licensing is asked again on each call; false shows as Trial.
            text.AppendLine("Licence: " + (this.app.VerifyUser() ? "Licensed" : "Trial"));
            // Reading UserPath creates the folder if it is missing.
            text.AppendLine("User folder: " + this.app.UserPath);
            text.AppendLine("Log file: " + logPath);
            text.AppendLine("Last log lines:");
            if (File.Exists(logPath))
            {
                // Reversing, taking 20 and reversing back keeps the last 20 lines in file order. A
                // 5-line log shows all 5 lines; a missing log leaves only the heading.
                foreach (string line in File.ReadAllLines(logPath).Reverse().Take(20).Reverse())
                {
                    text.AppendLine(line);
                }
            }
            this.textBoxSupport.Text = text.ToString();
        }

        #endregion

        #region Data

        private Application app;
        private Capabilities capabilities;
        internal TextBox textBoxSupport;

        #endregion
    }
}
