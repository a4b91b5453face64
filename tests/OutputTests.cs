/*
 * Checks the engine's outputs: the calculation, print and graph plugins named in the markup of
 * ProductTests.Setup, PDF applications built from templates, and e-mail sent to a fake local SMTP
 * server. Results are read back from PathToOutput by the file name each call returns.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Library;
using WebPage;
using Xunit;

namespace WebPage.Tests {

	public class Calc {

		/// <summary>
		/// Stores the text under the action name. With Premium and profile A, the test expects
		/// 100000 for Ann in Acme.
		/// </summary>
		public void Invoke(ProdProfile p, Packet person, Packet data_in, Packet data_out, string action) {
			data_out.SetData(action,data_in.GetString("Face")+" for "+person.GetString("Name")+" in "+p.GetString("Company"));
		}
	}

	public class Print {

		public void Invoke(ProdProfile p, Packet person, Packet data_in, Packet data_out, Packet option, Canvas can) {
			can.DrawText(72,72,12,"Illustration for "+person.GetString("Name"));
		}
	}

	public class Graph {

		/// <summary>
		/// Library.Graph is spelled out because this class is also named Graph. The Description set
		/// here comes back through the ref argument of InvokeGraph.
		/// </summary>
		public void Invoke(ProdProfile p, Packet person, Packet data_in, Packet data_out, Packet option, Library.Graph gr) {
			gr.Title = "Values";
			gr.Add("2020",1);
			gr.Add("2021",3);
			gr.Description = "Two years";
		}
	}

	public class OutputTests {

		/// <summary>
		/// Root is set to Product(A) before each invoke. The Calc check expects the unqualified
		/// Company read by the plugin to give Acme.
		/// </summary>
		private static ProdProfile Product(IllustrationEngine engine) {
			ProdProfile result = engine.GetProduct("A");
			result.Root = "Product(A)";
			return result;
		}

		private static Packet Person() {
			Packet result = new Packet();
			result.SetData("Name","Ann");
			return result;
		}

		[Fact]
		public void InvokeCalcFillsDataOut() {
			IllustrationEngine engine = ProductTests.Setup();
			Packet data_in = new Packet();
			data_in.SetData("Face",100000);
			Packet data_out = new Packet();
			engine.InvokeCalc(Product(engine),Person(),data_in,data_out,"Premium");
			Assert.Equal("100000 for Ann in Acme",data_out.GetString("Premium"));
		}

		[Fact]
		public void InvokePrintWritesThePdf() {
			IllustrationEngine engine = ProductTests.Setup();
			string fname = engine.InvokePrint(Product(engine),Person(),new Packet(),new Packet(),new Packet());
			string text = File.ReadAllText(engine.PathToOutput+fname);
			Assert.StartsWith("%PDF",text);
			Assert.Contains("(Illustration for Ann) Tj",text);
		}

		[Fact]
		public void InvokeGraphWritesTheJpeg() {
			IllustrationEngine engine = ProductTests.Setup();
			string description = string.Empty;
			string fname = engine.InvokeGraph(Product(engine),Person(),new Packet(),new Packet(),new Packet(),300,200,ref description);
			Assert.Equal("Two years",description);
			using (Image img = Image.FromFile(engine.PathToOutput+fname)) {
				Assert.Equal(ImageFormat.Jpeg,img.RawFormat);
				Assert.Equal(new Size(300,200),img.Size);
			}
		}

		[Fact]
		public void MakeApplicationFillsTheTemplate() {
			IllustrationEngine engine = new IllustrationEngine();
			string rpath = engine.PathToResource;
			using (Bitmap logo = new Bitmap(20,10)) {
				logo.Save(rpath+"Logo.jpg",ImageFormat.Jpeg);
			}
			// As traced by the asserts: a line starting with ; defines Logo, and $Name, $Child00
			// and $Child01 are replaced. A ?$Spouse prefix drops its line when Spouse is empty,
			// and a backslash before a quote yields a plain quote. Page starts a second page,
			// giving /Count 2, and Image embeds the 20 by 10 JPEG as DCTDecode.
			File.WriteAllText(rpath+"Test.tpl",";Logo=Logo.jpg\nText 72 72 12 \"Applicant: $Name\"\nText 72 90 12 \"Children: $Child00 and $Child01\"\n?$Spouse Text 72 108 12 \"Spouse: $Spouse\"\n?$Agent Text 72 126 12 \"Agent: \\\"$Agent\\\"\"\nPage\nImage 72 72 100 50 \"$Logo\"\n");
			Packet app = new Packet();
			app.SetData("Name","Ann");
			app.SetData("Spouse",string.Empty);
			app.SetData("Agent","Zed");
			// Index 1 is set before index 0, yet Child00 is expected to print Bo, so placement
			// follows the index and not the order of the calls.
			app.SetData("Child",1,"Cy");
			app.SetData("Child",0,"Bo");
			string text = File.ReadAllText(engine.PathToOutput+engine.MakeApplication("Test.tpl",app));
			Assert.Contains("(Applicant: Ann)",text);
			Assert.Contains("(Children: Bo and Cy)",text);
			Assert.Contains("(Agent: \"Zed\")",text);
			Assert.DoesNotContain("Spouse",text);
			Assert.Contains("/Count 2",text);
			Assert.Contains("/Width 20 /Height 10 /BitsPerComponent 8 /Filter /DCTDecode",text);
			// An unknown command must fail with the offending line in the message.
			File.WriteAllText(rpath+"Test.tpl","Circle 1 2 3\n");
			Exception e = Assert.Throws<Exception>(() => engine.MakeApplication("Test.tpl",app));
			Assert.Contains("Circle 1 2 3",e.Message);
		}

		[Fact]
		public void EMailOutputSendsToTheServer() {
			IllustrationEngine engine = new IllustrationEngine();
			string fname = Path.GetFileName(engine.GetOutputFile("txt"));
			File.WriteAllText(engine.PathToOutput+fname,"attached");
			// On Unix, binding a port below 1024 needs elevated rights.
			TcpListener listener = new TcpListener(IPAddress.Loopback,25);
			listener.Start();
			StringBuilder received = new StringBuilder();
			// The fake SMTP server greets with 220 and answers each command with 250 and DATA with
			// 354. It then takes message lines without replying until the lone dot, which gets
			// 250, and QUIT gets 221. Every line lands in received, which is read only after Join.
			Thread server = new Thread(() => {
				using (TcpClient client = listener.AcceptTcpClient()) {
					StreamReader r = new StreamReader(client.GetStream());
					StreamWriter w = new StreamWriter(client.GetStream());
					w.AutoFlush = true;
					w.Write("220 test\r\n");
					string line = r.ReadLine();
					bool data = false;
					while (line != null && !line.StartsWith("QUIT")) {
						received.AppendLine(line);
						if (line.StartsWith("DATA") && !data) {
							data = true;
							w.Write("354 go\r\n");
						} else if (!data || line == ".") {
							data = false;
							w.Write("250 OK\r\n");
						}
						line = r.ReadLine();
					}
					w.Write("221 bye\r\n");
				}
			});
			server.IsBackground = true;
			server.Start();
			engine.EMailOutput("agent@example.com","client@example.com","Your illustration","<p>Attached</p>",new string[] { fname },"127.0.0.1");
			server.Join(10000);
			listener.Stop();
			Assert.Contains("RCPT TO:<client@example.com>",received.ToString());
			Assert.Contains("Subject: Your illustration",received.ToString());
			Assert.Contains(fname,received.ToString());
			// With the listener stopped, the second send is expected to fail with Cannot send
			// e-mail.
			Exception e = Assert.Throws<Exception>(() => engine.EMailOutput("agent@example.com","client@example.com","Again","<p/>",new string[0],"127.0.0.1"));
			Assert.Contains("Cannot send e-mail",e.Message);
		}
	}
}
