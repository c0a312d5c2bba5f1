/*
 * Static helpers for the file-list code: measuring and cleaning file names, formatting sizes,
 * loading icons, building the application data and temp paths, and reading a drive's file-name
 * limit from the current user's registry. GetAppDataPath is the base under which FileListDataMgr
 * keeps its jobdata folder and JobGenerator writes job files. Both registry readers swallow any
 * error and fall back to a default.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using QuaneMex.Windows.Interop;
using System.IO;
using Microsoft.Win32;


namespace QuaneMex.DataSourceFactory
{
    class Util
    {
        /// <summary>
        /// Frees the icon handle that SHGetFileInfo returns, once WPF has made its own bitmap from
        /// it.
        /// </summary>
        [DllImport("user32.dll")]
        public extern static bool DestroyIcon(IntPtr hIcon);

        public static int FILE_NAME_LENGTH_DISC_DEFAULT = 106;
        public static int FILE_NAME_LENGTH_DISC_ISO_JOLIET_UDF = 106;
        public static int FILE_NAME_LENGTH_DISC_ISOLEVEL2_OR_OTHERS = 212;

        public static RegistryKey baseRegistry = Registry.CurrentUser;


        /// <summary>
        /// Subkey under HKEY_CURRENT_USER read by GetOptionTempFilePath and GetFileNameMaxLength;
        /// the drive setting name gets the drive letter appended.
        /// </summary>
        public static string REG_DDT_PATH = @"Software\QuavoTor\QuavoTor SafeMedia";
        public static string REG_KEY_TEMPPATH = "TempPath";
        public static string REG_KEY_DRIVESETTING = "DriverRecordSettings";


        /// <summary>
        /// Get File NameLength for ACB
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static int getFileNameLength(string fileName)
        {
            // If any character is above 255, the whole length is halved, rounding down: "abc"
            // gives 3, while a five-character name with one such character gives 5 >> 1 = 2.
            int fileNameLength = fileName.Length;
            bool doubleByteCharSet = false;
            for (int index = 0; index < fileNameLength; index++)
            {
                if (fileName[index] > 255)
                {
                    doubleByteCharSet = true;
                    break;
                }
            }
            return doubleByteCharSet == true ? fileNameLength >> 1 : fileNameLength;
        }

        /// <summary>
        /// Remove illegal character from source file/folder name.
        /// </summary>
        /// <param name="instring"></param>
        /// <returns></returns>
        public static string TrimBadFileNameChars(string instring)
        {
            // Every occurrence of each invalid character is removed, e.g. a:b?.txt becomes ab.txt
            // on Windows.
            char[] badChars = Path.GetInvalidFileNameChars();
            foreach (char ch in badChars)
            {
                instring = instring.Replace(string.Format("{0}", ch), "");
            }
            return instring;
        }



        public static string BytesToStringFormat(double byteCount)
        {
            string[] fileSizes = { "B", "KB" };
            int order = 0;
            // Only B and KB exist, so at most one division is done, and only from 10000 bytes up:
            // 9999 gives "9,999 B" and 10240 gives "10 KB".
            while (byteCount >= 10000 && order + 1 < fileSizes.Length)
            {
                order++;
                byteCount = byteCount / 1024;
            }
            // <format-template>の文字列を組み合わせて返す
            String result = string.Format("{0:#,###} {1}", byteCount, fileSizes[order]);
            // The #,### format prints zero as empty text, so a zero count would read " B"; the
            // prefix makes it "0 B".
            if (byteCount == 0)
            {
                result = "0" + result;
            }
            return result;
        }


        /// <summary>
        /// Get Icon as URi
        /// </summary>
        /// <param name="strUri"> String of Uri</param>
        /// <param name="changeSize"> If change to image size 16*16</param>
        /// <returns>Bitmap Source</returns>
        public static BitmapImage GetBitmapImageAsUri(String strUri, bool changeSize)
        {
            BitmapImage bi = new BitmapImage();

            bi.BeginInit();
            // OnLoad reads the whole image at EndInit, so the source is not held open afterwards;
            // the decode size, when set, must be given before EndInit.
            bi.CacheOption = BitmapCacheOption.OnLoad;
            if (changeSize)
            {
                bi.DecodePixelWidth = 16;
                bi.DecodePixelHeight = 16;
            }
            bi.UriSource = new Uri(strUri);
            bi.EndInit();

            return bi;
        }

        /// <summary>
        /// Get Icon as file full name.
        /// </summary>
        /// <param name="fileFullName">File full name</param>
        /// <returns> Icon image source</returns>
        public static BitmapSource GetBitmapSourceAsFileFullName(string fileFullName)
        {
            SHFILEINFO shInfo = new SHFILEINFO();
            BitmapSource iconSource = null;

            // Returns null when the shell finds no icon; otherwise the handle is copied into a
            // BitmapSource and then destroyed, since the copy no longer needs it.
            if (Win32.SHGetFileInfo(fileFullName, 0, out shInfo, (uint)Marshal.SizeOf(shInfo), Win32.SHGFI.SHGFI_ICON) != 0)
            {
                if (shInfo.hIcon != IntPtr.Zero)
                {
                    iconSource = Imaging.CreateBitmapSourceFromHIcon(
                         shInfo.hIcon,
                         Int32Rect.Empty,
                         BitmapSizeOptions.FromEmptyOptions());

                    DestroyIcon(shInfo.hIcon);
                }
            }
            return iconSource;
        }

        /// <summary>
        /// 一時ファイルフォルダ取得
        /// </summary>
        /// <returns></returns>
        public static string GetAppDataPath()
        {
            // Lies under the local application data folder with no trailing separator; callers
            // append their own.
            return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\WinZip SafeMedia\QuavoTor SafeMedia";
        }

        /// <summary>
        /// 一時ファイルフォルダ
        /// </summary>
        /// <returns></returns>
        public static string GetOptionTempFilePath()
        {
            //アプリケーションの一時フォルダーを取得する
            string filePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\WinZip SafeMedia\QuavoTor SafeMedia";

            //Option
            string optionTempFilePath = string.Empty;
            try
            {
                //Get initial 'HKCU' key
                RegistryKey key = Registry.CurrentUser;
                //System settings Path
                using (RegistryKey ddtSettingKey = key.OpenSubKey(REG_DDT_PATH))
                {
                    //Open
                    if (ddtSettingKey != null)
                    {
                        //Option
                        optionTempFilePath = ddtSettingKey.GetValue(REG_KEY_TEMPPATH) as string;
                    }
                }
            }
            catch (Exception)
            {
            }

            //Option
            if (!string.IsNullOrEmpty(optionTempFilePath))
            {
                filePath = optionTempFilePath;
            }

            return filePath;
        }

        /// <summary>
        /// Returns the default limit unless the drive's setting is a string with a digit 0, 1 or 2
        /// just before its last comma.
        /// </summary>
        public static int GetFileNameMaxLength(string drivePath)
        {
            int fileNameMaxLength = Util.FILE_NAME_LENGTH_DISC_DEFAULT;

            string driveSettingDataString = string.Empty;

            //Get system settings
            try
            {
                //Get initial 'HKCU' swhich user path
                RegistryKey key = Registry.CurrentUser;
                //System settings Path
                using (RegistryKey ddtSettingKey = key.OpenSubKey(REG_DDT_PATH))
                {
                    //Open
                    if (ddtSettingKey != null)
                    {
                        //Key
                        string strKey = REG_KEY_DRIVESETTING + drivePath[0];
                        // The value name is the setting prefix plus the first character of
                        // drivePath, e.g. drive E reads DriverRecordSettingsE; an empty drivePath
                        // throws inside the try and leaves the default.
                        driveSettingDataString = ddtSettingKey.GetValue(strKey) as string;
                    }
                }
            }
            catch (Exception)
            {
            }

            if (!string.IsNullOrEmpty(driveSettingDataString))
            {
                // Example: the value "x,2,y" has its last comma at 3, so nPos is 2 and mode is 2,
                // giving FILE_NAME_LENGTH_DISC_ISOLEVEL2_OR_OTHERS; with no comma nPos is -2 and
                // the default stays. Modes 0 and 1 give the same value as the default.
                int nPos = driveSettingDataString.LastIndexOf(",") - 1;
                if (nPos >= 0 && nPos < driveSettingDataString.Length)
                {
                    int mode = driveSettingDataString[nPos] - '0';
                    if (mode == 0 || mode == 1)
                    {
                        fileNameMaxLength = Util.FILE_NAME_LENGTH_DISC_ISO_JOLIET_UDF;
                    }
                    else if (mode == 2)
                    {
                        fileNameMaxLength = Util.FILE_NAME_LENGTH_DISC_ISOLEVEL2_OR_OTHERS;
                    }                
                }
            }
            return fileNameMaxLength;
        }
    }
}
