// Stand-in for the maker's Library assembly: the resource folder, text and Name=Value files, the error log and the file cache.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;

namespace Library {

	public class AssemblyInfo {

		public string RPath;

		public AssemblyInfo() {
			string fname = new Uri(typeof(AssemblyInfo).Assembly.CodeBase).LocalPath;
			RPath = Path.GetDirectoryName(fname)+Path.DirectorySeparatorChar;
		}
	}

	public class TextFile {

		public static string Read(string fname) {
			return File.ReadAllText(fname,Encoding.UTF8);
		}

		public static void Write(string fname, string text) {
			File.WriteAllText(fname,text,new UTF8Encoding(false));
		}
	}

	public class InitFile {

		private ArrayList Names = new ArrayList();
		private Hashtable Values = new Hashtable(StringComparer.OrdinalIgnoreCase);

		public void FileLoad(string fname) {
			foreach (string line in File.ReadAllLines(fname,Encoding.UTF8)) {
				string s = line.Trim();
				int n = s.IndexOf('=');
				if (n > 0 && !s.StartsWith(";")) {
					TokenSet(s.Substring(0,n).Trim(),s.Substring(n+1).Trim());
				}
			}
		}

		public void FileSave(string fname) {
			StringBuilder sb = new StringBuilder();
			foreach (string name in Names) {
				sb.Append(name+"="+Values[name]+Environment.NewLine);
			}
			TextFile.Write(fname,sb.ToString());
		}

		public bool Exists(string name) {
			return Values.ContainsKey(name);
		}

		public string GetString(string name) {
			return Exists(name) ? (string)Values[name] : string.Empty;
		}

		public int GetInt32(string name) {
			return Exists(name) ? int.Parse(GetString(name),CultureInfo.InvariantCulture) : 0;
		}

		public DateTime GetDateTime(string name) {
			return Exists(name) ? DateTime.Parse(GetString(name),CultureInfo.InvariantCulture) : DateTime.MinValue;
		}

		public string TokenAssert(string name) {
			if (!Exists(name)) {
				throw new Exception("Token \""+name+"\" not found");
			}
			return name;
		}

		public void TokenSet(string name, object value) {
			if (!Exists(name)) {
				Names.Add(name);
			}
			Values[name] = (value is DateTime) ? ((DateTime)value).ToString("yyyy-MM-dd",CultureInfo.InvariantCulture) : Convert.ToString(value,CultureInfo.InvariantCulture);
		}

		public string[] ListToken() {
			return (string[])Names.ToArray(typeof(string));
		}
	}

	public class MyErrorLog {

		public const string DefaultFile = "Error.Log";
		private StringBuilder Text = new StringBuilder();

		public void FileRead(string fname) {
			if (File.Exists(fname)) {
				Text.Append(TextFile.Read(fname));
			}
		}

		public void Append(Exception err) {
			Text.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss",CultureInfo.InvariantCulture)+Environment.NewLine+err.ToString()+Environment.NewLine+Environment.NewLine);
		}

		public void FileWrite(string fname) {
			TextFile.Write(fname,Text.ToString());
		}
	}

	public class FileCache {

		private string Folder;
		private int Unit;

		public FileCache(string directory, int unit) {
			Folder = directory;
			Unit = unit;
			Directory.CreateDirectory(directory);
		}

		public void FileClear(int keep) {
			DateTime limit = DateTime.Now.AddDays(-keep*Unit);
			foreach (string fname in Directory.GetFiles(Folder)) {
				if (File.GetLastWriteTime(fname) < limit) {
					File.Delete(fname);
				}
			}
		}
	}
}
