/*
 * Checks that AssemblyResolver searches each folder of a domain's private bin path. A fresh domain
 * runs FindZaltaDor, which stores the result in domain data for the test to read back.
 */
using System;
using System.IO;
using Xunit;

namespace AspHost.Tests
{
    /// <summary>
    /// The resolver that a site's domain asks for the assemblies in its private bin path.
    /// </summary>
    public class AssemblyResolverTests
    {
        // Runs in the domain made below.
        private static void FindZaltaDor()
        {
            // The callback runs inside the other domain, so its result is passed back through
            // SetData rather than through a field.
            AppDomain.CurrentDomain.SetData("found", AssemblyResolver.FindAssemblyInBinPaths("zaltaDor") != null);
        }

        [Fact]
        public void ProbesEachRelativeFolderOfThePrivateBinPath()
        {
            string baseDir = Path.GetDirectoryName(typeof(AssemblyResolverTests).Assembly.Location);
            string probe = "probe-" + Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Path.Combine(baseDir, probe));
            try
            {
                File.Copy(Path.Combine(baseDir, "zaltaDor.dll"), Path.Combine(baseDir, probe, "zaltaDor.dll"));
                AppDomain domain = AppDomain.CreateDomain("probe", null,
                    new AppDomainSetup { ApplicationBase = baseDir, PrivateBinPath = "missing;" + probe });
                domain.DoCallBack(FindZaltaDor);
                Assert.Equal(true, domain.GetData("found"));
            }
            finally
            {
                // Removes the probe folder even when the assertion fails.
                Directory.Delete(Path.Combine(baseDir, probe), true);
            }
        }
    }
}
