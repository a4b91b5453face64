// Stand-in for the maker's Library assembly: product profiles, entries kept under dotted paths of records.
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;

namespace Library {

	public class ProdProfile {

		public string Root = string.Empty;
		private OrderedDictionary Entries = new OrderedDictionary(StringComparer.OrdinalIgnoreCase);

		private string FullName(string name) {
			if (Root.Length == 0) {
				return name;
			}
			return (name.Length == 0) ? Root : Root+"."+name;
		}

		private ArrayList ListUnder(string root, bool records) {
			string prefix = FullName(root);
			prefix = (prefix.Length == 0) ? prefix : prefix+".";
			ArrayList result = new ArrayList();
			Hashtable seen = new Hashtable(StringComparer.OrdinalIgnoreCase);
			foreach (string key in Entries.Keys) {
				if (key.StartsWith(prefix,StringComparison.OrdinalIgnoreCase)) {
					string rest = key.Substring(prefix.Length);
					int n = rest.IndexOf('.');
					string item = (n == -1) ? rest : rest.Substring(0,n);
					if ((n != -1) == records && !seen.ContainsKey(item)) {
						seen[item] = item;
						result.Add(records ? item : key);
					}
				}
			}
			return result;
		}

		public string[] ListRecord(string root) {
			return (string[])ListUnder(root,true).ToArray(typeof(string));
		}

		public string[] ListEntry(string root) {
			ArrayList result = new ArrayList();
			foreach (string key in ListUnder(root,false)) {
				result.Add(key.Substring(key.LastIndexOf('.')+1));
			}
			return (string[])result.ToArray(typeof(string));
		}

		public bool Exists(string name) {
			return Entries.Contains(FullName(name));
		}

		public object GetData(string name) {
			return Entries[FullName(name)];
		}

		public string GetString(string name) {
			return Convert.ToString(GetData(name),CultureInfo.InvariantCulture);
		}

		public int GetInt32(string name) {
			return Exists(name) ? Convert.ToInt32(GetData(name),CultureInfo.InvariantCulture) : 0;
		}

		public bool GetBoolean(string name) {
			return Exists(name) && Convert.ToBoolean(GetData(name),CultureInfo.InvariantCulture);
		}

		public void SetData(string name, object value) {
			if (value == null) {
				Entries.Remove(FullName(name));
			} else {
				Entries[FullName(name)] = value;
			}
		}

		public void DropRecord(string name) {
			string prefix = FullName(name)+".";
			ArrayList drop = new ArrayList();
			foreach (string key in Entries.Keys) {
				if (key.StartsWith(prefix,StringComparison.OrdinalIgnoreCase)) {
					drop.Add(key);
				}
			}
			foreach (string key in drop) {
				Entries.Remove(key);
			}
		}

		public void Import(ProdProfile that) {
			ImportRecord(string.Empty,that);
		}

		public void ImportRecord(string name, ProdProfile that) {
			string prefix = (name.Length == 0) ? name : name+".";
			foreach (DictionaryEntry de in that.Entries) {
				if (((string)de.Key).StartsWith(prefix,StringComparison.OrdinalIgnoreCase)) {
					Entries[de.Key] = de.Value;
				}
			}
		}

		public void MarkupIn(string text, string name) {
			XmlDocument d = new XmlDocument();
			d.LoadXml(text);
			if (d.DocumentElement.Name != name) {
				throw new Exception("Markup \""+name+"\" not found");
			}
			foreach (XmlNode n in d.DocumentElement.ChildNodes) {
				XmlElement e = n as XmlElement;
				if (e != null && e.Name == "Entry") {
					string type = e.HasAttribute("Type") ? e.GetAttribute("Type") : "String";
					Entries[e.GetAttribute("Name")] = Convert.ChangeType(e.GetAttribute("Data"),Type.GetType("System."+type,true),CultureInfo.InvariantCulture);
				}
			}
		}

		public void LoadMarkup(string fname, string name) {
			MarkupIn(TextFile.Read(fname),name);
		}

		public void LoadResource(string fname) {
			MarkupIn(new ResLoad().LoadString(fname),"Profile");
		}

		public FileStream ProfileMake(string fname) {
			return new FileStream(fname,FileMode.Create,FileAccess.Write);
		}

		public void ProfileOut(FileStream f, string root) {
			XmlDocument d = new XmlDocument();
			foreach (string key in ListUnder(root,false)) {
				object value = Entries[key];
				XmlElement e = d.CreateElement("Entry");
				e.SetAttribute("Name",key);
				e.SetAttribute("Type",value.GetType().Name);
				e.SetAttribute("Data",Convert.ToString(value,CultureInfo.InvariantCulture));
				byte[] line = Encoding.UTF8.GetBytes(e.OuterXml+Environment.NewLine);
				f.Write(line,0,line.Length);
			}
		}

		public void ProfileIn(string fname) {
			MarkupIn("<Profile>"+TextFile.Read(fname)+"</Profile>","Profile");
		}
	}
}
