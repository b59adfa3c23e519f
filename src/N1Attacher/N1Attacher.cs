/*
 * Moves one local file to and from a named object in Rackspace Cloud Files, keeping an optional
 * second copy in a backup container, and can compress and encrypt the file on the way up and undo
 * both on the way down. Each public operation opens a primary and, when a backup container was
 * given, a backup connection through GetConnection, then calls a private helper that works on the
 * primary first and the backup second. Compression and encryption stage their output in a per-user
 * temp folder under fixed names built from the local file's name, so Upload must compress before
 * it encrypts and Download must decrypt before it expands. Upload, download and delete methods
 * return null on success and an error message otherwise instead of throwing.
 */
using System;
using System.IO;
using Rackspace.Cloudfiles;
using System.Security.Cryptography;
using System.Text;
using System.IO.Compression;
using System.Collections.Generic;

namespace N1Attacher
{
    /// <summary>
    /// Each of these exception types adds only the parameterless and message constructors of
    /// Exception.
    /// </summary>
    public class AuthenticationFailedException : Exception
    {
        public AuthenticationFailedException() { }
        public AuthenticationFailedException(string message) : base(message) { }
    }
    public class CloudFilesException : Exception
    {
        public CloudFilesException() { }
        public CloudFilesException(string message) : base(message) { }
    }
    public class ContainerNameException : Exception
    {
        public ContainerNameException() { }
        public ContainerNameException(string message) : base(message) { }
    }
    public class ObjectNameException : Exception
    {
        public ObjectNameException() { }
        public ObjectNameException(string message) : base(message) { }
    }
    public class ContainerNotFoundException : Exception
    {
        public ContainerNotFoundException() { }
        public ContainerNotFoundException(string message) : base(message) { }
    }
    public class ObjectNotFoundException : Exception
    {
        public ObjectNotFoundException() { }
        public ObjectNotFoundException(string message) : base(message) { }
    }
    public class CDNNotEnabledException : Exception
    {
        public CDNNotEnabledException() { }
        public CDNNotEnabledException(string message) : base(message) { }
    }
    public class TTLLengthException : Exception
    {
        public TTLLengthException() { }
        public TTLLengthException(string message) : base(message) { }
    }
    public class InvalidETagException : Exception
    {
        public InvalidETagException() { }
        public InvalidETagException(string message) : base(message) { }
    }
    public class ContainerNotEmptyException : Exception
    {
        public ContainerNotEmptyException() { }
        public ContainerNotEmptyException(string message) : base(message) { }
    }
    public class UnauthorizedException : Exception
    {
        public UnauthorizedException() { }
        public UnauthorizedException(string message) : base(message) { }
    }

    public class N1Attacher
    {
        /// <summary>
        /// Key looked up in each dictionary that GetObjectList returns; its value is the object's
        /// name in the container.
        /// </summary>
        const string NAME_KEY = "name";

        /// <summary>
        /// The primary pair is used by GetConnection when it is asked for Prim, the backup pair
        /// when it is asked for Back.
        /// </summary>
        const string CF_USER_HOST_PRIM = "YOUR_CLOUDFILES_USER";
        const string CF_KEY_PRIM = "YOUR_CLOUDFILES_API_KEY";

        const string CF_USER_HOST_BACK = "YOUR_CLOUDFILES_USER";
        const string CF_KEY_BACK = "YOUR_CLOUDFILES_API_KEY";

        // Eight characters, set by the user: the files stored encrypted can be read only with it.
        static readonly string ENCRYPTION_KEY = Environment.GetEnvironmentVariable("N1ATTACHER_ENCRYPTION_KEY");

        /// <summary>
        /// Set once by the constructor; a null backup container is what DoesBackup reads as having
        /// no backup, and every backup step is skipped.
        /// </summary>
        private string _sContainerPrim = null;
        private string _sContainerBack = null;
        private string _sNameInContainer = null;

        private string _sLocalFilePath = null;

        /// <summary>
        /// The container argument holds the primary name and, after a semicolon, the backup name:
        /// "docs;docsbak" gives primary "docs" and backup "docsbak", "docs" gives a null backup,
        /// and "docs;" gives an empty but non-null backup name, so DoesBackup is true. Parts after
        /// the second are ignored.
        /// </summary>
        public N1Attacher(string sContainer, string sNameInContainer, string sFullPath)
        {
            string[] asPrimBack = sContainer.Split(';');
            _sContainerPrim = asPrimBack[0];
            if (asPrimBack.Length > 1)
                _sContainerBack = asPrimBack[1];
            else
                _sContainerBack = null;

            _sNameInContainer = sNameInContainer;
            _sLocalFilePath = sFullPath;
        }

