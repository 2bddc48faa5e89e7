/*
 * Writes a unique line to the shared log, then builds the support text for the Application
 * singleton. It checks that the text shows the product, the trial licence, the user folder, the
 * log path and that line.
 */
using System;
using BelsaTra.App;
using Xunit;

namespace BelsaTra.Tests
{
    public class SupportTests
    {
        [Fact]
        public void ShowSupport_shows_the_product_the_trial_licence_state_the_user_folder_and_the_log()
        {
            // The Guid makes the line unique, so a match can only come from this write.
            string line = "Support test " + Guid.NewGuid();
            Logging.Instance.WriteLine(line);
            BelsaTra.App.Application app = BelsaTra.App.Application.Instance;
            using (Support support = new Support(ref app, true, new Capabilities()))
            {
                support.ShowSupport();
                string text = support.textBoxSupport.Text;
                Assert.Contains("Product: BelsaTra Batch", text);
                Assert.Contains("Licence: Trial", text);
                Assert.Contains("User folder: " + app.UserPath, text);
                Assert.Contains("Log file: " + Logging.Instance.LogPath, text);
                Assert.Contains(line, text);
            }
        }
    }
}
