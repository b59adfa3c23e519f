/*
 * Drives the N1Attacher program end to end through ProgramRun, and xUnit builds a new ActionTests
 * for each test, so every test gets a fresh run folder that Dispose deletes. Each test lays out
 * containers and local files on disk, then starts the program with a job number, an action, a
 * container list joined by ';', an object name and a local path. It then compares the result file
 * text and the files left in the store. A successful action leaves the header line with the job
 * number and then an empty line, and failures put an error message in place of that empty line.
 */
using System;
using System.IO;
using Xunit;

namespace N1Attacher.Tests
{
    public class ActionTests : IDisposable
    {
        /// <summary>
        /// These fixed bytes serve as local file or object content, and every round trip must
        /// return them unchanged.
        /// </summary>
        private static readonly byte[] Content = { 0x50, 0x4B, 0x03, 0x04, 0x00, 0xFF, 0x10, 0x0A, 0x0D, 0x41 };

        private readonly ProgramRun _run = new ProgramRun();

        public void Dispose() => _run.Dispose();

        /// <summary>
        /// With no arguments the result starts with the help text; with only the job number, the
        /// header line comes first and the help follows on the next line.
        /// </summary>
        [Fact]
        public void HelpIsWrittenWithTwoOrFewerArguments()
        {
            Assert.StartsWith("N1Attacher: uploads local files to the Rackspace Cloud Server.", _run.Start());

            string[] asLines = _run.Start("134502").Split('\n');
            Assert.Equal("42.31,N1,134502", asLines[0]);
            Assert.StartsWith("N1Attacher: uploads local files", asLines[1]);
        }

        /// <summary>
        /// Both program builds must write only the header and an empty line, and the trailing
        /// 'docs' argument adds nothing to the result.
        /// </summary>
        [Theory]
        [InlineData("N1Attacher")]
        [InlineData("N1Attacher32")]
        public void VersionWritesOnlyTheHeader(string sProgram)
        {
            Assert.Equal("42.31,N1,134502\n\n", _run.StartProgram(sProgram, "134502", "Version", "docs"));
        }

        [Fact]
        public void UploadStoresTheObjectInPrimaryAndBackup()
        {
            // The list 'primary;backup' names the primary first and the backup second, and the
            // upload must leave a byte-identical copy in each.
            string sPrim = _run.Container("primary"), sBack = _run.Container("backup");

            string sResult = _run.Start("134502", "upload", "primary;backup", "report.pdf", _run.LocalFile("report.pdf", Content));

            Assert.Equal("42.31,N1,134502\n\n", sResult);
            Assert.Equal(Content, File.ReadAllBytes(Path.Combine(sPrim, "report.pdf")));
            Assert.Equal(Content, File.ReadAllBytes(Path.Combine(sBack, "report.pdf")));
        }

        [Fact]
        public void DownloadWritesTheObjectToTheLocalPath()
        {
            File.WriteAllBytes(Path.Combine(_run.Container("primary"), "report.pdf"), Content);
            // The local file already exists with other bytes, so the download has to overwrite it.
            string sLocal = _run.LocalFile("report.pdf", new byte[] { 1, 2, 3 });

            Assert.Equal("42.31,N1,134502\n\n", _run.Start("134502", "download", "primary", "report.pdf", sLocal));
            Assert.Equal(Content, File.ReadAllBytes(sLocal));
        }

        [Fact]
        public void DeleteRemovesTheObjectFromBothContainers()
        {
            string sPrim = _run.Container("primary"), sBack = _run.Container("backup");
            File.WriteAllBytes(Path.Combine(sPrim, "report.pdf"), Content);
            File.WriteAllBytes(Path.Combine(sBack, "report.pdf"), Content);

            Assert.Equal("42.31,N1,134502\n\n", _run.Start("134502", "delete", "primary;backup", "report.pdf"));
            Assert.Empty(Directory.GetFiles(sPrim));
            Assert.Empty(Directory.GetFiles(sBack));
        }

        [Fact]
        public void ListShowsBothContainersUnderTheirHeadings()
        {
            File.WriteAllBytes(Path.Combine(_run.Container("primary"), "a.pdf"), Content);
            File.WriteAllBytes(Path.Combine(_run.Container("primary"), "b.pdf"), Content);
            File.WriteAllBytes(Path.Combine(_run.Container("backup"), "c.pdf"), Content);

            // Both containers appear in list order under their headings, with objects in ordinal
            // name order as the store returns them; the exact newline counts are part of the
            // expected text.
            Assert.Equal("42.31,N1,134502\nContents of Primary Container: \n\na.pdf\nb.pdf\n\n\n"
                + "Contents of Backup Container: \n\nc.pdf\n\n", _run.Start("134502", "list", "primary;backup"));
        }

        [Fact]
        public void UnknownActionIsReported()
        {
            // The action is echoed in lower case right after the header, with no blank line
            // between them.
            Assert.Equal("42.31,N1,134502\nUnexpected Action = rename\n", _run.Start("134502", "Rename", "primary", "report.pdf"));
        }

