/*
 * Resolves per-user folder paths and decides whether a drive vendor string is virtual by matching
 * it against vendor names read from a text file in the application's base directory.
 * IsVirtualDriver calls GetPhysicalDriverVenderList on each call, so the file is reread every time
 * and nothing is cached between calls.
 */
using System;
using System.Collections.Generic;
using QuaneMex.Global;
using Microsoft.Win32;
using System.IO;
using System.Windows;

namespace QuaneMex.Global.Controls
{
	public class Utils
	{
		public static string REG_DDT_PATH = "Software\\QuavoTor\\QuavoTor SafeMedia";
        public static string REG_KEY_TEMPPATH = "TempPath";

        public static string GetAppDataPath()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\QuavoTor SafeMedia\\QuavoTor SafeMedia";
        }
        /// <summary>
        /// Get the folder for option files; the registry value TempPath overrides the default.
        /// </summary>
        public static string GetOptionTempFilePath()
        {
            // The default uses roaming ApplicationData, unlike GetAppDataPath, which uses
            // LocalApplicationData.
            string defaultPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\QuavoTor SafeMedia\\QuavoTor SafeMedia";
            string _sPath = string.Empty;
            try
            {
                RegistryKey reg = Registry.CurrentUser;
                using (RegistryKey rkProperties = reg.OpenSubKey(REG_DDT_PATH))
                {
                    if (rkProperties != null)
                    {
                        // The as-cast yields null for a non-string value such as a DWORD, so that
                        // case falls back to the default path.
                        _sPath = rkProperties.GetValue(REG_KEY_TEMPPATH) as string;
                    }
                }
            }
            catch (Exception)
            {
            }

            if (!string.IsNullOrEmpty(_sPath))
            {
                defaultPath = _sPath;
            }
            return defaultPath;
        }

        public static bool IsVirtualDriver(string deviceVender)
        {
            List<string> lstDPV = GetPhysicalDriverVenderList();
            if (lstDPV != null)
            {
                foreach (string s in lstDPV)
                {
                    // Substring match; it ignores case because the list entries are uppercased.
                    // For example, "xyz dvd" becomes "XYZ DVD", which contains the entry "XYZ", so
                    // the method returns false.
                    if (deviceVender.ToUpper().Contains(s))
                    {
                        return false;
                    }
                }

                // No entry matched, so the drive counts as virtual; with a missing or empty config
                // file, every vendor ends up here.
                return true;
            }
            return false;
        }
		/// <summary>
        /// Get all known device name that support physical driver.
		/// </summary>
		public static List<string> GetPhysicalDriverVenderList()
		{
			List<string> lst = new List<string>();
			if (lst.Count == 0)
			{
				string filepath = AppDomain.CurrentDomain.BaseDirectory +
				                  "DriveVenderConfig.txt";
				// A read error is swallowed and returns the lines collected so far.
				try
				{
					if (File.Exists(filepath))
					{
						using (System.IO.StreamReader sr = new System.IO.StreamReader(filepath))
						{
							string line;
							while ((line = sr.ReadLine()) != null)
							{
								// Entries are trimmed and uppercased; blank lines and duplicates
								// are skipped.
								line = line.Trim().ToUpper();
								if (line.Length > 0 && !lst.Contains(line))
								{
									lst.Add(line);
								}
							}
						}
					}
				}
				catch (Exception)
				{
				}
			}
			return lst;
		}
    }

}
