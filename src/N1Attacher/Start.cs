/*
 * Command-line entry point that reads up to five positional arguments into static fields, then
 * either writes a help text or builds an N1Attacher and sends the lower-cased action to its
 * upload, download, delete or list operation. Upload and download choose a compressed and/or
 * encrypted mode from the object name's ending, and fall back to the simple variant otherwise.
 * Every outcome, including help and unknown actions, is reported by overwriting a single result
 * file.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.IO;
using System.Linq;
namespace N1Attacher
{
	class Start
	{
		/// <summary>
		/// First field of the header line that PostMessage writes.
		/// </summary>
		const string _sVersion = "42.31";

		const string _sN1orBRIMEBEX = "N1";
		static void Main(string[] args)
		{
			// Arguments are positional, and any missing trailing ones leave their fields null. For
			// example, "list" given only a container leaves the object name and local path null.
			if (args.Length > 0)
				_sTimeStamp = args[0];
			if (args.Length > 1)
				_sAction  = args[1].ToLower();
			if (args.Length > 2)
				_sContainerName = args[2];
			if (args.Length > 3)
				_sNameInContainer = args[3];
			if (args.Length > 4)
				_sLocalFilePath = args[4];

			// With fewer than three arguments there is no container name, so only help is written.
			// With one or two arguments the result file still gets the timestamp header.
			if (args.Length <= 2)
			{
				ReturnHelpMessage();
			}
			else
			{
				N1Attacher a = new N1Attacher(_sContainerName, _sNameInContainer, _sLocalFilePath);
				a.TempFilesClear(); // Regardless of the command, clear any old files that any past run might have left.

				// The action was lower-cased, so "Upload" and "UPLOAD" both reach the upload case.
				switch (_sAction)
				{
					case "upload":
						{
							bool bCompressed, bEncrypted;
							// For example, object "data.zx" sets both flags, so Upload(true, true)
							// runs, while "data.txt" ends in "t" and uses UploadSimple.
							if (GetModeFromName(out bCompressed, out bEncrypted))
								PostMessage(a.Upload(bCompressed, bEncrypted));
							else
								PostMessage(a.UploadSimple());
						}
						break;

					case "download":
						{
							bool bCompressed, bEncrypted;
							if (GetModeFromName(out bCompressed, out bEncrypted))
								PostMessage(a.Download(bCompressed, bEncrypted));
							else
								PostMessage(a.DownloadSimple());
						}
						break;

					case "delete":
						PostMessage(a.Delete());
						break;
					case "list":
						PostMessage(a.ListAll());
						break;
					// An empty message leaves only the version header followed by a blank line.
					case "version":
						PostMessage("");
						break;

					default:
						PostMessage("Unexpected Action = " + _sAction);
						break;
				}
			}
		}
		/// <summary>
		/// Upload and download take their mode from the last two characters of the object name:
		/// "zx" is compressed and encrypted, "x" encrypted, "z" compressed. A one-character name
		/// takes the rule by that character alone. Returns false for anything else (the simple mode).
		/// </summary>
		private static bool GetModeFromName(out bool bCompressed, out bool bEncrypted)
		{
			string sName = (_sNameInContainer ?? "").ToLower();
			string sEnd1Char = sName.Length > 0 ? sName.Substring(sName.Length - 1, 1) : "";
			// The second-to-last character counts only alongside a trailing "x". For "a.xz" only
			// compression is set, because the last character is "z".
			string sEnd2Char = sName.Length > 1 ? sName.Substring(sName.Length - 2, 1) : "";
			bEncrypted = (sEnd1Char == "x");
			bCompressed = (sEnd1Char == "z") || (bEncrypted && sEnd2Char == "z");
			return bCompressed || bEncrypted;
		}
		private static void ReturnHelpMessage()
		{
			StringBuilder sb = new StringBuilder();
			string sCRLF = Environment.NewLine;
			sb.Append("N1Attacher: uploads local files to the Rackspace Cloud Server.\t\t" + sCRLF);
			sb.Append("          : It also compresses and encrypts the files.\t\t\t\t" + sCRLF);
			sb.Append("\t \t\t \t\t\t\t\t\t\t" + sCRLF);
			sb.Append("It is normally called by N1Engine\t" + sCRLF);
			sb.Append("\t \t\t\t\t\t\t\t\t\t" + sCRLF);
			sb.Append("It requires the following command line arguments:\t\t\t     \t" + sCRLF);
			sb.Append("* Timestamp - 6 character string holding hhmmss\t\t\t\t" + sCRLF);
			sb.Append("* Action - one of the following (case insensitive)\t\t\t     \t" + sCRLF);
			sb.Append("    * Upload\t\t\t\t\t\t\t\t" + sCRLF); 
			sb.Append("    * Download\t\t\t\t\t\t\t\t" + sCRLF);
			sb.Append("    * Delete\t\t\t\t\t\t\t\t" + sCRLF);
			sb.Append("    * List\t\t\t\t\t\t\t\t\t" + sCRLF);
			sb.Append("    * Version\t\t\t\t\t\t\t\t" + sCRLF);
			sb.Append(" Container Name\t\t\t\t\t\t\t\t" + sCRLF);
			sb.Append(" Name of object in container\t\t\t\t\t\t" + sCRLF);
			sb.Append("* Full path to local file (in quotes since it might include spaces)\t     \t" + sCRLF);
			sb.Append("\t\t\t\t\t\t\t\t\t\t" + sCRLF);
			sb.Append("Results are reported in User\\AppData\\Local\\Temp\\N1Attach\\N1AttacherResult.txt" + sCRLF);
			sb.Append("\t\t\t\t\t\t\t\t\t\t" + sCRLF);
            sb.Append("Line 1 includes only the timestamp (which must match the input time stamp).  " + sCRLF);
            sb.Append("\t\t\t\t\t\t\t\t\t\t" + sCRLF);
			sb.Append("Problems (if any) appear on the lines that follow. \t\t\t     \t" + sCRLF);
			string sMsg = sb.ToString();
			PostMessage(sMsg);
		}
		/// <summary>
		/// Posts a message to the PostFile (write to file and close).
		/// </summary>
		/// <param name="sMsg"></param>
		private static void PostMessage(string sMsg)
		{
			string sPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) +
				"\\Temp\\N1Attach\\N1AttacherResult.txt";
			// Passing false for append overwrites the file, so it holds only the latest run's
			// result.
			StreamWriter sw = new StreamWriter(sPath, false);
			// With no arguments the timestamp is null and the header is skipped, leaving only the
			// message.
			if (_sTimeStamp != null)
            {
                sw.WriteLine(_sVersion + "," + _sN1orBRIMEBEX + "," + _sTimeStamp);
			}
			sw.WriteLine(sMsg);
			sw.Close();
		}

		
		private static string _sTimeStamp = null;
		private static string _sAction = null;
		private static string _sContainerName = null;
		private static string _sNameInContainer = null;
		private static string _sLocalFilePath = null;

	}  // End of class start
}  // End of Namespace N1Attacher
