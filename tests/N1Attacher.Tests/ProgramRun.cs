/*
 * Starts the built program as a separate mono process, with HOME, TMPDIR, CLOUDFILES_STORE and the
 * encryption key pointed at folders and values owned by one ProgramRun, and returns the text the
 * program wrote to its result file. Tests change Store or EncryptionKey between runs to alter what
 * the next start sees. Container, LocalFile and LocalPath place files under the same temporary
 * root, and Dispose deletes that root and everything in it, the store included.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace N1Attacher.Tests
{
    /// <summary>
    /// Runs the built program under mono as a user does, in its own fresh HOME, TMPDIR and
    /// CLOUDFILES_STORE folders, and reads back the result file.
    /// </summary>
    public sealed class ProgramRun : IDisposable
    {
        /// <summary>
        /// Each instance gets its own uniquely named temp folder, so runs never share files.
        /// </summary>
        private readonly string _sRoot = Directory.CreateTempSubdirectory("n1attacher-").FullName;

        public ProgramRun()
        {
            Store = Directory.CreateDirectory(Path.Combine(_sRoot, "store")).FullName;
            // Created up front because StartProgram reads the result file from this folder after
            // every run.
            Directory.CreateDirectory(ResultFolder);
        }

        public string Home => Path.Combine(_sRoot, "home");
        public string Store { get; set; }
        public string EncryptionKey { get; set; } = "k3y-0001";
        public string ResultFolder => Path.Combine(Home, ".local", "share", "Temp", "N1Attach");

        public string Start(params string[] args) => StartProgram("N1Attacher", args);

        public string StartProgram(string sProgram, params string[] args)
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono") { RedirectStandardError = true };
            psi.ArgumentList.Add(ProgramPath(sProgram));
            foreach (string sArg in args)
                psi.ArgumentList.Add(sArg);
            // MONO_IOMAP lets Mono relax path case and separator differences for the Windows-built
            // program.
            psi.Environment["MONO_IOMAP"] = "all";
            psi.Environment["HOME"] = Home;
            // TMPDIR and ResultFolder share the '.local/share/Temp' path, so the result file is
            // expected in 'N1Attach' under it.
            psi.Environment["TMPDIR"] = Path.Combine(Home, ".local", "share", "Temp");
            psi.Environment["CLOUDFILES_STORE"] = Store;
            psi.Environment["N1ATTACHER_ENCRYPTION_KEY"] = EncryptionKey;
            // Removing XDG_DATA_HOME keeps Mono's per-user data folder at HOME/.local/share.
            psi.Environment.Remove("XDG_DATA_HOME");
            using (Process p = Process.Start(psi))
            {
                // Standard error is read to the end before waiting, so a full pipe cannot block
                // the child while this side waits.
                string sErr = p.StandardError.ReadToEnd();
                p.WaitForExit();
                // A nonzero exit throws with the error text. A zero exit that left no result file
                // fails in File.ReadAllText instead.
                if (p.ExitCode != 0)
                    throw new Exception(sProgram + " ended with " + p.ExitCode + ": " + sErr);
            }
            return File.ReadAllText(Path.Combine(ResultFolder, "N1AttacherResult.txt"));
        }

        /// <summary>Makes a container in the store, as is done beforehand in Cloud Files.</summary>
        public string Container(string sName) => Directory.CreateDirectory(Path.Combine(Store, sName)).FullName;

        public string LocalFile(string sName, byte[] abContent)
        {
            string sPath = Path.Combine(_sRoot, sName);
            File.WriteAllBytes(sPath, abContent);
            return sPath;
        }

        public string LocalPath(string sName) => Path.Combine(_sRoot, sName);

        private static string ProgramPath(string sProgram)
        {
            // SrcFolder and Configuration come from AssemblyMetadata attributes on the test
            // assembly, and a missing key throws on lookup. For N1Attacher32 the path is
            // SrcFolder/N1Attacher32/bin/<Configuration>/net48/N1Attacher32.exe.
            var metadata = typeof(ProgramRun).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().ToDictionary(a => a.Key, a => a.Value);
            return Path.GetFullPath(Path.Combine(metadata["SrcFolder"], sProgram, "bin", metadata["Configuration"], "net48", sProgram + ".exe"));
        }

        public void Dispose() => Directory.Delete(_sRoot, true);
    }
}
