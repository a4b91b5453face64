// Stand-in for the maker's Library assembly (a renderer): pages of text and JPEG images written as a plain PDF, and text templates drawn on them.
using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Text;

namespace Library {

	public class Canvas {

		public string CacheDirectory = string.Empty;
		private ArrayList Pages = new ArrayList();
		private ArrayList Images = new ArrayList();

		public void NewPage() {
			Pages.Add(new StringBuilder());
		}

		private void Draw(string text) {
			if (Pages.Count == 0) {
				NewPage();
			}
			((StringBuilder)Pages[Pages.Count-1]).Append(text+"\n");
		}

		private static string Number(float value) {
			return value.ToString("0.##",CultureInfo.InvariantCulture);
		}

		public void DrawText(float x, float y, float size, string text) {
			string s = text.Replace("\\","\\\\").Replace("(","\\(").Replace(")","\\)");
			Draw("BT /F1 "+Number(size)+" Tf "+Number(x)+" "+Number(792-y-size)+" Td ("+s+") Tj ET");
		}

		public void DrawImage(float x, float y, float w, float h, string fname) {
			string head;
			byte[] data;
			using (Image img = Image.FromFile(fname)) {
				head = "<< /Type /XObject /Subtype /Image /Width "+img.Width+" /Height "+img.Height+" /BitsPerComponent 8 /Filter /DCTDecode /ColorSpace ";
				head += ((img.Flags & (int)ImageFlags.ColorSpaceGray) != 0) ? "/DeviceGray" : "/DeviceRGB";
				if (img.RawFormat.Equals(ImageFormat.Jpeg)) {
					data = File.ReadAllBytes(fname);
				} else {
					string jpeg_name = CacheDirectory+Guid.NewGuid().ToString("N")+".jpeg";
					img.Save(jpeg_name,ImageFormat.Jpeg);
					data = File.ReadAllBytes(jpeg_name);
				}
			}
			Images.Add(new object[] { head, data });
			Draw("q "+Number(w)+" 0 0 "+Number(h)+" "+Number(x)+" "+Number(792-y-h)+" cm /Im"+(Images.Count-1)+" Do Q");
		}

		private static void WriteObject(Stream s, ArrayList offsets, string dict, byte[] data) {
			offsets.Add(s.Position);
			string head = offsets.Count+" 0 obj\n"+dict+((data == null) ? string.Empty : " /Length "+data.Length+" >>\nstream\n");
			byte[] octets = Encoding.GetEncoding("iso-8859-1").GetBytes(head);
			s.Write(octets,0,octets.Length);
			if (data != null) {
				s.Write(data,0,data.Length);
				s.WriteByte((byte)'\n');
			}
			octets = Encoding.ASCII.GetBytes(((data == null) ? string.Empty : "endstream")+"\nendobj\n");
			s.Write(octets,0,octets.Length);
		}

		public void ExportToPDF(string fname) {
			if (Pages.Count == 0) {
				NewPage();
			}
			int first_page = 4+Images.Count;
			string kids = string.Empty;
			string xobject = string.Empty;
			for (int j = 0; j < Pages.Count; j++) {
				kids += (first_page+2*j)+" 0 R ";
			}
			for (int j = 0; j < Images.Count; j++) {
				xobject += "/Im"+j+" "+(4+j)+" 0 R ";
			}
			ArrayList offsets = new ArrayList();
			using (FileStream s = new FileStream(fname,FileMode.Create,FileAccess.Write)) {
				byte[] octets = Encoding.ASCII.GetBytes("%PDF-1.4\n");
				s.Write(octets,0,octets.Length);
				WriteObject(s,offsets,"<< /Type /Catalog /Pages 2 0 R >>",null);
				WriteObject(s,offsets,"<< /Type /Pages /Kids [ "+kids+"] /Count "+Pages.Count+" >>",null);
				WriteObject(s,offsets,"<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",null);
				foreach (object[] img in Images) {
					WriteObject(s,offsets,(string)img[0],(byte[])img[1]);
				}
				for (int j = 0; j < Pages.Count; j++) {
					WriteObject(s,offsets,"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 3 0 R >> /XObject << "+xobject+">> >> /Contents "+(first_page+2*j+1)+" 0 R >>",null);
					WriteObject(s,offsets,"<<",Encoding.GetEncoding("iso-8859-1").GetBytes(Pages[j].ToString()));
				}
				long xref = s.Position;
				StringBuilder sb = new StringBuilder("xref\n0 "+(offsets.Count+1)+"\n0000000000 65535 f \n");
				foreach (long offset in offsets) {
					sb.Append(offset.ToString("D10")+" 00000 n \n");
				}
				sb.Append("trailer\n<< /Size "+(offsets.Count+1)+" /Root 1 0 R >>\nstartxref\n"+xref+"\n%%EOF\n");
				octets = Encoding.ASCII.GetBytes(sb.ToString());
				s.Write(octets,0,octets.Length);
			}
		}
	}

