/*
 * Runs the built LicxGenerator.exe under mono against copies of the fixture libraries and checks
 * the exit code and the licx list it writes. Each test instance gets its own temp folder, which
 * Dispose deletes. Put stages libraries into that folder. Run starts the tool with that folder as
 * its working directory and waits for its exit code. Built finds the fixtures and the tool in the
 * same build configuration as this test assembly.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace LicxGenerator.Tests
{
    // Starts the built LicxGenerator.exe under mono, as a user does, on copies of the fixture
    // libraries in a folder of its own.
    public class ProgramTests : IDisposable
    {
        // This assembly runs from tests/LicxGenerator.Tests/bin/<Configuration>/net10.0.
        static readonly DirectoryInfo Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent;
        /// <summary>
        /// Configuration is tests/LicxGenerator.Tests/bin/&lt;Configuration&gt;, so four levels up
        /// climb through bin, LicxGenerator.Tests and tests to the repository root.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(Configuration.FullName, "../../../.."));
        /// <summary>
        /// Fixtures are taken from the net48 output of the same configuration name, so they must be
        /// built in that configuration before these tests run.
        /// </summary>
        static readonly string Controls = Built("tests/Fixtures/Controls", "Controls.dll");
        static readonly string Dependent = Built("tests/Fixtures/Dependent", "Dependent.dll");
        static readonly string[] ControlsEntries = { "Fixtures.Dial, Controls", "Fixtures.Gauge, Controls" };

        /// <summary>
        /// xUnit makes a new instance for every test, so each test starts in an empty folder of its
        /// own.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory("licx").FullName;

        public void Dispose() => Directory.Delete(dir, true);

        static string Built(string project, string file) =>
            Path.Combine(Root, project, "bin", Configuration.Name, "net48", file);

        string In(string path) => Path.Combine(dir, path);

        /// <summary>
        /// Creates any subfolders in the relative path first, because File.Copy needs the
        /// destination folder to exist. It returns the full path so a test can pass it as a source.
        /// </summary>
        string Put(string library, string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(In(path)));
            // File.Copy without overwrite throws if the target already exists, so each path can be
            // staged only once per test.
            File.Copy(library, In(path));
            return In(path);
        }

        int Run(params string[] args)
        {
            // The working directory is the temp folder, so anything the tool writes relative to it
            // is removed by Dispose.
            var start = new ProcessStartInfo("mono") { WorkingDirectory = dir };
            start.ArgumentList.Add(Built("src", "LicxGenerator.exe"));
            foreach (string arg in args) start.ArgumentList.Add(arg);
            // Asks mono to map file paths case-insensitively, as the tool would see them on
            // Windows.
            start.Environment["MONO_IOMAP"] = "all";
            using var process = Process.Start(start);
            // ExitCode can only be read after the process has exited, so the wait must come first.
            process.WaitForExit();
            return process.ExitCode;
        }

        [Fact]
        public void FolderSourceListsLicensedConcreteClassesSorted()
        {
            Put(Controls, "Controls.dll");
            Put(Dependent, "Dependent.dll");

            // Meter comes from Dependent.dll, which is expected after both Controls entries, so
            // entries are sorted across libraries.
            Assert.Equal(0, Run("-s", dir));
            Assert.Equal(new[] { "Fixtures.Dial, Controls", "Fixtures.Gauge, Controls", "Fixtures.Meter, Dependent" },
                         File.ReadAllLines(In("licenses.licx")));
        }

        [Fact]
        public void SingleLibrarySourceWritesListBesideIt()
        {
            string library = Put(Controls, "lib/Controls.dll");
            Put(Dependent, "lib/Dependent.dll");

            Assert.Equal(0, Run("-s", library));
            Assert.Equal(ControlsEntries, File.ReadAllLines(In("lib/licenses.licx")));
        }

        [Fact]
        public void OutputArgumentIsFolderOrLicxFileAndReplacesOldList()
        {
            Put(Controls, "Controls.dll");
            Directory.CreateDirectory(In("out"));
            File.WriteAllText(In("out/licenses.licx"), "Old.Entry, Old\nleft from an earlier run\n");

            Assert.Equal(0, Run("-s", dir, In("out")));
            Assert.Equal(ControlsEntries, File.ReadAllLines(In("out/licenses.licx")));

            // The second run names a file instead of a folder and expects the same entries in it.
            Assert.Equal(0, Run("-s", dir, In("out/custom.licx")));
            Assert.Equal(ControlsEntries, File.ReadAllLines(In("out/custom.licx")));
            Assert.False(File.Exists(In("licenses.licx")));
        }

        [Fact]
        public void SubfoldersCountOnlyWithRecursive()
        {
            Put(Controls, "sub/Controls.dll");

            Assert.Equal(0, Run("-s", dir));
            Assert.False(File.Exists(In("licenses.licx")));

            Assert.Equal(0, Run("-s", "-r", dir));
            Assert.Equal(ControlsEntries, File.ReadAllLines(In("licenses.licx")));
        }

        [Fact]
        public void PrefixFilterIgnoresCaseAndDesignLibrariesAreSkipped()
        {
            Put(Controls, "Controls.dll");
            Put(Dependent, "Dependent.dll");
            // Dependent is copied under a .Design name that matches the prefix, so its absence
            // from the output shows design libraries are skipped.
            Put(Dependent, "Controls.Design.dll");

            Assert.Equal(0, Run("-s", "-p", "CONTROLS", dir));
            Assert.Equal(ControlsEntries, File.ReadAllLines(In("licenses.licx")));
        }

        [Fact]
        public void NothingFoundLeavesExistingListAsItWas()
        {
            File.WriteAllText(In("licenses.licx"), "Old.Entry, Old\n");

            Assert.Equal(0, Run("-s", dir));
            Assert.Equal("Old.Entry, Old\n", File.ReadAllText(In("licenses.licx")));
        }

        [Fact]
        public void NoSourceIsExitCodeOneAndNoFile()
        {
            Assert.Equal(1, Run("-s"));
            // With no source given, not even an empty list file may appear.
            Assert.Empty(Directory.GetFileSystemEntries(dir));
        }

        [Fact]
        public void UnprocessableAssemblyIsListedAfterTheEntries()
        {
            Put(Dependent, "Dependent.dll");
            File.WriteAllText(In("Native.dll"), "not an assembly");

            Assert.Equal(0, Run("-s", dir));
            string[] lines = File.ReadAllLines(In("licenses.licx"));
            Assert.Equal(new[] { "Fixtures.Meter, Dependent", "", "", "Unable to load assembly: " + In("Native.dll") },
                         lines[..4]);
            Assert.Equal(new[] { "", "Unable to process assembly: Dependent, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null" },
                         lines[5..7]);
            Assert.Contains("Controls", lines[7]);
        }
    }
}
