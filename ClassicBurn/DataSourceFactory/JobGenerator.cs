/*
 * Writes burner job files into the application data folder, which the constructor creates if it is
 * missing. generateJob picks a unique name from the job type and the current time, removes any
 * file of that name, and for burn jobs copies the source list to a backup and points the job at
 * it. It then writes the job's fields as a small XML document. generateDiscToGIFileName returns a
 * name built the same way with the "gi" prefix and ".gi" extension, without creating the file.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Security;

namespace ClassicQuaneMex.DataSourceFactory
{
    class JobGenerator
    {
        private string quaneMexFolder;
        public JobGenerator()
        {
            quaneMexFolder = QuaneMex.DataSourceFactory.Util.GetAppDataPath();
            DirectoryInfo dirInfo = new DirectoryInfo(quaneMexFolder);
            // if the directory does not exsit, create it
            if (!dirInfo.Exists)
            {
                dirInfo.Create();
            }
        }

        public string generateDiscToGIFileName()
        {
            return generateFileName("gi", ".gi");            
        }

        public string generateJob(CommandBurnerJob job)
        {
            string filename = generateFileName(job.TYPE, ".xml");
            // delete this file first, if exist
            if (File.Exists(filename))
            {
                File.Delete(filename);
            }
            // The file is created empty and closed at once, so it exists before the backup step;
            // the StreamWriter below then overwrites it.
            FileStream fs = File.Create(filename);
            fs.Dispose();

            // For burn jobs this changes SOURCE on the caller's own object, so both the XML below
            // and the caller afterwards see the backup path.
            backupFileListToBurn(ref job);

            using (StreamWriter sw = new StreamWriter(filename))
            {
                sw.WriteLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                sw.WriteLine("<MultipleBurnerJob>");
                // Text fields go through SecurityElement.Escape so characters such as < and & in a
                // path, password or label stay valid XML; the int fields need no escaping.
                sw.WriteLine("\t<type>" + SecurityElement.Escape(job.TYPE) + "</type>");
                sw.WriteLine("\t<disctogi>" + job.DISCTOGI + "</disctogi>");
                sw.WriteLine("\t<source>" + SecurityElement.Escape(job.SOURCE) + "</source>");
                sw.WriteLine("    <disctype>" + job.DISCTYPE + "</disctype>");
                sw.WriteLine("    <burnnumber>" + job.BurnNumber + "</burnnumber>");
                sw.WriteLine("    <password>" + SecurityElement.Escape(job.PASSWORD) + "</password>");
                sw.WriteLine("    <volumnlabel>" + SecurityElement.Escape(job.VOLUMELABEL) + "</volumnlabel>");
                sw.WriteLine("</MultipleBurnerJob>");
            }
            return filename;

        }

        private void backupFileListToBurn(ref CommandBurnerJob job)
        {
            if (job.TYPE != "burn" || job.SOURCE == null)
            {
                return;
            }
            // The path is lowercased first, so the .xml test ignores case and the backup name
            // comes from the lowercased path, e.g. C:\Jobs\List.XML gives c:\jobs\list_backup.xml.
            string originalXmlFileName = job.SOURCE.ToLower();
            if (!originalXmlFileName.EndsWith(".xml"))
            {
                throw new ArgumentException("The source is not a valid xml file");
            }


            string backupFile = originalXmlFileName.Substring(0, originalXmlFileName.Length - 4) + "_backup.xml";

            // An older backup is removed first because File.Copy without the overwrite flag throws
            // when the target exists.
            if (File.Exists(backupFile))
            {
                File.Delete(backupFile);
            }

            File.Copy(originalXmlFileName, backupFile);
            job.SOURCE = backupFile;
        }

        private string getTimeStr()
        {
            StringBuilder timeStr = new StringBuilder();
            DateTime currentTime = System.DateTime.Now;
            // DateTime.ToString() follows the current culture, so the layout varies by locale;
            // spaces, slashes and colons become underscores so the text can be part of a file
            // name.
            string str = currentTime.ToString();
            for (int i = 0; i < str.Length; i++)
            {
                if (str[i] == ' ' || str[i] == '/' || str[i] == ':')
                {
                    timeStr.Append('_');
                }
                else
                {
                    timeStr.Append(str[i]);
                }
            }
            return timeStr.ToString();
        }
        // type is gi, burn, info, format etc
        private string generateFileName(string type, string fileExtension)  
        {
            StringBuilder currentFileName = new StringBuilder();
            currentFileName.Append(quaneMexFolder);
            currentFileName.Append(System.IO.Path.DirectorySeparatorChar);
            currentFileName.Append(type); 
            currentFileName.Append("_");
            currentFileName.Append(getTimeStr());
            // a second file of the type in the same second takes the next free number, so no pending job is overwritten
            string fileName = currentFileName.ToString();
            // Example: if burn_T.xml exists the loop tries burn_T_1.xml, then burn_T_2.xml, and so
            // on; the check includes the extension, so numbering is per extension.
            for (int i = 1; File.Exists(fileName + fileExtension); i++)
                fileName = currentFileName.ToString() + "_" + i;
            return fileName + fileExtension;

        }
    }
}
