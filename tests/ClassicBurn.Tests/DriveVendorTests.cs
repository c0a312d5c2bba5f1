/*
 * Checks Utils.IsVirtualDriver against a vendor list that each test writes to
 * DriveVenderConfig.txt in the program's base folder and Dispose deletes. The test expects
 * matching to ignore case and a blank line to add no vendor.
 */
using System;
using System.IO;
using QuaneMex.Global.Controls;
using Xunit;

namespace ClassicBurn.Tests
{
    /// <summary>Utils.IsVirtualDriver against the vendors of physical drives listed in DriveVenderConfig.txt beside the program.</summary>
    [Collection("ClassicBurn")]
    public class DriveVendorTests : IDisposable
    {
        private readonly string config = AppDomain.CurrentDomain.BaseDirectory + "DriveVenderConfig.txt";

        public void Dispose()
        {
            File.Delete(config);
        }

        [Fact]
        public void ADriveIsVirtualUnlessItsVendorIsListedAndABlankLineListsNone()
        {
            File.WriteAllText(config, "hl-dt-st\n\n");

            Assert.False(Utils.IsVirtualDriver("HL-DT-ST DVDRAM GH24NSD1"));
            Assert.True(Utils.IsVirtualDriver("Virtual CloneDrive"));
        }
    }
}