        /// <summary>
        /// Chooses which credential pair and container GetConnection and the helpers work with.
        /// </summary>
        public enum eePrimOrBack
        {
            Prim,
            Back
        };

        /// <summary>
        /// Builds a client and a connection from the chosen credentials and authenticates it.
        /// Asking for Back when there is no backup container returns true with null connection and
        /// client; SaveObjectToCloudfiles tests that null, while the other helpers test DoesBackup.
        /// On any exception the outputs are null, false is returned, and sProblems names the side
        /// and the local file.
        /// </summary>
        private bool GetConnection(out Connection connOut, out CF_Client clientOut, eePrimOrBack ePrimOrBack, out string sProblems)
        {
            if (!DoesBackup() && (ePrimOrBack == eePrimOrBack.Back))
            {
                sProblems = null;
                connOut = null;
                clientOut = null;
                return true;
            }

            UserCredentials ucCredentials;

            try
            {
                if (ePrimOrBack == eePrimOrBack.Prim)
                    ucCredentials = new UserCredentials(CF_USER_HOST_PRIM, CF_KEY_PRIM);
                else
                    ucCredentials = new UserCredentials(CF_USER_HOST_BACK, CF_KEY_BACK);
                clientOut = new CF_Client();
                connOut = new CF_Connection(ucCredentials, clientOut);
                // Authentication is the step that contacts the service, so a bad credential or
                // network failure lands in the catch below, not later during the transfer.
                connOut.Authenticate();

                sProblems = null;
                return true;
            }
            catch (Exception ex)
            {
                sProblems = "Authentication (" + ePrimOrBack.ToString() + ") for Upload of '" + _sLocalFilePath + "' failed with error: " + ex.Message;
                connOut = null;
                clientOut = null;
                return false;
            }
        }

        /// <summary>
        /// Uploads the local file unchanged under the object name; no temp files are made.
        /// </summary>
        public string UploadSimple()
        {
            Connection connectionPrim, connectionBack;
            CF_Client clientPrim, clientBack;
            string sProblems;

            // The primary connection is opened first and a failure stops the call at once; a
            // backup failure also returns before anything is written, so neither container
            // changes.
            if (!GetConnection(out connectionPrim, out clientPrim, eePrimOrBack.Prim, out sProblems))
                return sProblems;
            if (!GetConnection(out connectionBack, out clientBack, eePrimOrBack.Back, out sProblems))
                return sProblems;

            string sFullPath = this._sLocalFilePath;

            try
            {
                return SaveObjectToCloudfiles(connectionPrim, connectionBack, clientPrim, clientBack, sFullPath);
            }
            catch (Exception ex)
            {
                return "Saved To Cloud of '" + sFullPath + "' failed with error: " + ex.Message;
            }
        }

        /// <summary>
        /// Connections are opened before any staging, so an authentication failure leaves no temp
        /// files behind.
        /// </summary>
        public string Upload( bool bCompressed, bool bEncrypted)
        {
            Connection connectionPrim, connectionBack;
            CF_Client clientPrim, clientBack;
            string sProblems;

            if (!GetConnection(out connectionPrim, out clientPrim, eePrimOrBack.Prim, out sProblems))
                return sProblems;
            if (!GetConnection(out connectionBack, out clientBack, eePrimOrBack.Back, out sProblems))
                return sProblems;

            string sFullPath = this._sLocalFilePath;
            // With compression, the upload source becomes the staged copy in the temp folder
            // instead of the local file.
            if (bCompressed)
            {
                try
                {
                    Compress();
                    sFullPath = TempFileZip;
                }
                catch (Exception ex)
                {
                    return "Compress of '" + _sLocalFilePath + "' failed with error: " + ex.Message;
                }
            }

            string sPathToKeepUploaded = sFullPath;
            // EncryptFile takes TempFileZip as input when bCompressed is true, which is why
            // compression must already have run; its output is TempFileEncrypted, and that file is
            // what gets uploaded.
            if (bEncrypted)
            {
                try
                {
                    EncryptFile(bCompressed);
                    sPathToKeepUploaded = TempFileEncrypted;
                }
                catch (Exception ex)
                {
                    return "Encrypt of '" + sFullPath + "' failed with error: " + ex.Message;
                }
            }

            try
            {
                return SaveObjectToCloudfiles(connectionPrim, connectionBack, clientPrim, clientBack, sPathToKeepUploaded);
            }
            catch (Exception ex)
            {
                return "Save to Cloud of '" + sPathToKeepUploaded + "' failed with error: " + ex.Message;
            }
        }

