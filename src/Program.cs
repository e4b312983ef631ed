/*
 * Builds a licenses.licx file that names each non-abstract type carrying LicenseProviderAttribute
 * in a set of .NET assemblies. Main reads the switches and positional paths. With no source path
 * it asks for a folder through a dialog, unless silent. It then loads a single assembly or the
 * folder's .dll files and hands each one to processAssembly. That method fills the shared entry
 * list and error text. The sorted entries, then any errors, are written to the output file through
 * Trace. Exit code 1 means no source path was given; otherwise 0 is returned.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace LicxGenerator
{
    class Program
    {
        //-------------------------------------------------
        // Main
        //-------------------------------------------------

        [STAThread]
        static int Main(string[] args)
        {
            // Collects failures from both loading and processAssembly; it is written after the
            // entries, not shown in a dialog.
            var errorList = new StringBuilder();
            var licxEntries = new List<string>();
            // Bare file names, compared case-insensitively, so with -r a .dll whose name was
            // already seen in another folder is skipped.
            var loadedFileNames = new List<string>();
            var loadedAssemblies = new List<Assembly>();

            bool recursive = false;
            // Dialogs and message boxes appear by default; "-s" turns them off.
            bool noSilent = true;
            string pathToAssembly = string.Empty;
            string filterSearch = string.Empty;

            string outputFile = string.Empty;
            for (int i = 0; i < args.Length; i++)
            {
                var arg = args[i];
                // Arguments that are not switches are positional: the first sets the source, the
                // second the output; any later ones are ignored.
                switch (arg)
                {
                    case "-s":
                        noSilent = false;
                        break;

                    // "-debug" breaks into an attached debugger or otherwise asks to attach one.
                    case "-debug":
                        if (Debugger.IsAttached)
                        {
                            Debugger.Break();
                        }
                        else
                        {
                            Debugger.Launch();
                        }
                        break;

                    case "-r":
                        recursive = true;
                        break;

                    case "-p":
                        // "-p" consumes the next argument as a file-name prefix filter; if "-p" is
                        // the last argument the filter stays empty and every .dll is considered.
                        i++;
                        if (i < args.Length)
                        {
                            filterSearch = args[i];
                        }
                        break;

                    default:
                        if (String.IsNullOrEmpty(pathToAssembly))
                        {
                            pathToAssembly = Path.GetFullPath(arg);
                        }
                        else if (String.IsNullOrEmpty(outputFile))
                        {
                            outputFile = Path.GetFullPath(arg);
                        }
                        break;
                }
            }

            if (String.IsNullOrEmpty(pathToAssembly))
            {
                if (noSilent)
                {
                    FolderBrowserDialog fbd = new FolderBrowserDialog();
                    fbd.Description = "Select folder with binaries used in your project";
                    fbd.ShowNewFolderButton = false;
                    if (fbd.ShowDialog() == DialogResult.OK)
                    {
                        pathToAssembly = fbd.SelectedPath;
                    }
                }

                // Reached with an empty path when the dialog was cancelled or silent mode skipped
                // it.
                if (String.IsNullOrEmpty(pathToAssembly))
                {
                    if (noSilent)
                    {
                        MessageBox.Show("The source path is empty. No output created.", "Error",
                                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    Trace.WriteLine("The source path is empty. No output created.");
                    return 1;
                }
            }

            if (String.IsNullOrEmpty(outputFile))
            {
                // Without an explicit output, the file goes beside a single assembly or into the
                // source folder itself.
                outputFile = File.Exists(pathToAssembly) ? Path.GetDirectoryName(pathToAssembly) : pathToAssembly;
            }

            // For example, "C:\out" becomes "C:\out\licenses.licx", while "C:\out\my.licx" is kept
            // as given.
            if (!outputFile.EndsWith("licx"))
            {
                outputFile = outputFile + "\\licenses.licx";
            }

            // If "pathToAssembly" is a directory, load all .dlls from the directory.
            if (Directory.Exists(pathToAssembly))
            {
                foreach (string assemblyFile in Directory.GetFiles(pathToAssembly, "*.dll", recursive
                    ? SearchOption.AllDirectories
                    : SearchOption.TopDirectoryOnly))
                {
                    string fileName = Path.GetFileName(assemblyFile);

                    // Names are recorded before the prefix and design filters run, so a skipped
                    // file still blocks later files with the same name.
                    if (loadedFileNames.Contains(fileName, StringComparer.OrdinalIgnoreCase)) continue;

                    loadedFileNames.Add(fileName);

                    // Load specific assemblies. To load all, don't specify "filterSearch".
                    if (String.IsNullOrEmpty(filterSearch) || fileName.StartsWith(filterSearch, StringComparison.OrdinalIgnoreCase))
                    {
                        // Skip design-time assemblies.
                        if (fileName.IndexOf(".design.", StringComparison.OrdinalIgnoreCase) > 0) continue;

                        // A library that is not a .NET assembly is listed as an error, and the rest still load.
                        try
                        {
                            // Loading runs the assembly's resolution in the current process;
                            // failures other than BadImageFormatException end the program.
                            Assembly nextAssembly = Assembly.LoadFrom(assemblyFile);
                            loadedAssemblies.Add(nextAssembly);
                        }
                        catch (BadImageFormatException exc)
                        {
                            errorList.AppendLine();
                            errorList.AppendLine("Unable to load assembly: " + assemblyFile);
                            errorList.AppendLine("  " + exc.Message);
                        }
                    }
                }
            }
            else
            {
                // Load one specific assembly.
                Assembly nextAssembly = Assembly.LoadFrom(pathToAssembly);
                // Unlike the folder case, a failure here is not caught.
                loadedAssemblies.Add(nextAssembly);
            }

            // Search in each loaded assembly.
            foreach (Assembly nextAssembly in loadedAssemblies)
            {
                processAssembly(nextAssembly, licxEntries, errorList);
            }

            // Returns without touching any existing output file.
            if (licxEntries.Count == 0)
            {
                if (noSilent)
                {
                    MessageBox.Show("Licensed controls not found. No output created.", "Information",
                                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                Trace.WriteLine("Licensed controls not found. No output created.");
                return 0;
            }

            if (File.Exists(outputFile))
            {
                // Removed so the file holds only this run's output.
                File.Delete(outputFile);
            }

            // The listener is added only now, so the earlier status messages never reach the file.
            Trace.Listeners.Add(new TextWriterTraceListener(outputFile));

            // Write data about found licensed controls.
            licxEntries.Sort();
            foreach (string nextEntry in licxEntries)
            {
                Trace.WriteLine(nextEntry);
            }

            // Write list of errors (if any).
            if (errorList.Length > 0)
            {
                // The blank line separates entries from errors; each error block also starts with
                // its own blank line.
                Trace.WriteLine("");
                Trace.WriteLine(errorList.ToString());
            }

            // Without the flush, buffered text may not reach the file before the process exits.
            Trace.Flush();
            return 0;
        }

        /// <summary>
        /// Appends one "TypeFullName, AssemblyName" entry per licensed concrete type of asm; any
        /// unexpected exception is recorded in errorList instead of propagating.
        /// </summary>
        private static void processAssembly(Assembly asm, List<string> licxEntries, StringBuilder errorList)
        {
            try
            {
                string asmName = asm.FullName.Split(new char[] { ',' })[0].Trim();

                Type[] types;
                try
                {
                    types = asm.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    // Uses the types that did load; the failed ones appear as null entries, which
                    // the loop skips.
                    types = e.Types;
                }

                foreach (Type type in types)
                {
                    // Null entries come only from the partial list of a
                    // ReflectionTypeLoadException.
                    if (type == null) continue;
                    // Abstract types cannot be instantiated.
                    if (type.IsAbstract) continue;

                    // Search for attribute "LicenseProvider".
                    // Only types that have this attribute should be used in the "licenses.licx" file.
                    foreach (var attribute in type.GetCustomAttributes(typeof(LicenseProviderAttribute), true))
                    {
                        // Create a fully qualifed name for this type. Example:
                        // "SampleApp.CtrlSample, SampleApp_Assembly"
                        string completeTypeName = type.FullName + ", " + asmName;

                        // Avoid duplicates.
                        if (licxEntries.Contains(completeTypeName, StringComparer.OrdinalIgnoreCase)) continue;

                        // Entries are compared case-insensitively across all assemblies, so one
                        // differing only in case from an existing entry is dropped.
                        licxEntries.Add(completeTypeName);
                    }
                }
            }
            catch (Exception exc)
            {
                // Any other failure, e.g. an attribute that cannot be constructed, drops the rest
                // of this assembly's types but not the entries already added.
                errorList.AppendLine();
                errorList.AppendLine("Unable to process assembly: " + asm.FullName);
                errorList.AppendLine("  " + exc.Message);
            }
        }
    }
}
