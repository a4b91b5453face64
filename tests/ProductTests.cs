/*
 * Builds a product catalogue on disk and checks how the engine indexes, loads, filters and updates
 * it. Setup puts products A and C in one markup file and B in a .NETRes resource, then
 * SetupProduct writes Index.XML, through which later engines load products. Filters are checked
 * via Kept, which starts from all three products and lists the survivors.
 */
using System;
using System.IO;
using System.Resources;
using System.Xml;
using Library;
using WebPage;
using Xunit;

namespace WebPage.Tests {

	public class Remote {

		/// <summary>
		/// Products A and B both name this class, B with padding spaces. DoRemote is expected to
		/// leave Calls at 1, so the repeated object runs once.
		/// </summary>
		public void Invoke(ProdProfile p, Packet person, Packet data_in) {
			p.SetData("Calls",p.GetInt32("Calls")+1);
		}
	}

	public class ProductTests {

		private static string RPath = new IllustrationEngine().PathToResource;
		private static string PPath = RPath+"Product"+Path.DirectorySeparatorChar;
		private const string Plugin = "WebPage.Tests.dll|WebPage.Tests.";

		/// <summary>
		/// Each name[:Type]=value item becomes an Entry under Product(index), after an Index entry.
		/// For example, DateOn:DateTime=2020-01-01 in A gives Name Product(A).DateOn, Type DateTime
		/// and Data 2020-01-01.
		/// </summary>
		private static string Markup(string index, string entries) {
			string result = "<Entry Name=\"Product("+index+").Index\" Data=\""+index+"\"/>";
			foreach (string item in entries.Split(';')) {
				string[] part = item.Split('=');
				string[] name = part[0].Split(':');
				result += "<Entry Name=\"Product("+index+")."+name[0]+"\""+((name.Length > 1) ? " Type=\""+name[1]+"\"" : string.Empty)+" Data=\""+part[1]+"\"/>";
			}
			return result;
		}

		public static IllustrationEngine Setup() {
			if (Directory.Exists(PPath)) {
				Directory.Delete(PPath,true);
			}
			Directory.CreateDirectory(PPath);
			File.WriteAllText(PPath+"_A.XML","<Profile>"+Markup("A","Root=Term;Company=Acme;Class=Life;Type=T10;DateOn:DateTime=2020-01-01;DateOff:DateTime=2025-01-01;Age().IssueMin=18;Age().IssueMax=60;State().IA=1;StateSpecific(NY).Age().Root=NY;StateSpecific(NY).Age().IssueMin=16;StateSpecific(NY).Age().IssueMax=50;ObjRemote="+Plugin+"Remote;ObjCalc="+Plugin+"Calc;ObjPrint="+Plugin+"Print;ObjGraph="+Plugin+"Graph")+Markup("C","Root=Term;Company=acme;Class=Life;Type=T20;Age().IssueMin=18;Age().IssueMax=70;Age().Mode=1;Profile=true")+"</Profile>");
			using (ResourceWriter w = new ResourceWriter(RPath+"ProductTest.NETRes")) {
				w.AddResource("_b.xml","<Profile>"+Markup("B","Root=Annuity;Company=Best;Class=Annuity;Type=SPDA;HomeOfficeOnly:Boolean=true;DateOn:DateTime=2020-01-01;Age().IssueMin=0;Age().IssueMax=85;Age().Mode=1;State().IA=0;State().NY=1;ObjRemote= "+Plugin+"Remote ")+"</Profile>");
			}
			IllustrationEngine result = new IllustrationEngine();
			result.SetupProduct();
			return result;
		}

		private static string Names(ProdProfile p) {
			return string.Join(",",p.ListRecord(string.Empty));
		}

		[Fact]
		public void SetupProductIndexesBothFiles() {
			Setup();
			string text = File.ReadAllText(PPath+"Index.XML");
			Assert.Contains("<IndexItem Product=\"A\" File=\"Product"+Path.DirectorySeparatorChar+"_A.XML\" />",text);
			Assert.Contains("<IndexItem Product=\"C\" File=\"Product"+Path.DirectorySeparatorChar+"_A.XML\" />",text);
			Assert.Contains("<IndexItem Product=\"B\" File=\"ProductTest.NETRes|_B.XML\" />",text);
		}

		[Fact]
		public void GetProductsInOrder() {
			IllustrationEngine engine = Setup();
			Assert.Equal("Product(C),Product(B)",Names(engine.GetProduct("C,B")));
			Exception e = Assert.Throws<Exception>(() => engine.GetProduct("A,Z"));
			Assert.Contains("Cannot load product \"Z\"",e.Message);
			Assert.Equal("Product(B),Product(A),Product(C)",Names(new IllustrationEngine().GetProductAll()));
			Assert.Equal("Acme",engine.LoadProdMarkup("Product/_A.XML").GetString("Product(A).Company"));
			Assert.Equal("Best",engine.LoadProdResource("ProductTest.NETRes|_B.XML").GetString("Product(B).Company"));
			// With Index.XML gone, a new engine finds nothing, so loading goes through the index
			// rather than a folder scan.
			File.Delete(PPath+"Index.XML");
			Assert.Equal(string.Empty,Names(new IllustrationEngine().GetProductAll()));
		}

		/// <summary>
		/// Root is set to Product(B) to check that a filter leaves it unchanged, even when B is
		/// dropped. Clearing it afterwards lets ListRecord list every remaining product.
		/// </summary>
		private static string Kept(IllustrationEngine engine, Action<ProdProfile> filter) {
			ProdProfile p = engine.GetProductAll();
			p.Root = "Product(B)";
			filter(p);
			Assert.Equal("Product(B)",p.Root);
			p.Root = string.Empty;
			return Names(p);
		}

