// Stand-in for the maker's Library assembly: .NETRes resource files, listed and read through System.Resources.
using System;
using System.Collections;
using System.Resources;
using System.Text;

namespace Library {

	public class ResFileDirEntry {

		public string Name;
	}

	public class ResFileDir {

		public ArrayList Directory = new ArrayList();
	}

	public class ResFile {

		public ResFileDir GetDir(string fname) {
			ResFileDir result = new ResFileDir();
			using (ResourceReader rr = new ResourceReader(fname)) {
				foreach (DictionaryEntry de in rr) {
					ResFileDirEntry entry = new ResFileDirEntry();
					entry.Name = (string)de.Key;
					result.Directory.Add(entry);
				}
			}
			return result;
		}
	}

	public class ResLoad {

		public string LoadString(string name) {
			int n = name.LastIndexOf('|');
			using (ResourceReader rr = new ResourceReader(name.Substring(0,n))) {
				foreach (DictionaryEntry de in rr) {
					if (string.Compare((string)de.Key,name.Substring(n+1),true) == 0) {
						byte[] octets = de.Value as byte[];
						return (octets == null) ? (string)de.Value : Encoding.UTF8.GetString(octets);
					}
				}
			}
			throw new Exception("Resource \""+name+"\" not found");
		}
	}
}