        /// <summary>
        /// Replaces the local file with the stored object as it is, with no decryption or
        /// expansion.
        /// </summary>
        public string DownloadSimple()
        {
            Connection connectionPrim, connectionBack;
            CF_Client clientPrim, clientBack;
            string sProblems;

            if (!GetConnection(out connectionPrim, out clientPrim, eePrimOrBack.Prim, out sProblems))
                return sProblems;
            if (!GetConnection(out connectionBack, out clientBack, eePrimOrBack.Back, out sProblems))
                return sProblems;

            try
            {
                // The existing local file is removed first, and a failure to remove it ends the
                // call before any download; if the download then fails, the local file is gone.
                if (File.Exists(_sLocalFilePath))
                {
                    File.Delete(_sLocalFilePath);
                }
            }
            catch (Exception ex)
            {
                return "Clearing of existing file named '" + _sLocalFilePath + "' failed with error: " + ex.Message;
            }

            try
            {
                return SaveObjectLocally(connectionPrim, connectionBack, clientPrim, clientBack, _sLocalFilePath);
            }
            catch (Exception ex)
            {
                return "Download of file named '" + _sLocalFilePath + "' failed with error: " + ex.Message;
            }
        }

        /// <summary>
        /// Unlike the other public methods it opens no connections itself:
        /// SaveObjectLocally(string) does that, opening the backup only when the primary fails.
        /// </summary>
        public string Download(bool bCompressed, bool bEncrypted)
        {

            string sErr;

            try
            {
                if (File.Exists(_sLocalFilePath))
                {
                    File.Delete(_sLocalFilePath);
                }
            }
            catch (Exception ex)
            {
                return "Delete current version of '" + _sLocalFilePath + "' failed with error: " + ex.Message;
            }

            string sPathToKeepLocal = null;
            string sPathDecrypt = null;
            // Chooses where the download lands and where decryption writes. Encrypted and
            // compressed: download to TempFileEncrypted, decrypt into TempFileZip, then Expand
            // moves it to the local path. Compressed only: download to TempFileZip, then expand.
            // Encrypted only: download to TempFileEncrypted and decrypt straight into the local
            // path. Neither: download to the local path.
            if (!bCompressed && !bEncrypted)
            {
                sPathToKeepLocal = _sLocalFilePath;
            }
            else if (bCompressed && bEncrypted)
            {
                sPathToKeepLocal = TempFileEncrypted;
                sPathDecrypt = TempFileZip;
            }
            else if (bCompressed && !bEncrypted)
            {
                sPathToKeepLocal = TempFileZip;
            }
            else if (!bCompressed && bEncrypted)
            {
                sPathToKeepLocal = TempFileEncrypted;
                sPathDecrypt = _sLocalFilePath;
            }

            try
            {
                // The landing file is cleared first; in the plain case it is the local file
                // already deleted above, and File.Exists then returns false.
                if (File.Exists(sPathToKeepLocal))
                {
                    File.Delete(sPathToKeepLocal);
                }
            }
            catch (Exception ex)
            {
                return "Clearing of existing file named '" + sPathToKeepLocal + "' failed with error: " + ex.Message;
            }

            try
            {
                sErr = SaveObjectLocally(sPathToKeepLocal);
                if (sErr != null)
                {
                    return sErr;
                }
            }
            catch (Exception ex)
            {
                return "Download of file named '" + _sLocalFilePath + "' failed with error: " + ex.Message;
            }

            // Decryption must come before expansion, because Expand reads TempFileZip, which the
            // compressed and encrypted case fills only by decrypting.
            if (bEncrypted)
            {
                try
                {
                    DecryptFile(sPathDecrypt);
                }
                catch (Exception ex)
                {
                    return "Decrypting of existing file named '" + sPathDecrypt + "' failed with error: " + ex.Message;
                }
            }
            if (bCompressed)
            {
                try
                {
                    Expand();
                }
                catch (Exception ex)
                {
                    return "Expanding of existing file named '" + _sLocalFilePath + "' failed with error: " + ex.Message;
                }
            }
            // Temp files are left in place; TempFilesClear removes them.
            return null;
        }

