// Stand-in for the Windows 7 taskbar integration library (Windows7.DesktopIntegration.dll),
// which shows a progress bar's value on the window's taskbar button. The taskbar belongs to
// the Windows shell, which these machines don't have, so there is nothing to set here.
namespace Windows7.DesktopIntegration.WindowsForms
{
    using System.Windows.Forms;

    public static class WindowsFormsExtensions
    {
        /// <summary>
        /// Empty here; the library shows the value on the taskbar button.
        /// </summary>
        public static void SetTaskbarProgress(ProgressBar progressBar)
        {
        }
    }
}
