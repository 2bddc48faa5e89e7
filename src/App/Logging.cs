using System;
using System.IO;

namespace BelsaTra.App
{
    public class Logging
    {
        #region Properties

        public static Logging Instance { get; } = new Logging();

        public string LogPath { get; } = Path.Combine(Application.Instance.UserPath, "BelsaTra.log");

        #endregion

        #region Methods

        /// <summary>
        /// Watcher, timer and worker threads all write, so the append is locked.
        /// </summary>
        public void WriteLine(string text)
        {
            lock (this)
            {
                File.AppendAllText(this.LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\t" + text + Environment.NewLine);
            }
        }

        #endregion
    }
}
