using System;
using System.IO;

namespace ClassicBurn.Tests
{
    /// <summary>A source folder on disk: Docs\a.txt (3 bytes), Docs\&lt;a name past the limit&gt; (5 bytes), b.txt (2 bytes).</summary>
    public sealed class SourceFolder : IDisposable
    {
        /// <summary>
        /// LongName has 19 characters, over this limit of 12. "a.txt", "b.txt" and "Docs" fit
        /// within it.
        /// </summary>
        public const int MaxName = 12;
        public const string LongName = "a-name-too-long.txt";

        public SourceFolder()
        {
            // A Guid folder per instance keeps tests and earlier runs apart. Dispose deletes all
            // of Top.
            Top = Path.Combine(Path.GetTempPath(), "ClassicBurnTests", Guid.NewGuid().ToString("N"));
            Root = Path.Combine(Top, "Source");
            Directory.CreateDirectory(Path.Combine(Root, "Docs"));
            // The sizes are 3 + 5 + 2 = 10 bytes, the total the tests expect.
            File.WriteAllText(PathOf("Docs", "a.txt"), "aaa");
            File.WriteAllText(PathOf("Docs", LongName), "12345");
            File.WriteAllText(PathOf("b.txt"), "bb");
        }

        /// <summary>A fresh folder of the test's own, holding Root.</summary>
        public string Top { get; private set; }
        public string Root { get; private set; }

        public string PathOf(params string[] parts)
        {
            return Path.Combine(Root, Path.Combine(parts));
        }

        public void Dispose()
        {
            Directory.Delete(Top, true);
        }
    }
}
