/*
 * Checks that a ProcessModel survives Save and Load and that a saved process file passed to Start
 * is opened and run. Save writes to the model's Path, and Load reads the file back and normalises
 * the image options.
 */
using System;
using System.IO;
using System.Reflection;
using BelsaTra.App;
using BelsaTra.Program;
using SolidFramework.Converters.Plumbing;
using SolidFramework.Plumbing;
using Xunit;

namespace BelsaTra.Tests
{
    public class ProcessFileTests
    {
        [Fact]
        public void Save_then_Load_keeps_every_option()
        {
            // GetTempFileName creates an empty file, which Save then overwrites.
            string path = Path.GetTempFileName();
            // Modified starts out true so the test can check that Save clears it.
            ProcessModel saved = new ProcessModel
            {
                Path = path, ProcessType = ProcessType.ConvertToWord, SourceFolder = "in", OutputFolder = "out",
                ErrorFolder = "err", PDFASearchable = false, OptimizeSize = false, PreserveScannedImages = false,
                Gray = true, Mono = false, OCRLanguage = "de", ReconstructionMode = ReconstructionMode.Flowing,
                PDFACompliance = ValidationMode.PdfA_2U, VerifyOnly = true, JobTimeout = 7, Modified = true
            };
            saved.Save();
            ProcessModel loaded = ProcessModel.Load(path);
            File.Delete(path);
            // Every public property is compared by reflection, so an option that Save or Load
            // drops fails here.
            foreach (PropertyInfo option in typeof(ProcessModel).GetProperties())
            {
                Assert.Equal(option.GetValue(saved), option.GetValue(loaded));
            }
            Assert.False(saved.Modified);
            // A model loaded from a file has a path and so is not Untitled.
            Assert.False(loaded.Untitled);
            Assert.Equal(path, loaded.Path);
        }

        [Fact]
        public void Load_turns_PreserveScannedImages_on_when_no_image_option_is()
        {
            string path = Path.GetTempFileName();
            // All four image options are false and every other element is missing, yet Load still
            // succeeds.
            File.WriteAllText(path, "<ProcessModel><OptimizeSize>false</OptimizeSize><PreserveScannedImages>false</PreserveScannedImages>" +
                "<Gray>false</Gray><Mono>false</Mono></ProcessModel>");
            ProcessModel loaded = ProcessModel.Load(path);
            File.Delete(path);
            // Load turns PreserveScannedImages on so that at least one image option holds.
            Assert.True(loaded.PreserveScannedImages);
        }

        [Fact]
        public void A_process_file_named_on_the_command_line_opens_and_runs()
        {
            using (MainWindow window = new MainWindow())
            {
                string path = Path.Combine(window.Folder, "run.sdam");
                new ProcessModel
                {
                    Path = path, ProcessType = ProcessType.ExtractText, SourceFolder = window.Source(string.Empty),
                    OutputFolder = window.Output(string.Empty), ErrorFolder = window.Error(string.Empty)
                }.Save();
                MainWindow.WritePdf(window.Source("hello.pdf"), "Hello batch");
                try
                {
                    window.Start(path);
                }
                finally
                {
                    // IsActive and AutoExec are static and outlive this test, so they are cleared
                    // whether Start returns or throws.
                    MacroEngine.IsActive = false;
                    MacroEngine.AutoExec = null;
                }
                MainWindow.WaitFor(() => File.Exists(window.Output("hello.txt")));
                // The form takes the file's Path, and the folder text box shows the saved source
                // folder.
                Assert.Equal(path, window.Get(() => window.Form.processModel.Path));
                Assert.Equal(window.Source(string.Empty), window.Get(() => window.Form.textBoxSourceFolder.Text));
            }
        }
    }
}
