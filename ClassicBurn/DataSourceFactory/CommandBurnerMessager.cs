using System;
using QuaneMex.Windows.Interop;

namespace ClassicQuaneMex.DataSourceFactory
{
    /// <summary>
    /// Hands jobs to the burner: the job file goes where the burner reads its jobs (JobGenerator), then the burner's
    /// windows are told, by the message they listen to, which drive the job is for (wParam, 0 = A) and how many copies
    /// (lParam).
    /// </summary>
    public class CommandBurnerMessager
    {
        private const int HWND_BROADCAST = 0xFFFF;

        /// <summary>Burns the saved file list (null when nothing was saved) copyNumber times.</summary>
        public void SendNormalBurnCommand(string deviceLetter, int copyNumber, string fileListXml)
        {
            CommandBurnerJob job = new CommandBurnerJob { TYPE = "burn", SOURCE = fileListXml, BurnNumber = copyNumber };
            new JobGenerator().generateJob(job);
            // The job file is written before the broadcast, so it already exists when the burner
            // is told. SendMessageID must already have been registered by MainWindow. 'e' or 'E'
            // gives wParam 4, and deviceLetter must not be empty.
            Win32.SendNotifyMessage((IntPtr)HWND_BROADCAST, MainWindow.SendMessageID, (IntPtr)(char.ToUpperInvariant(deviceLetter[0]) - 'A'), (IntPtr)copyNumber);
        }
    }
}