		[Fact]
		public void FiltersKeepAndDrop() {
			IllustrationEngine engine = Setup();
			Packet packet = new Packet();
			// B false drops B and A true keeps A. C, which is absent from the packet, is expected
			// to stay.
			packet.SetData("B",false);
			packet.SetData("A",true);
			DateTime dop = new DateTime(2020,1,1);
			DateTime dob = new DateTime(2002,3,1);
			Assert.Equal("Product(A),Product(C)",Kept(engine,p => engine.FilterIndex(p,"a,C")));
			Assert.Equal("Product(A),Product(C)",Kept(engine,p => engine.FilterIndex(p,packet)));
			Assert.Equal("Product(A),Product(C)",Kept(engine,p => engine.FilterCompany(p,"ACME")));
			Assert.Equal("Product(B)",Kept(engine,p => engine.FilterClass(p,"annuity")));
			Assert.Equal("Product(A)",Kept(engine,p => engine.FilterType(p,"X,T10")));
			Assert.Equal("Product(A),Product(C)",Kept(engine,p => engine.FilterHomeOffice(p,false)));
			Assert.Equal("Product(B),Product(A),Product(C)",Kept(engine,p => engine.FilterHomeOffice(p,true)));
			// DateOn 2020-01-01 is inclusive, so A stays on that date. On 2025-01-01, its DateOff,
			// A goes. C, which has no DateOn, is dropped both times, and B, which has no DateOff,
			// stays.
			Assert.Equal("Product(B),Product(A)",Kept(engine,p => engine.FilterDOP(p,dop)));
			Assert.Equal("Product(B)",Kept(engine,p => engine.FilterDOP(p,new DateTime(2025,1,1))));
			// Born 2002-03-01, the applicant is 17 years 10 months old on 2020-01-01. A, with
			// minimum 18 and no Age().Mode, is dropped, while C, with minimum 18 and Age().Mode=1,
			// stays. With NY, the StateSpecific(NY) minimum of 16 keeps A.
			Assert.Equal("Product(B),Product(C)",Kept(engine,p => engine.FilterDOB(p,dop,dob)));
			Assert.Equal("Product(B),Product(A),Product(C)",Kept(engine,p => engine.FilterDOB(p,dop,dob,"NY")));
			Assert.Equal("Product(B),Product(C)",Kept(engine,p => engine.FilterDOB(p,dop,dob,"IA")));
			// Only B lists State().NY=1. A lists only IA, and C lists no states.
			Assert.Equal("Product(B)",Kept(engine,p => engine.FilterState(p,"NY")));
			ProdProfile ac = engine.GetProduct("A,C");
			int age_min = -1;
			int age_max = -1;
			// The range spans both products: minimum 18, and maximum 70 from C. With NY, the
			// minimum of A falls to 16 while C's 70 stays the maximum.
			engine.GetAgeRange(ac,ref age_min,ref age_max);
			Assert.Equal("18-70",age_min+"-"+age_max);
			engine.GetAgeRange(ac,ref age_min,ref age_max,"NY");
			Assert.Equal("16-70",age_min+"-"+age_max);
		}

		[Fact]
		public void DoRemoteInvokesEachObjectOnce() {
			IllustrationEngine engine = Setup();
			ProdProfile p = engine.GetProductAll();
			engine.DoRemote(p);
			Assert.Equal(1,p.GetInt32("Calls"));
		}

		[Fact]
		public void ProfilesSaveAndApplyPendingChanges() {
			IllustrationEngine engine = Setup();
			ProdProfile p = engine.GetProduct("C");
			p.SetData("Product(C).Rate",5);
			p.SetData("Product(C).PendingPlan","<Pending Date=\"2020-01-01\"><Entry Name=\"Plan\" Data=\"B\"/></Pending>");
			p.SetData("Product(C).PendingLater","<Pending Date=\""+DateTime.Today.AddDays(1).ToString("yyyy-MM-dd")+"\"><Entry Name=\"Rate\" Data=\"7\"/></Pending>");
			engine.SetProfile(p,"C");
			// XmlElement escapes the nested Pending markup into the Data attribute. The entry is
			// appended straight to $C.Profile, bypassing SetProfile.
			XmlElement e = new XmlDocument().CreateElement("Entry");
			e.SetAttribute("Name","Product(C).PendingRate");
			e.SetAttribute("Data","<Pending Date=\"2020-01-01\"><Entry Name=\"Rate\" Data=\"6\"/></Pending>");
			File.AppendAllText(PPath+"$C.Profile",e.OuterXml);
			File.WriteAllText(PPath+"Profile.Init","C=2020-01-01\n");
			// Two fresh engines must load the same result. The past-dated Plan and Rate entries
			// are applied, with Rate 6 over the saved 5, and their Pending entries are gone, while
			// tomorrow's PendingLater is kept.
			for (int j = 0; j < 2; j++) {
				IllustrationEngine fresh = new IllustrationEngine();
				ProdProfile q = fresh.GetProduct("C");
				fresh.GetProfile(q);
				Assert.Equal("B",q.GetString("Product(C).Plan"));
				Assert.Equal("6",q.GetString("Product(C).Rate"));
				Assert.False(q.Exists("Product(C).PendingPlan") || q.Exists("Product(C).PendingRate"));
				Assert.True(q.Exists("Product(C).PendingLater"));
			}
			Assert.Contains("C="+DateTime.Today.ToString("yyyy-MM-dd"),File.ReadAllText(PPath+"Profile.Init"));
		}
	}
}
