/*
 * Checks engine start-up and the helpers on IllustrationEngine: settings, clearing of old files,
 * text encoding, the state list, output names and the error log. Init files go into the shared
 * resource folder and are deleted right after the engine that reads them is built. Parallel runs
 * are turned off for the whole test assembly, since the test classes share that folder and
 * OutputTests binds port 25.
 */
using System;
using System.IO;
using Library;
using WebPage;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WebPage.Tests {

	public class SettingsTests {

		private static string RPath = new IllustrationEngine().PathToResource;

		[Fact]
		public void StartReadsSettingsAndClearsOldFiles() {
			File.WriteAllText(RPath+"WebPageIllustration.Init","DefaultState=TX\nOutputKeep=0\nCanvasKeep=45\nUnlockPass=secret\n");
			IllustrationEngine first = new IllustrationEngine();
			string old_output = first.PathToOutput+"old.pdf";
			string new_output = first.PathToOutput+"new.pdf";
			string old_canvas = first.PathToCanvas+"old.jpeg";
			string kept_canvas = first.PathToCanvas+"kept.jpeg";
			foreach (string fname in new string[] { old_output, new_output, old_canvas, kept_canvas }) {
				File.WriteAllText(fname,"x");
			}
			// With OutputKeep=0, output written moments ago stays and a 2-day-old file goes. With
			// CanvasKeep=45, the test still expects a 31-day-old canvas file removed and a
			// 29-day-old one kept.
			File.SetLastWriteTime(old_output,DateTime.Now.AddDays(-2));
			File.SetLastWriteTime(old_canvas,DateTime.Now.AddDays(-31));
			File.SetLastWriteTime(kept_canvas,DateTime.Now.AddDays(-29));
			// The clearing checked below is expected to happen when this second engine is built.
			IllustrationEngine engine = new IllustrationEngine();
			File.Delete(RPath+"WebPageIllustration.Init");
			Assert.Equal("TX",engine.DefaultState);
			Assert.Equal("secret",engine.UnlockPass);
			Assert.Equal(engine.PathToCanvas,engine.PathToCache);
			Assert.False(File.Exists(old_output));
			Assert.True(File.Exists(new_output));
			Assert.False(File.Exists(old_canvas));
			Assert.True(File.Exists(kept_canvas));
		}

		[Fact]
		public void TextEncodeAndDecode() {
			// Expected to be the Base64 of the UTF-8 bytes.
			string encoded = IllustrationEngine.TextEncode("Zoë & Łukasz");
			Assert.Equal(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("Zoë & Łukasz")),encoded);
			Assert.Equal("Zoë & Łukasz",IllustrationEngine.TextDecode(encoded));
		}

		[Fact]
		public void StatesWithOverride() {
			// The ; line is skipped, and the lower-case ia is expected to override Iowa. PR is
			// added, giving 52 entries.
			File.WriteAllText(RPath+"StateList.Init","; overrides\nia=Iowa State\nPR=Puerto Rico\n");
			IllustrationEngine engine = new IllustrationEngine();
			StateList states = engine.GetStateList();
			File.Delete(RPath+"StateList.Init");
			Assert.Equal(52,states.States.Count);
			Assert.Equal("IA",states.Default);
			// Lookups ignore case, and an unknown code gives an empty string.
			Assert.Equal("Iowa State",engine.GetStateName("Ia"));
			Assert.Equal("Puerto Rico",engine.GetStateName("pr"));
			Assert.Equal("District of Columbia",engine.GetStateName("DC"));
			Assert.Equal(string.Empty,engine.GetStateName("ZZ"));
		}

		[Fact]
		public void OutputNames() {
			IllustrationEngine engine = new IllustrationEngine();
			string plain = engine.GetOutputFile();
			string pdf = engine.GetOutputFile("pdf");
			Assert.Matches("^[0-9a-f]{32}$",Path.GetFileName(plain));
			Assert.Matches("^[0-9a-f]{32}\\.pdf$",Path.GetFileName(pdf));
			Assert.Equal(engine.PathToOutput,Path.GetDirectoryName(pdf)+Path.DirectorySeparatorChar);
			Assert.NotEqual(engine.GenOutputFileName(),engine.GenOutputFileName());
		}

		[Fact]
		public void ErrorLogKeepsEarlierEntries() {
			// File.Delete ignores a missing file, so the test starts with no log. Both entries
			// must survive the second append.
			File.Delete(RPath+MyErrorLog.DefaultFile);
			IllustrationEngine engine = new IllustrationEngine();
			engine.AppendErrorLog(new Exception("first failure"));
			engine.AppendErrorLog(new InvalidOperationException("second failure"));
			string text = File.ReadAllText(RPath+MyErrorLog.DefaultFile);
			Assert.Contains("System.Exception: first failure",text);
			Assert.Contains("System.InvalidOperationException: second failure",text);
			Assert.Matches("^\\d{4}-\\d\\d-\\d\\d \\d\\d:\\d\\d:\\d\\d",text);
		}
	}
}
