using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using GalteMex.ActiveDirectory.Library;
using log4net;

namespace GalteMex.ActiveDirectory.GUI.Import
{
	/// <summary>
	/// Imports the file chosen on the first wizard page. The file forms known here are: a licence
	/// in PEM form, the CPK key as Base64 of the JSON of SerializableRSAParameters, and the batch
	/// token assignment list (one "serial,username" line per token, comma or tab separated). Any
	/// other file is refused with ImportFromFileException.
	/// </summary>
	internal class ImportFromFile : Importer
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(ImportFromFile));

		/// <summary>
		/// The file to import, set by the ChooseFile page.
		/// </summary>
		public string FileName
		{
			get; set;
		}

		protected override void DoImport(ProgressCallback progressCallback)
		{
			if (string.IsNullOrEmpty(FileName))
				throw new ImportFromFileException("No file was chosen");

			byte[] content;
			try
			{
				content = File.ReadAllBytes(FileName);
			}
			catch (Exception e)
			{
				throw new ImportFromFileException(e, "Cannot read {0}: {1}", FileName, e.Message);
			}

			progressCallback(0, "Reading " + Path.GetFileName(FileName));
			log.InfoFormat("Importing {0}", FileName);

			string text = Encoding.UTF8.GetString(content).Trim('\uFEFF', ' ', '\r', '\n', '\t');

			if (text.Contains("-----BEGIN"))
			{
				log.Info("The file holds a license");
				ImportRecord(new LicenseImportRecord(GalteMex.ActiveDirectory.Library.Licensing.Licensing.PemStringToBytes(text)));
			}
			else if (IsSerializedRsaKey(text))
			{
				log.Info("The file holds the CPK key");
				var parameters = (RSAParameters)(SerializableRSAParameters)text;
				using (var rsa = new RSACryptoServiceProvider())
				{
					rsa.ImportParameters(parameters);
					ImportRecord(new SoftTokensCpkImportRecord(rsa.ExportCspBlob(parameters.D != null)));
				}
			}
			else if (IsAssignmentList(text))
			{
				log.Info("The file holds a batch token assignment list");
				using (var stream = new MemoryStream(content))
				{
					ImportRecord(new BatchTokenAssignment(stream));
				}
			}
			else
			{
				throw new ImportFromFileException("{0} is not a file that can be imported (unsupported file)", Path.GetFileName(FileName));
			}

			progressCallback(100, "Done");
		}

		/// <summary>
		/// True when the whole text is Base64 of a JSON object.
		/// </summary>
		private static bool IsSerializedRsaKey(string text)
		{
			try
			{
				string json = Encoding.UTF8.GetString(Convert.FromBase64String(text)).TrimStart();
				return json.StartsWith("{");
			}
			catch (FormatException)
			{
				return false;
			}
		}

		/// <summary>
		/// True when the text has lines and every non-empty line has at least a serial and a user
		/// name, split as BatchTokenAssignment splits them.
		/// </summary>
		private static bool IsAssignmentList(string text)
		{
			var lines = text.Split('\n').Select(l => l.Trim('\r')).Where(l => l.Trim().Length > 0).ToList();
			return lines.Count > 0 && lines.All(l => l.Split(',', '\t').Length >= 2);
		}
	}
}
