/*
 * Sets process-wide WinForms rendering defaults; Initialize must run before any window is created,
 * since SetCompatibleTextRenderingDefault throws afterwards.
 */
using System.Windows.Forms;

namespace VelmeNo
{
    internal static class ApplicationConfiguration
    {
        /// <summary>
        ///  Initializes the application configuration.
        /// </summary>
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }
}
