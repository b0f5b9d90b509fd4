/*
 * Checks the configuration-driven object factory and the saving of the program's configuration
 * section. The factory tests expect two references under the key Tests.IProbe, reached by key and
 * index, by Type or by id. Parallelization is switched off for the whole assembly, so tests that
 * move the working folder, write into the output folder or bind fixed loopback addresses and port
 * 139 run one at a time.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using MicroKernel;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public interface IProbe { }

    public class Probe : IProbe
    {
        /// <summary>
        /// Stays null after the parameterless constructor, which tells the tests which constructor
        /// the factory used.
        /// </summary>
        public readonly string Description;
        public Probe() { }
        public Probe(string description) { Description = description; }
    }

    public class MicroKernelTests
    {
        [Fact]
        public void ObjectFactoryCreatesConfiguredObjects()
        {
            var one = (Probe)ObjectFactory.CreateInstance("Tests.IProbe", 0);
            // The Type overload must return the very object from index 0, so that reference is a
            // singleton.
            Assert.Same(one, ObjectFactory.CreateInstance(typeof(IProbe)));
            Assert.Equal("one", one.Description);

            var two = (Probe)ObjectFactory.CreateInstance("Tests.IProbe", 1);
            Assert.NotSame(two, ObjectFactory.CreateInstance("Tests.IProbe", 1));
            Assert.Null(two.Description);

            Assert.IsType<Probe>(ObjectFactory.CreateInstanceFromId("second"));
            Assert.Equal(new[] { "one", "two" }, ObjectFactory.typeReferenceList("Tests.IProbe").Select(t => t.description).OrderBy(d => d));
        }

        [Fact]
        public void ObjectFactoryRefusesUnknownReferences()
        {
            Assert.Throws<ApplicationException>(() => ObjectFactory.CreateInstance("Tests.Unknown"));
            Assert.Throws<ApplicationException>(() => ObjectFactory.CreateInstance("Tests.IProbe", 2));
            Assert.Throws<ApplicationException>(() => ObjectFactory.CreateInstanceFromId("nosuch"));
            Assert.Empty(ObjectFactory.typeReferenceList("Tests.Unknown"));
        }

        // S3Drive.exe.config beside the program, whatever the working folder
        [Fact]
        public void SaveSectionRewritesTheProgramsConfig()
        {
            string old = Environment.CurrentDirectory, dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            string config = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "S3Drive.exe.config");
            Directory.CreateDirectory(dir);
            // With the working folder moved to an empty one, a lookup of the config relative to it
            // would find nothing.
            Environment.CurrentDirectory = dir;
            try
            {
                File.WriteAllText(config, @"<?xml version=""1.0"" encoding=""utf-8""?>
<configuration>
  <configSections><section name=""microkernel"" type=""MicroKernel.CustomSection, MicroKernel"" /></configSections>
  <microkernel><references>
    <local description=""old"" keyType=""Bramero.Interface.IFilesystem"" assembly=""AmazonS3"" implementationType=""Bramero.Filesystem.S3Filesystem"" singleton=""true"" parameter_constructor=""true"" />
    <local description=""test"" keyType=""Bramero.Interface.IFilesystem"" assembly=""DummyFS"" implementationType=""Bramero.Filesystem.DummyFS"" singleton=""true"" parameter_constructor=""true"" />
  </references></microkernel>
</configuration>");
                AccessSection.SaveSection(new[] { "a", "", null });
                AccessSection.SaveSection(new[] { "b" });

                var refs = XDocument.Load(config).Descendants("local").ToList();
                // Ordinal order puts IPC$, Logon and SMBServer before b and test; old and a are
                // gone, while test stays.
                Assert.Equal(new[] { "IPC$", "Logon", "SMBServer", "b", "test" }, refs.Select(r => (string)r.Attribute("description")).OrderBy(d => d, StringComparer.Ordinal));
                var b = refs.Single(r => (string)r.Attribute("description") == "b");
                // b carries the implementation type of the replaced old entry, not the DummyFS
                // type of test.
                Assert.Equal("Bramero.Filesystem.S3Filesystem", (string)b.Attribute("implementationType"));
                Assert.Equal("Bramero.Portal.SMB.SMB", (string)refs.Single(r => (string)r.Attribute("description") == "SMBServer").Attribute("implementationType"));
            }
            finally
            {
                // Restored first, so the temporary folder is no longer the working folder when it
                // is deleted.
                Environment.CurrentDirectory = old;
                Directory.Delete(dir, true);
                File.Delete(config);
            }
        }
    }
}