        [Fact]
        public void DownloadTakesTheBackupCopyWhenThePrimaryLacksTheObject()
        {
            // Primary exists but stays empty, so only the backup holds the object, and the
            // download must still report success.
            _run.Container("primary");
            File.WriteAllBytes(Path.Combine(_run.Container("backup"), "report.pdf"), Content);
            string sLocal = _run.LocalPath("report.pdf");

            Assert.Equal("42.31,N1,134502\n\n", _run.Start("134502", "download", "primary;backup", "report.pdf", sLocal));
            Assert.Equal(Content, File.ReadAllBytes(sLocal));
        }

        [Fact]
        public void FailedBackupUploadRemovesThePrimaryCopy()
        {
            string sPrim = _run.Container("primary");
            string sLocal = _run.LocalFile("report.pdf", Content);

            // 'missing' is never created, so the backup write fails after the primary write has
            // succeeded, and the program is expected to delete the primary copy as well.
            string sResult = _run.Start("134502", "upload", "primary;missing", "report.pdf", sLocal);

            Assert.Contains("Upload of file named '" + sLocal + "' to backup cloud server failed with error: Container 'missing' does not exist", sResult);
            Assert.Empty(Directory.GetFiles(sPrim));
        }

        [Fact]
        public void FailedSignInIsReported()
        {
            // Pointing CLOUDFILES_STORE at a folder that does not exist makes the stub's
            // Authenticate throw, and the test checks only the start of the message the program
            // reports.
            _run.Store = Path.Combine(_run.Home, "no-such-store");

            Assert.Contains("Authentication (Prim) for Upload of '", _run.Start("134502", "delete", "primary", "report.pdf"));
        }

        [Fact]
        public void MissingObjectOrContainerIsReported()
        {
            // One empty container covers three failures: a missing object on download, a missing
            // object on delete, and a never-created container on list. Each message carries the
            // stub's exception text.
            _run.Container("primary");

            Assert.Contains("failed with error: Object 'report.pdf' does not exist in container 'primary'",
                _run.Start("134502", "download", "primary", "report.pdf", _run.LocalPath("report.pdf")));
            Assert.Contains("failed on primary container with error: Object 'report.pdf' does not exist",
                _run.Start("134502", "delete", "primary", "report.pdf"));
            Assert.Contains("failed with error: Container 'docs' does not exist", _run.Start("134502", "list", "docs"));
        }
        [Theory]
        [InlineData("report.ZX")]
        [InlineData("report.x")]
        [InlineData("report.z")]
        public void UploadAndDownloadTakeTheModeFromTheNameEnding(string sName)
        {
            string sPrim = _run.Container("primary");
            // The mode comes from the object name, not from the local file's .pdf extension.
            string sLocal = _run.LocalFile("report.pdf", Content);

            Assert.Equal("42.31,N1,134502\n\n", _run.Start("134502", "upload", "primary", sName, sLocal));
            byte[] abStored = File.ReadAllBytes(Path.Combine(sPrim, sName));
            // Deleting the local copy makes the later download create the file rather than
            // overwrite it.
            File.Delete(sLocal);
            // Names ending in x or X must be stored in a changed form. A download under a
            // different N1ATTACHER_ENCRYPTION_KEY must then fail with a decrypting error, and the
            // key is restored before the final download.
            if (sName.ToLower().EndsWith("x"))
            {
                Assert.NotEqual(Content, abStored);
                string sKey = _run.EncryptionKey;
                _run.EncryptionKey = "other-k1";
                Assert.Contains("Decrypting of existing file named", _run.Start("134502", "download", "primary", sName, sLocal));
                _run.EncryptionKey = sKey;
            }

            Assert.Equal("42.31,N1,134502\n\n", _run.Start("134502", "download", "primary", sName, sLocal));
            Assert.Equal(Content, File.ReadAllBytes(sLocal));
        }

        [Fact]
        public void ShortNamesTakeTheRuleByTheirLastCharacter()
        {
            string sPrim = _run.Container("primary");
            string sLocal = _run.LocalFile("report.pdf", Content);

            // The one-character name 'x' still ends in x, so its stored bytes differ from the
            // content, yet it downloads back to the original.
            Assert.Equal("42.31,N1,134502\n\n", _run.Start("134502", "upload", "primary", "x", sLocal));
            Assert.NotEqual(Content, File.ReadAllBytes(Path.Combine(sPrim, "x")));
            Assert.Equal("42.31,N1,134502\n\n", _run.Start("134502", "download", "primary", "x", _run.LocalPath("back.pdf")));
            Assert.Equal(Content, File.ReadAllBytes(_run.LocalPath("back.pdf")));

            // An empty object name reaches the stub's object-path check and is reported as a
            // failed primary upload.
            Assert.Contains("to primary cloud server failed with error: Object name is empty", _run.Start("134502", "upload", "primary", "", sLocal));
        }
    }
}
