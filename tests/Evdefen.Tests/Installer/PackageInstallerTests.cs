using System.IO;
using System.IO.Compression;
using FenmeTix;
using Xunit;

namespace Evdefen.Tests.Installer
{
    public class PackageInstallerTests
    {
        [Fact]
        public void ValidateArchive_RefusesZipWithoutMainDll()
        {
            var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".zip");
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
                zip.CreateEntry("readme.txt");
            try
            {
                Assert.ThrowsAny<System.Exception>(() => PackageInstaller.ValidateArchive(path, null));
            }
            finally { File.Delete(path); }
        }
    }
}