        /// <summary>
        /// Removes the object from the primary container and, when there is one, from the backup.
        /// </summary>
        public string Delete()
        {
            Connection connectionPrim, connectionBack;
            CF_Client clientPrim, clientBack;
            string sProblems;

            if (!GetConnection(out connectionPrim, out clientPrim, eePrimOrBack.Prim, out sProblems))
                return sProblems;
            if (!GetConnection(out connectionBack, out clientBack, eePrimOrBack.Back, out sProblems))
                return sProblems;

            try
            {
                return DeleteObjectFromContainer(connectionPrim, connectionBack, clientPrim, clientBack);
            }
            catch (Exception ex)
            {
                return "Delete of '" + _sNameInContainer + "' failed with error: " + ex.Message;
            }
        }

        /// <summary>
        /// Builds one text block listing object names from the primary and then the backup
        /// container. On success it returns the list, not null, so callers cannot tell success from
        /// failure by a null result.
        /// </summary>
        public string ListAll()
        {
            Connection connectionPrim, connectionBack;
            CF_Client clientPrim, clientBack;
            string sProblems;

            if (!GetConnection(out connectionPrim, out clientPrim, eePrimOrBack.Prim, out sProblems))
                return sProblems;
            if (!GetConnection(out connectionBack, out clientBack, eePrimOrBack.Back, out sProblems))
                return sProblems;

            try
            {
                string[] asList = ListAllObjectsInContainer(connectionPrim, clientPrim, _sContainerPrim);
                string sTheList = "Contents of Primary Container: " + Environment.NewLine + Environment.NewLine;
                foreach (string sItem in asList)
                {
                    sTheList = sTheList + sItem + Environment.NewLine;
                }

                // Without a backup the backup connection is null, so this test keeps it from being
                // used.
                if (DoesBackup())
                {
                    sTheList = sTheList + Environment.NewLine + Environment.NewLine;
                    sTheList = sTheList + "Contents of Backup Container: " + Environment.NewLine + Environment.NewLine;
                    asList = ListAllObjectsInContainer(connectionBack, clientBack, _sContainerBack);
                    foreach (string sItem in asList)
                    {
                        sTheList = sTheList + sItem + Environment.NewLine;
                    }
                }

                return sTheList;
            }
            catch (Exception ex)
            {
                return "List of '" + _sNameInContainer + "' failed with error: " + ex.Message;
            }
        }


        /// <summary>
        /// Only a primary failure is reported. Once the primary delete succeeds, an error in the
        /// backup delete is caught and dropped and null is returned, so the backup may still hold
        /// the object.
        /// </summary>
        private string DeleteObjectFromContainer(
            Connection connPrim, Connection connBack,
            CF_Client clientPrim, CF_Client clientBack)
        {
            CF_Container container;
            try
            {
                container = new CF_Container(connPrim, clientPrim, _sContainerPrim);
                container.DeleteObject(_sNameInContainer);
            }
            catch (Exception ex)
            {
                return "Deletion of file named " + this._sLocalFilePath + " failed on primary container with error: " + ex.Message;
            }

            if (DoesBackup())
            {
                try
                {
                    container = new CF_Container(connBack, clientBack, _sContainerBack);
                    container.DeleteObject(_sNameInContainer);
                }
                catch { }
            }

            return null;
        }

        /// <summary>
        /// Returns the names in the order GetObjectList gives them; an empty container gives an
        /// empty array.
        /// </summary>
        private string[] ListAllObjectsInContainer(Connection conn, Client client, string sContainer)
        {
            CF_Container container = new CF_Container(conn, client, sContainer);
            List<Dictionary<string, string>> omList = container.GetObjectList(true);
            string[] asList = new string[omList.Count];
            int i = 0;
            foreach (Dictionary<string, string> om in omList)
            {
                asList[i++] = om[NAME_KEY];
            }

            return asList;
        }