	public class CanvasEscape {

		public static string Out(string s) {
			return s.Replace("\\","\\\\").Replace("\"","\\\"");
		}
	}

	public class TemplateInfo {

		public InitFile Comments = new InitFile();
	}

	public class Template {

		private ArrayList Lines = new ArrayList();
		private ArrayList Tokens = new ArrayList();
		private Hashtable Values = new Hashtable();

		public TemplateInfo FileRead(string fname) {
			TemplateInfo result = new TemplateInfo();
			foreach (string line in File.ReadAllLines(fname,Encoding.UTF8)) {
				string s = line.Trim();
				int n = s.IndexOf('=');
				if (s.StartsWith(";") && n > 1) {
					result.Comments.TokenSet(s.Substring(1,n-1).Trim(),s.Substring(n+1).Trim());
				} else if (s.Length > 0 && !s.StartsWith(";")) {
					Lines.Add(s);
				}
			}
			return result;
		}

		public void SubToken(string token, string value) {
			if (!Values.ContainsKey(token)) {
				Tokens.Add(token);
			}
			Values[token] = value.Replace("\\\\","\\");
		}

		public void DoLogic() {
			ArrayList kept = new ArrayList();
			foreach (string line in Lines) {
				int n = line.IndexOf(' ');
				if (!line.StartsWith("?")) {
					kept.Add(line);
				} else if (n > 1 && ((string)Values[line.Substring(1,n-1)] ?? string.Empty).Length > 0) {
					kept.Add(line.Substring(n+1).Trim());
				}
			}
			Lines = kept;
		}

		public void DoSub() {
			string[] tokens = (string[])Tokens.ToArray(typeof(string));
			int[] lengths = new int[tokens.Length];
			for (int j = 0; j < tokens.Length; j++) {
				lengths[j] = -tokens[j].Length;
			}
			Array.Sort(lengths,tokens);
			for (int j = 0; j < Lines.Count; j++) {
				foreach (string token in tokens) {
					Lines[j] = ((string)Lines[j]).Replace(token,(string)Values[token]);
				}
			}
		}

		private static ArrayList Split(string line) {
			ArrayList result = new ArrayList();
			StringBuilder sb = null;
			bool quoted = false;
			for (int j = 0; j < line.Length; j++) {
				char c = line[j];
				if (quoted && c == '\\' && j+1 < line.Length) {
					sb.Append(line[++j]);
				} else if (c == '"') {
					quoted = !quoted;
					sb = sb ?? new StringBuilder();
				} else if (!quoted && char.IsWhiteSpace(c)) {
					if (sb != null) {
						result.Add(sb.ToString());
					}
					sb = null;
				} else {
					sb = (sb ?? new StringBuilder()).Append(c);
				}
			}
			if (sb != null) {
				result.Add(sb.ToString());
			}
			return result;
		}

		public void ToCanvas(Canvas can) {
			foreach (string line in Lines) {
				ArrayList part = Split(line);
				float[] number = new float[part.Count];
				try {
					for (int j = 1; j < part.Count-1; j++) {
						number[j] = float.Parse((string)part[j],CultureInfo.InvariantCulture);
					}
					if (part.Count == 1 && (string)part[0] == "Page") {
						can.NewPage();
					} else if (part.Count == 5 && (string)part[0] == "Text") {
						can.DrawText(number[1],number[2],number[3],(string)part[4]);
					} else if (part.Count == 6 && (string)part[0] == "Image") {
						can.DrawImage(number[1],number[2],number[3],number[4],(string)part[5]);
					} else {
						throw new Exception("Unknown command");
					}
				} catch (Exception e) {
					throw new Exception("Template line \""+line+"\" {"+e.Message+"}");
				}
			}
		}
	}
}
