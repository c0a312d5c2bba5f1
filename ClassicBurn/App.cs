/*
 * Starts the WPF app as a single instance. It first opens a connection to a filter driver's
 * communication port, then takes a named system mutex; a second launch finds the mutex owned,
 * brings the running instance's window forward and exits. The first launch also exits unless its
 * first argument is an accepted mode, and only then are the current UI culture's strings loaded
 * before base startup builds the UI.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;

namespace ClassicQuaneMex
{
    public partial class App : Application
    {
        /// <summary>
        /// Kept in a field for the app's lifetime so the named mutex stays owned.
        /// </summary>
        private Mutex mutex;
        /// <summary>
        /// ShowWindow command that restores a minimized window.
        /// </summary>
        private const int SW_RESTORE = 9;

        [DllImport("fltlib")]
        public static extern int FilterConnectCommunicationPort(
            [MarshalAs(UnmanagedType.LPWStr)] string portName,
            uint options,
            IntPtr context,
            uint sizeOfContext,
            IntPtr securityAttributes,
            IntPtr portPtr);

        /// <summary>
        /// Add this process to the driver's client list.
        /// </summary>
        private void AddToDriverClientList()
        {
            // Receives the port handle that the API writes through its last argument.
            IntPtr pPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(IntPtr)));
            string portName = @"\RSBFilterPort";
            FilterConnectCommunicationPort(portName, 0x0, IntPtr.Zero, 0, IntPtr.Zero, pPtr);
        }

        private void LoadStrings(string Culture)
        {
            List<ResourceDictionary> dictList = new List<ResourceDictionary>();
            foreach (ResourceDictionary dictionary in Application.Current.Resources.MergedDictionaries)
            {
                dictList.Add(dictionary);
            }

            string requestedCulture = string.Format("Resources\\Strings\\{0}.xaml", Culture);
            // Matches the source string exactly, e.g. culture de-DE looks for
            // Resources\Strings\de-DE.xaml; with no match it falls back to en-US, and if that is
            // missing too nothing changes.
            ResourceDictionary resourceDictionary = dictList.FirstOrDefault(d => d.Source.OriginalString.Equals(requestedCulture));
            if (resourceDictionary == null)
            {
                //Use default culture
                requestedCulture = "Resources\\Strings\\en-US.xaml";
                resourceDictionary = dictList.FirstOrDefault(d => d.Source.OriginalString.Equals(requestedCulture));
            }

            if (resourceDictionary != null)
            {
                // Re-adding moves the dictionary to the end of the list, and WPF searches merged
                // dictionaries from last to first, so its strings win over the same keys
                // elsewhere.
                Application.Current.Resources.MergedDictionaries.Remove(resourceDictionary);
                Application.Current.Resources.MergedDictionaries.Add(resourceDictionary);
            }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // Runs before the mutex check, so a second instance also connects before it exits.
            this.AddToDriverClientList();

            //Check if startup mode is allowed before application initialized,
            //Use a process mutex to check if another QuaneMex process is running.
            bool mutexWasAcquired = false;
            mutex = new Mutex(true, @"ClassicQuaneMex_App", out mutexWasAcquired);

            if (!mutexWasAcquired)
            {
                SetAlreadyRunningRbForeground();
                Environment.Exit(0);
            }
            else if (!IsLaunchModeAllowed())
            {
                Environment.Exit(0);
            }
            
            base.OnStartup(e);
        }

        private bool IsLaunchModeAllowed()
        {
            string[] commandLine = System.Environment.GetCommandLineArgs();
            // Element 0 is the program path, so this tests the first real argument, matched
            // exactly and case-sensitively.
            if (commandLine.Length >= 2)
            {
                if (commandLine[1] == "/STARTMENU" || commandLine[1] == "/EditFileList" || commandLine[1] == "/EditFileList2")
                {
                    this.LoadStrings(CultureInfo.CurrentUICulture.Name);
                    return true;
                }
            }
            return false;
        }

        private static void SetAlreadyRunningRbForeground()
        {
            System.Diagnostics.Process[] processes = System.Diagnostics.Process.GetProcessesByName(System.Diagnostics.Process.GetCurrentProcess().ProcessName);
            foreach (System.Diagnostics.Process p in processes)
            {
                // The first other process with the same name is restored if minimized and brought
                // forward; any further matches are not touched.
                if (p.Id != System.Diagnostics.Process.GetCurrentProcess().Id)
                {
                    IntPtr proRBurnWin = p.MainWindowHandle;
                    if (QuaneMex.Windows.Interop.Win32.IsIconic(proRBurnWin))
                    {
                        QuaneMex.Windows.Interop.Win32.ShowWindow(proRBurnWin, SW_RESTORE);
                    }
                    QuaneMex.Windows.Interop.Win32.SetForegroundWindow(proRBurnWin);
                    return;
                }
            }
        }
    }
}
