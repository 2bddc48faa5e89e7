using System;
using System.Globalization;
using System.IO;
using System.Threading;

using SolidFramework.Licensing;

namespace BelsaTra.App
{
    public class Application
    {
        #region Properties

        public static Application Instance { get; } = new Application();

        public string ProductName
        {
            get { return "BelsaTra Batch"; }
        }

        /// <summary>
        /// The per-user folder, made on first use.
        /// </summary>
        public string UserPath
        {
            get
            {
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelsaTra");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        #endregion

        #region Methods

        public void SetupApplicationLanguage()
        {
            Thread.CurrentThread.CurrentUICulture = CultureInfo.InstalledUICulture;
        }

        /// <summary>
        /// The licence check: true only when the engine's licensing accepts this user.
        /// </summary>
        public bool VerifyUser()
        {
            return License.Verify(Environment.UserName);
        }

        #endregion
    }
}