        /// <summary>
        /// Downloads from the primary container and falls back to the backup only if the primary
        /// throws. When both fail, the primary's message is returned and the backup's error is
        /// dropped; null means one of them wrote the file.
        /// </summary>
        private string SaveObjectLocally(Connection connectionPrim, Connection connectionBack, CF_Client clientPrim, CF_Client clientBack, string sFullPath)
        {

            string sProblemPrimary = null;
            CF_Container container;
			CF_Object objectRequested;
            string sProblems;

            try
            {
                container = new CF_Container(connectionPrim, clientPrim, _sContainerPrim);
                objectRequested = new CF_Object(connectionPrim, container, clientPrim, _sNameInContainer);
                objectRequested.SaveToFile(sFullPath, true);
                return null;
            }
            catch (Exception ex)
            {
                sProblemPrimary = "Download of file named '" + _sLocalFilePath + "' failed with error: " + ex.Message;
            }

            // Without a backup the primary's message is the result.
            if (DoesBackup())
            {
                try
                {
                    container = new CF_Container(connectionBack, clientBack, _sContainerBack);
                    objectRequested = new CF_Object(connectionBack, container, clientBack, _sNameInContainer);
                    objectRequested.SaveToFile(sFullPath, true);
                    sProblems = null;
                }
                catch
                {
                    sProblems = sProblemPrimary;
                }
            }
            else
            {
                sProblems = sProblemPrimary;
            }

            return sProblems;
        }

        /// <summary>
        /// Same primary-then-backup fallback as the overload above, but it opens each connection
        /// itself, so the backup is authenticated only when the primary fails. A failed backup
        /// authentication or download returns the primary's problem.
        /// </summary>
        private string SaveObjectLocally(string sFullPath)
        {

            string sProblemAll = null;
            Connection connectionPrim, connectionBack;
            CF_Client clientPrim, clientBack;
            string sProblem;
            CF_Container container;
            CF_Object objectRequested;

            try
            {
                if (GetConnection(out connectionPrim, out clientPrim, eePrimOrBack.Prim, out sProblem))
                {
                    container = new CF_Container(connectionPrim, clientPrim, _sContainerPrim);
                    objectRequested = new CF_Object(connectionPrim, container, clientPrim, _sNameInContainer);
                    objectRequested.SaveToFile(sFullPath, true);
                    return null;
                }
                else
                    sProblemAll = sProblem;
            }
            catch (Exception ex)
            {
                sProblemAll = "Download of file named '" + _sLocalFilePath + "' failed with error: " + ex.Message;
            }

            // No backup container: the primary's problem, authentication or download, is final.
            if (!DoesBackup())
                return sProblemAll;

            try
            {
                if (GetConnection(out connectionBack, out clientBack, eePrimOrBack.Back, out sProblem))
                {
                    container = new CF_Container(connectionBack, clientBack, _sContainerBack);
                    objectRequested = new CF_Object(connectionBack, container, clientBack, _sNameInContainer);
                    objectRequested.SaveToFile(sFullPath, true);
                    return null;
                }
                else
                    return sProblemAll;
            }
            catch
            {
                return sProblemAll;
            }
        }

        /// <summary>
        /// Writes the file to the primary container and then, if a backup connection exists, to the
        /// backup. If the backup write throws, the primary object just written is deleted so the
        /// two containers don't disagree, and a failure of that delete is ignored. Null means every
        /// write that was tried succeeded.
        /// </summary>
        private string SaveObjectToCloudfiles(Connection connectionPrim, Connection connectionBack, CF_Client clientPrim, CF_Client clientBack, string sFullPath)
        {
            CF_Container container;
			CF_Object objectRequested;

            try
            {
                container = new CF_Container(connectionPrim, clientPrim, _sContainerPrim);
                objectRequested = new CF_Object(connectionPrim, container, clientPrim, _sNameInContainer);
                objectRequested.WriteFromFile(sFullPath);
            }
            catch (Exception ex)
            {
                return "Upload of file named '" + _sLocalFilePath + "' to primary cloud server failed with error: " + ex.Message;
            }

            // A null backup connection comes from GetConnection when there is no backup container.
            if (connectionBack != null)
            {
                try
                {
                    container = new CF_Container(connectionBack, clientBack, _sContainerBack);
                    objectRequested = new CF_Object(connectionBack, container, clientBack, _sNameInContainer);
                    objectRequested.WriteFromFile(sFullPath);
                }
                catch (Exception ex)
                {
                    // A fresh container handle on the primary connection is made for the rollback
                    // delete.
                    container = new CF_Container(connectionPrim, clientPrim, _sContainerPrim);
                    try
                    {
                        container.DeleteObject(_sNameInContainer);
                    }
                    catch { }
                    return "Upload of file named '" + _sLocalFilePath + "' to backup cloud server failed with error: " + ex.Message;
                }

            }

            return null;

        }

