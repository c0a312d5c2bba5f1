using System;
using System.IO;
using System.Xml;
using ClassicQuaneMex.DataSourceFactory;
using Xunit;

namespace ClassicBurn.Tests
{
    /// <summary>The job file JobGenerator writes for the burner, as CommandBurnerMessager hands it a burn.</summary>
    [Collection("ClassicBurn")]
    public class BurnJobTests : IDisposable
    {
        // lower case: the generator takes the file list's name in lower case
        private readonly string top = Path.Combine(Path.GetTempPath(), "burnjob-" + Guid.NewGuid().ToString("N"));

        public BurnJobTests()
        {
            Directory.CreateDirectory(top);
            // Under Mono, LocalApplicationData follows XDG_DATA_HOME, so anything the generator
            // keeps in the app's data folder lands under top and is deleted in Dispose.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(top, "appdata"));
        }

        public void Dispose()
        {
            Directory.Delete(top, true);
        }

        [Fact]
        public void ABurnJobNamesABackupOfItsFileListAndItsLabelAsGiven()
        {
            // The ampersand and angle brackets must come back intact from the XML below. That can
            // only happen if the generator escapes them.
            string fileList = Path.Combine(top, "r&d <list>.xml");
            File.WriteAllText(fileList, "<FileList/>");
            CommandBurnerJob job = new CommandBurnerJob { TYPE = "burn", SOURCE = fileList, BurnNumber = 2, VOLUMELABEL = "R&D <1>" };

            string jobFile = new JobGenerator().generateJob(job);
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(File.ReadAllText(jobFile));

            // The backup sits beside the list, named "<list name>_backup.xml", and holds a copy of
            // the list's content.
            string backup = Path.Combine(top, "r&d <list>_backup.xml");
            Assert.Equal(backup, doc.SelectSingleNode("/MultipleBurnerJob/source").InnerText);
            Assert.Equal("<FileList/>", File.ReadAllText(backup));
            Assert.Equal("2", doc.SelectSingleNode("/MultipleBurnerJob/burnnumber").InnerText);
            Assert.Equal("R&D <1>", doc.SelectSingleNode("/MultipleBurnerJob/volumnlabel").InnerText);

            // the next job, in the same second, leaves the pending one as it is
            Assert.NotEqual(jobFile, new JobGenerator().generateJob(new CommandBurnerJob { TYPE = "burn", BurnNumber = 1 }));
            // Reloading the first job file shows it still holds burn number 2, not the 1 of the
            // second job.
            doc.LoadXml(File.ReadAllText(jobFile));
            Assert.Equal("2", doc.SelectSingleNode("/MultipleBurnerJob/burnnumber").InnerText);
        }
    }
}
