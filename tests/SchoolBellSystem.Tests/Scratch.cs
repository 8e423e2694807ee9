using System;
using System.IO;

namespace SchoolBellSystem.Tests
{
    /// <summary>
    /// Fresh folders under the temp folder, which the run settings of this project point (with
    /// HOME) at bin/scratch, so nothing a test writes lands in the real temp or home folder.
    /// </summary>
    internal static class Scratch
    {
        public static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "SchoolBellTests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