        /// <summary>
        /// Stages the local file as TempFileZip. Because IsAlreadyCompressed returns true, the file
        /// is only copied into the temp folder under its own name; the GZip branch runs only if
        /// that property returns false.
        /// </summary>
        private void Compress()
        {
            string fileToCompress = this._sLocalFilePath;
            string fileToCreate = TempFileZip;

            // File.Copy without the overwrite flag throws when the target exists, so a leftover
            // staged file from an earlier run is deleted first.
            if (File.Exists(fileToCreate))
            {
                File.Delete(fileToCreate);
            }

            if (IsAlreadyCompressed)
            {
                File.Copy(fileToCompress, fileToCreate);
            }
            else
            {
                FileInfo fi = new FileInfo(fileToCompress);
                using (FileStream inFile = fi.OpenRead())
                using (FileStream outFile = File.Create(fileToCreate))
                using (GZipStream Compress = new GZipStream(outFile, CompressionMode.Compress))
                {
                    CopyTo(inFile, Compress);
                    Compress.Close();
                    outFile.Close();
                    inFile.Close();
                }
            }
        }

        /// <summary>
        /// Copies in 2048-byte chunks until Read returns 0 and returns the bytes copied: a
        /// 5000-byte source reads 2048, 2048, 904, then 0, and 5000 is returned.
        /// </summary>
        public static long CopyTo(Stream source, Stream destination)
        {
            byte[] buffer = new byte[2048];
            int bytesCopied;
            long fileLen = 0;

            while ((bytesCopied = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                destination.Write(buffer, 0, bytesCopied);
                fileLen += bytesCopied;
            }
            return fileLen;

        }

        /// <summary>
        /// True whenever a backup name was parsed, even an empty one.
        /// </summary>
        private bool DoesBackup()
        {
            return (_sContainerBack != null);
        }

        /// <summary>
        /// Chooses between copying and GZip in Compress and Expand and whether TempFileZip gets the
        /// ".n1zip" suffix; it returns true, so the copy paths and the plain name are the ones
        /// taken.
        /// </summary>
        private bool IsAlreadyCompressed
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Turns TempFileZip back into the local file: a move when IsAlreadyCompressed is true,
        /// otherwise GZip decompression into a newly created local file. Either way the staged file
        /// is the input and the local path is replaced.
        /// </summary>
        private void Expand()
        {
            string fileToDecompress = TempFileZip;
            string outFile = this._sLocalFilePath;

            // FileInfo.MoveTo throws when the destination exists, so the local file is removed
            // first.
            if (File.Exists(_sLocalFilePath))
            {
                File.Delete(_sLocalFilePath);
            }

            FileInfo fiDecompress = new FileInfo(fileToDecompress);
            if (IsAlreadyCompressed)
            {
                try
                {
                    fiDecompress.MoveTo(_sLocalFilePath);
                }
                catch
                {
                    // If the move fails, for example across volumes, the staged file is copied and
                    // then deleted, with the same result.
                    fiDecompress.CopyTo(_sLocalFilePath);
                    fiDecompress.Delete();
                }
            }
            else
            {
                using (FileStream inFile = fiDecompress.OpenRead())
                using (FileStream outFileStream = File.Create(outFile))
                using (GZipStream Decompress = new GZipStream(inFile, CompressionMode.Decompress))
                {
                    CopyTo(Decompress, outFileStream);
                    Decompress.Close();
                    outFileStream.Close();
                    inFile.Close();
                }
            }
        }

        /// <summary>
        /// Encrypts TempFileZip when the upload is compressed, otherwise the local file, into
        /// TempFileEncrypted, using Rijndael with its defaults, CBC mode and PKCS7 padding, and a
        /// 128-bit block.
        /// </summary>
        private void EncryptFile(bool bCompressed)
        {
            string fileToEncrypt;
            if (bCompressed)
                fileToEncrypt = TempFileZip;
            else
                fileToEncrypt = _sLocalFilePath;
            string outFile = TempFileEncrypted;
            UnicodeEncoding encoder = new UnicodeEncoding();
            // UTF-16 uses two bytes per character, so an eight-character key gives 16 bytes, a key
            // size Rijndael accepts; a key of another length can make CreateEncryptor throw.
            byte[] secretKey = encoder.GetBytes(ENCRYPTION_KEY);
            RijndaelManaged RMCrypto = new RijndaelManaged();
            using (FileStream fsCrypt = new FileStream(outFile, FileMode.Create))
            using (CryptoStream cs = new CryptoStream(fsCrypt,
                RMCrypto.CreateEncryptor(secretKey, secretKey),
                CryptoStreamMode.Write))
            using (FileStream fsIn = new FileStream(fileToEncrypt, FileMode.Open))
            {
                int data;
                // Bytes are moved one at a time through the CryptoStream; closing it writes the
                // final padded block, so 20 input bytes come out as 32.
                while ((data = fsIn.ReadByte()) != -1)
                    cs.WriteByte((byte)data);
                fsIn.Close();
                cs.Close();
                fsCrypt.Close();
            }
        }

        /// <summary>
        /// Reverses EncryptFile with the same key bytes: reads TempFileEncrypted through a
        /// decrypting CryptoStream and writes the plain bytes to the path given, which Download
        /// sets to TempFileZip or the local file.
        /// </summary>
        private void DecryptFile(string sPathDecrypted)
        {

            string fileToDecrypt = TempFileEncrypted;
            UnicodeEncoding encoder = new UnicodeEncoding();
            byte[] secretKey = encoder.GetBytes(ENCRYPTION_KEY);
            RijndaelManaged RMCrypto = new RijndaelManaged();
            using (FileStream fsCrypt = new FileStream(fileToDecrypt, FileMode.Open, FileAccess.Read))
            using (CryptoStream cs = new CryptoStream(fsCrypt,
                RMCrypto.CreateDecryptor(secretKey, secretKey),
                CryptoStreamMode.Read))
            using (FileStream fsOut = new FileStream(sPathDecrypted, FileMode.Create))
            {
                int data;
                // Reading stops at -1; the padding is removed at the last block, so the output has
                // the original length.
                while ((data = cs.ReadByte()) != -1)
                    fsOut.WriteByte((byte)data);
                fsOut.Close();
                cs.Close();
                fsCrypt.Close();
            }
        }

        /// <summary>
        /// Staging path for the compressed file: the local file's name inside the temp folder, with
        /// ".n1zip" added only when IsAlreadyCompressed is false. For a local file
        /// "C:\docs\report.pdf" and a system temp path "C:\Temp\" it is
        /// "C:\Temp\N1Attach\report.pdf".
        /// </summary>
        private string TempFileZip
        {
            get
            {
                FileInfo fi = new FileInfo(_sLocalFilePath);
                string sTempFile;
                if (IsAlreadyCompressed)
                {
                    sTempFile = GetTempFolder() + fi.Name;
                }
                else
                {
                    sTempFile = GetTempFolder() + fi.Name + ".n1zip";
                }
                return sTempFile;
            }

        }

        /// <summary>
        /// Staging path for encrypted data, the same name plus ".enc":
        /// "C:\Temp\N1Attach\report.pdf.enc" for the example above. Upload writes it and Download
        /// fills it before decryption.
        /// </summary>
        private string TempFileEncrypted
        {
            get
            {
                FileInfo fi = new FileInfo(_sLocalFilePath);
                string sTempFile = GetTempFolder() + fi.Name + ".enc";
                return sTempFile;
            }

        }

        /// <summary>
        /// Deletes every file directly in the temp folder, including staged files of other local
        /// files; subfolders are not touched.
        /// </summary>
        public void TempFilesClear()
        {
            string sFolderName = GetTempFolder();

            string[] sFiles = Directory.GetFiles(sFolderName);
            foreach (string sItem in sFiles)
            {
                FileInfo fi = new FileInfo(sItem);
                fi.Delete();
            }
        }

        /// <summary>
        /// Path.GetTempPath ends with a separator and the subfolder name ends with a backslash, so
        /// file names can be appended directly. The folder is created on first use.
        /// </summary>
        private string GetTempFolder()
        {
            string appTempDir = Path.GetTempPath() + @"N1Attach\";
            if (!Directory.Exists(appTempDir))
            {
                Directory.CreateDirectory(appTempDir);
            }
            return appTempDir;
        }


        /// <summary>
        /// Encrypts TempFileZip into TempFileEncrypted, like EncryptFile, but derives key and IV
        /// from ENCRYPTION_KEY with PBKDF2 and reads the whole input into memory first, so the
        /// input must fit in one array and its length in an int.
        /// </summary>
        private void EncryptFileAlt()
        {
            string fileToEncrypt = TempFileZip;
            string fileAfterEncrypt = TempFileEncrypted;

            byte[] saltBytes = Encoding.Unicode.GetBytes(ENCRYPTION_KEY);
            // The salt is the UTF-16 bytes of the password itself, 16 bytes for eight characters;
            // Rfc2898DeriveBytes needs a salt of at least 8 bytes, so keys shorter than four
            // characters make this constructor throw.
            Rfc2898DeriveBytes pbkdfPassword = new Rfc2898DeriveBytes(ENCRYPTION_KEY, saltBytes);

            RijndaelManaged RMCrypto = new RijndaelManaged();
            // Rijndael defaults to a 256-bit key and 128-bit block, so 32 bytes are taken for the
            // key, then the next 16 from the same derivation stream for the IV. The order matters:
            // DecryptFileAlt draws them the same way to get the same values.
            RMCrypto.Key = pbkdfPassword.GetBytes(RMCrypto.KeySize / 8);
            RMCrypto.IV = pbkdfPassword.GetBytes(RMCrypto.BlockSize / 8);

            ICryptoTransform ct = RMCrypto.CreateEncryptor();

            FileStream fsEncrypt = new FileStream(fileToEncrypt, FileMode.Open, FileAccess.Read);

            byte[] dataToEncrypt = new byte[fsEncrypt.Length];

            fsEncrypt.Read(dataToEncrypt, 0, (int)fsEncrypt.Length);

            FileStream fsEncrypted =
                new FileStream(fileAfterEncrypt, FileMode.Create, FileAccess.Write);
            CryptoStream cryptostream =
                new CryptoStream(fsEncrypted, ct, CryptoStreamMode.Write);

            // FlushFinalBlock writes the padded last block; without it the encrypted file would be
            // cut short.
            cryptostream.Write(dataToEncrypt, 0, (int)fsEncrypt.Length);
            cryptostream.FlushFinalBlock();


            RMCrypto.Clear();
            cryptostream.Close();
            fsEncrypt.Close();
            fsEncrypted.Close();
        }
        /// <summary>
        /// Reads TempFileEncrypted, decrypts it with the key and IV derived as in EncryptFileAlt,
        /// and writes the result to TempFileZip, replacing any earlier file there.
        /// </summary>
        private void DecryptFileAlt()
        {
            string fileAfterEncrypt = TempFileEncrypted;
            string fileToDecrypt = TempFileZip;
            if (File.Exists(fileToDecrypt))
            {
                File.Delete(fileToDecrypt);
            }

            byte[] saltBytes = Encoding.Unicode.GetBytes(ENCRYPTION_KEY);
            Rfc2898DeriveBytes pbkdfPassword = new Rfc2898DeriveBytes(ENCRYPTION_KEY, saltBytes);

            RijndaelManaged RMCrypto = new RijndaelManaged();
            RMCrypto.Padding = PaddingMode.None;
            RMCrypto.Key = pbkdfPassword.GetBytes(RMCrypto.KeySize / 8);
            RMCrypto.IV = pbkdfPassword.GetBytes(RMCrypto.BlockSize / 8);

            ICryptoTransform ct = RMCrypto.CreateDecryptor();

            FileStream fsCrypt = new FileStream(fileAfterEncrypt, FileMode.Open, FileAccess.Read);

            CryptoStream cs = new CryptoStream(fsCrypt, ct, CryptoStreamMode.Read);
            byte[] bufDecrypted = new byte[fsCrypt.Length];


            // The buffer is sized to the encrypted length, and decrypted data is never longer than
            // that; len, not the buffer size, is the count written to the output file.
            int len = cs.Read(bufDecrypted, 0, (int)fsCrypt.Length);

            FileStream fsDecrypted =
                new FileStream(fileToDecrypt, FileMode.Create, FileAccess.Write);
            fsDecrypted.Write(bufDecrypted, 0, len);
            fsDecrypted.Flush();


            RMCrypto.Clear();
            cs.Close();
            fsCrypt.Close();
            fsDecrypted.Close();
        }

    }
}
