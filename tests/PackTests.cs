/*
 * Loads the shipped model pack to check that it holds the Deidara and Dragon models. It then
 * writes spoiled copies to a temp file and expects DeidaraPack.Load to throw InvalidDataException
 * with a message naming each fault.
 */
using System;
using System.IO;
using Xunit;

namespace DeidaraMod.Tests
{
    public class PackTests
    {
        [Fact]
        public void TheShippedPackLoadsAndABrokenOneIsRefused()
        {
            Game.Load();
            string shipped = Path.Combine(Media.Assets, "DeidaraModels.bin");
            var models = DeidaraPack.Load(shipped);
            Assert.Contains("Deidara", models.Keys);
            Assert.Contains("Dragon", models.Keys);
            byte[] good = File.ReadAllBytes(shipped);
            // A GUID in the name keeps parallel runs from sharing the file, and finally removes it
            // whichever assertion fails.
            string path = Path.Combine(Path.GetTempPath(), "deidara-pack-" + Guid.NewGuid().ToString("N") + ".bin");
            try
            {
                // A bad magic, another version and a byte left over are each refused.
                Refused(path, good, b => b[0] = (byte)'X', "bad magic");
                Refused(path, good, b => b[4] = 2, "version 2");
                // The extra byte is zero, since a new array starts zeroed.
                byte[] longer = new byte[good.Length + 1];
                good.CopyTo(longer, 0);
                File.WriteAllBytes(path, longer);
                Assert.Contains("trailing bytes", Assert.Throws<InvalidDataException>(() => DeidaraPack.Load(path)).Message);
            }
            finally { File.Delete(path); }
        }

        static void Refused(string path, byte[] good, Action<byte[]> spoil, string why)
        {
            // Cloning leaves the good bytes intact, so each spoil starts from the shipped pack.
            byte[] bad = (byte[])good.Clone();
            spoil(bad);
            File.WriteAllBytes(path, bad);
            Assert.Contains(why, Assert.Throws<InvalidDataException>(() => DeidaraPack.Load(path)).Message);
        }
    }
}
