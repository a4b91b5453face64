/*
 * Acts as the single entry point a web page uses for illustration work. Construction reads
 * settings from WebPageIllustration.Init under the resource folder and trims the output and canvas
 * folders. The state list, database connection, table definitions and merged product profile are
 * then loaded lazily on first use and cached in fields for the object's lifetime. Products are
 * found through an Index.XML that SetupProduct builds by scanning product files. The Filter
 * methods prune records from a profile the caller passes in, and calc, print and graph work is
 * handed to loaders that get the resource path, with PDF or JPEG results written to the output
 * folder under GUID names. Dated pending changes in per-product $index.Profile files are applied
 * once per day, with the last run date kept in Profile.Init.
 */
using System;
using System.Collections;
using System.IO;
using System.Net.Mail;
using System.Text;
using Library;

namespace WebPage {

	public class IllustrationEngine {

		/// <summary>
		/// Resource folder as reported by AssemblyInfo; the other paths are built from it, and
		/// product file names in Index.XML are stored relative to it.
		/// </summary>
		private string RPath;
		private string DPath;
		private string PPath;
		/// <summary>
		/// Output and canvas folders sit beside the resource folder, not inside it, because they
		/// are resolved from RPath plus "..".
		/// </summary>
		private string OPath;
		private string CPath;
		private string EName;
		/// <summary>
		/// Entry-name prefix that marks a deferred profile change; OverlayRootTest matches it
		/// case-insensitively on entry names, but the XML root element must be exactly this text.
		/// </summary>
		private string pending_prefix;
		private string default_state;
		/// <summary>
		/// Retention values passed to FileCache.FileClear, clamped to 1..30 by the constructor.
		/// </summary>
		private int output_keep;
		private int canvas_keep;
		private string unlock_pass;
		private StateList TheStateList;
		private Database TheDatabase;
		/// <summary>
		/// Cache of table definitions keyed by MyName; LoadTable fills it and SetupDatabase walks
		/// it, so tables loaded earlier by GetTable are also sent to Schema.
		/// </summary>
		private ArrayList TheTableList;
		/// <summary>
		/// One merged profile shared by every GetProduct call; LoadProduct imports into it and
		/// never removes anything.
		/// </summary>
		private ProdProfile TheProducts;

		public IllustrationEngine() {
			AssemblyInfo ai = new AssemblyInfo();
			RPath = ai.RPath;
			DPath = RPath+"Database"+Path.DirectorySeparatorChar;
			PPath = RPath+"Product"+Path.DirectorySeparatorChar;
			// Example: RPath "/site/Resource/" gives GetFullPath("/site/Resource/..") = "/site",
			// so OPath becomes "/site/Output/".
			OPath = Path.GetFullPath(ai.RPath+"..")+Path.DirectorySeparatorChar+"Output"+Path.DirectorySeparatorChar;
			CPath = Path.GetFullPath(ai.RPath+"..")+Path.DirectorySeparatorChar+"Canvas"+Path.DirectorySeparatorChar;
			EName = RPath+MyErrorLog.DefaultFile;
			pending_prefix = "Pending";
			default_state = "IA";
			output_keep = 1;
			canvas_keep = 1;
			unlock_pass = string.Empty;
			// Any failure while reading the init file is swallowed, so keys read before the
			// failure keep their new values and the rest keep the defaults set above.
			try {
				string fname = RPath+"WebPageIllustration.Init";
				if (File.Exists(fname)) {
					InitFile init = new InitFile();
					init.FileLoad(fname);
					if (init.Exists("DefaultState")) {
						default_state = init.GetString("DefaultState");
					}
					if (init.Exists("OutputKeep")) {
						// Clamps the setting to 1..30, so 45 becomes 30 and 0 or a negative number
						// becomes 1.
						output_keep = Math.Max(1,Math.Min(30,init.GetInt32("OutputKeep")));
					}
					if (init.Exists("CanvasKeep")) {
						canvas_keep = Math.Max(1,Math.Min(30,init.GetInt32("CanvasKeep")));
					}
					if (init.Exists("UnlockPass")) {
						unlock_pass = init.GetString("UnlockPass");
					}
				}
			} catch {
			}
			// Runs on every construction, so each new engine trims old output and canvas files
			// before any new file is written.
			ClearOutput();
			ClearCanvas();
			TheStateList = null;
			TheDatabase = null;
			TheTableList = new ArrayList();
			TheProducts = null;
		}

		public string PathToResource {
			get { return RPath; }
		}

		public string PathToOutput {
			get { return OPath; }
		}

		public string PathToCanvas {
			get { return CPath; }
		}

		/// <summary>
		/// Returns the same canvas folder as PathToCanvas.
		/// </summary>
		public string PathToCache {
			get { return CPath; }
		}

		public string DefaultState {
			get { return default_state; }
		}

		public string UnlockPass {
			get { return unlock_pass; }
		}

		/// <summary>
		/// Encodes the text as UTF-8 and then Base64; for example "Hi" becomes the bytes 0x48 0x69
		/// and then "SGk=".
		/// </summary>
		public static string TextEncode(string text) {
			UTF8Encoding utf8e = new UTF8Encoding();
			byte[] octets = utf8e.GetBytes(text);
			string result = Convert.ToBase64String(octets);
			return result;
		}

		/// <summary>
		/// Reverses TextEncode; input that is not valid Base64 makes Convert.FromBase64String throw
		/// a FormatException.
		/// </summary>
		public static string TextDecode(string text) {
			byte[] octets = Convert.FromBase64String(text);
			UTF8Encoding utf8e = new UTF8Encoding();
			string result = utf8e.GetString(octets);
			return result;
		}

		/// <summary>
		/// The order matters: connect first, validate, load every table XML in the database folder
		/// into the cache, and only then call Schema for each cached table.
		/// </summary>
		public void SetupDatabase(Table the_table) {
			LoadDatabase();
			TheDatabase.Validate(true);
			LoadTableAll(the_table);
			for (int i = TheTableList.Count, j = 0; j < i; j++) {
				Table my_table = (Table)TheTableList[j];
				TheDatabase.Schema(my_table,true);
			}
		}

		public void SetupProduct() {
			string fname = PPath+"Index.XML";
			IndexList il = new IndexList();
			ProductIndex(il,RPath);
			ProductIndex(il,PPath);
			TextFile.Write(fname,il.MarkupOut().OuterXml);
		}

		/// <summary>
		/// Loads the cached list on first use and returns a new StateList built from it instead of
		/// handing out the cached instance.
		/// </summary>
		public StateList GetStateList() {
			LoadStateList();
			return new StateList(TheStateList);
		}

		/// <summary>
		/// Compares codes case-insensitively and returns the first matching name, or an empty
		/// string when no code matches.
		/// </summary>
		public string GetStateName(string s_code) {
			string result = string.Empty;
			LoadStateList();
			for (int i = TheStateList.States.Count, j = 0; j < i; j++) {
				StateItem si = (StateItem)TheStateList.States[j];
				if (string.Compare(s_code,si.StateCode,true)==0) {
					result = si.StateName;
					break;
				}
			}
			return result;
		}

		/// <summary>
		/// The name is trimmed before the cache lookup and file load, and the caller gets
		/// Clone(false) of the cached definition rather than the cached instance itself.
		/// </summary>
		public Table GetTable(Table the_table, string table_name) {
			return LoadTable(the_table,table_name.Trim()).Clone(false);
		}

		/// <summary>
		/// Overloads without a limit list pass a new empty ArrayList. Every record and data method
		/// first calls LoadDatabase, so a missing or bad Database.Init surfaces here as a wrapped
		/// exception.
		/// </summary>
		public void RecordInsert(Table the_table, object context) {
			RecordInsert(the_table,context,new ArrayList());
		}
		public void RecordInsert(Table the_table, object context, ArrayList limit_list) {
			LoadDatabase();
			TheDatabase.Insert(the_table,context,limit_list);
		}

		public Crash RecordDelete(Table the_table, object context, long crc_replace) {
			return RecordDelete(the_table,context,crc_replace,new ArrayList());
		}
		public Crash RecordDelete(Table the_table, object context, long crc_replace, ArrayList limit_list) {
			LoadDatabase();
			return TheDatabase.Delete(the_table,context,crc_replace,limit_list);
		}

		public Crash RecordUndelete(Table the_table, object context, long crc_replace) {
			return RecordUndelete(the_table,context,crc_replace,new ArrayList());
		}
		public Crash RecordUndelete(Table the_table, object context, long crc_replace, ArrayList limit_list) {
			LoadDatabase();
			return TheDatabase.Undelete(the_table,context,crc_replace,limit_list);
		}

		public void RecordRead(Table the_table) {
			LoadDatabase();
			TheDatabase.Read(the_table);
		}

		public Crash RecordWrite(Table the_table, object context, long crc_replace) {
			return RecordWrite(the_table,context,crc_replace,new ArrayList());
		}
		public Crash RecordWrite(Table the_table, object context, long crc_replace, ArrayList limit_list) {
			LoadDatabase();
			return TheDatabase.Write(the_table,context,crc_replace,limit_list);
		}

		public void RecordLog(Table the_table, object context) {
			LoadDatabase();
			TheDatabase.Log(the_table,context);
		}

		public ArrayList DataQuery(Table the_table, string where, string order) {
			LoadDatabase();
			return TheDatabase.Query(the_table,where,order);
		}

		public ArrayList DataList(string table_name, string key_field, string[] field_name, string where, string order) {
			LoadDatabase();
			return TheDatabase.List(table_name,key_field,field_name,where,order);
		}

		/// <summary>
		/// Splits on commas without trimming, so "A, B" asks for "A" and " B", and the space
		/// becomes part of the second index.
		/// </summary>
		public ProdProfile GetProduct(string index) {
			return GetProduct(index.Split(','));
		}
		/// <summary>
		/// Two passes: every index is loaded first, so a missing product throws before anything is
		/// imported; then each "Product(i)" record is copied into a new profile in the requested
		/// order.
		/// </summary>
		public ProdProfile GetProduct(string[] index) {
			foreach (string i in index) {
				LoadProduct(i);
			}
			ProdProfile result = new ProdProfile();
			foreach (string i in index) {
				result.ImportRecord("Product("+i+")",TheProducts);
			}
			return result;
		}

		/// <summary>
		/// Loads every product listed in Index.XML, or only those already loaded when that file is
		/// absent, then returns all loaded records sorted by Root and then Index.
		/// </summary>
		public ProdProfile GetProductAll() {
			ProdProfile result = new ProdProfile();
			string il_fn = PPath+"Index.XML";
			IndexList idx_list;
			if (File.Exists(il_fn)) {
				idx_list = new IndexList(TextFile.Read(il_fn));
				foreach (IndexItem ii in idx_list.List) {
					LoadProduct(ii.Product);
				}
			}
			ArrayList prod_list = new ArrayList();
			if (TheProducts == null) {
				TheProducts = new ProdProfile();
			}
			string[] p_list = TheProducts.ListRecord(string.Empty);
			foreach (string i in p_list) {
				string p_root = TheProducts.GetString(i+".Root");
				string p_index = TheProducts.GetString(i+".Index");
				prod_list.Add(new ProdItem(p_root,p_index));
			}
			// Sorts products with a bubble sort, ordered by Root and then by Index, both
			// case-insensitive. Compare returning a positive value means "a after b".
			for (int j = prod_list.Count-1; j > 0; j--) {
				for (int i = 0; i < j; i++) {
					ProdItem prod_item_a = (ProdItem)prod_list[i];
					ProdItem prod_item_b = (ProdItem)prod_list[i+1];
					// Example: (Root "B", Index "1") before (Root "a", Index "2") compares "B" to
					// "a" case-insensitively, which is positive, so the two swap and "a" comes
					// first.
					if (prod_item_a.Compare(prod_item_b) > 0) {
						prod_list[i] = prod_item_b;
						prod_list[i+1] = prod_item_a;
					}
				}
			}
			foreach (ProdItem pi in prod_list) {
				result.ImportRecord(pi.TheRecord,TheProducts);
			}
			return result;
		}

		/// <summary>
		/// The file name is taken relative to the resource folder and read as markup under the
		/// "Profile" element.
		/// </summary>
		public ProdProfile LoadProdMarkup(string f) {
			ProdProfile result = new ProdProfile();
			result.LoadMarkup(RPath+f,"Profile");
			return result;
		}

		public ProdProfile LoadProdResource(string f) {
			ProdProfile result = new ProdProfile();
			result.LoadResource(RPath+f);
			return result;
		}

		public void FilterIndex(ProdProfile p, string filter) {
			FilterIndex(p,filter.Split(','));
		}
		/// <summary>
		/// Keeps only records whose Index equals one of the filter values, ignoring case. Root is
		/// cleared for the scan and restored at the end. Splitting an empty string gives one empty
		/// value, so FilterIndex(p,"") keeps only records whose Index is empty.
		/// </summary>
		public void FilterIndex(ProdProfile p, string[] filter) {
			string p_root = p.Root;
			p.Root = string.Empty;
			string[] p_list = p.ListRecord(string.Empty);
			foreach (string i in p_list) {
				string p_index = p.GetString(i+".Index");
				bool p_alter = true;
				for (int j = filter.Length, k = 0; k < j; k++) {
					if (string.Compare(p_index,filter[k],true) == 0) {
						p_alter = false;
						break;
					}
				}
				if (p_alter) {
					p.DropRecord(i);
				}
			}
			p.Root = p_root;
		}
		/// <summary>
		/// Drops a record only when the packet has a value for its index and that value is false,
		/// so indexes the packet does not mention are kept.
		/// </summary>
		public void FilterIndex(ProdProfile p, Packet c) {
			string p_root = p.Root;
			p.Root = string.Empty;
			string[] p_list = p.ListRecord(string.Empty);
			foreach (string i in p_list) {
				string p_index = p.GetString(i+".Index");
				if (c.TestValue(p_index) && !c.GetBoolean(p_index)) {
					p.DropRecord(i);
				}
			}
			p.Root = p_root;
		}

		public void FilterCompany(ProdProfile p, string filter) {
			FilterCompany(p,filter.Split(','));
		}
		/// <summary>
		/// Same keep-if-listed rule as FilterIndex, applied to each record's Company value.
		/// </summary>
		public void FilterCompany(ProdProfile p, string[] filter) {
			string p_root = p.Root;
			p.Root = string.Empty;
			string[] p_list = p.ListRecord(string.Empty);
			foreach (string i in p_list) {
				string p_company = p.GetString(i+".Company");
				bool p_alter = true;
				for (int j = filter.Length, k = 0; k < j; k++) {
					if (string.Compare(p_company,filter[k],true) == 0) {
						p_alter = false;
						break;
					}
				}
				if (p_alter) {
					p.DropRecord(i);
				}
			}
			p.Root = p_root;
		}

		public void FilterClass(ProdProfile p, string filter) {
			FilterClass(p,filter.Split(','));
		}
		/// <summary>
		/// Same keep-if-listed rule as FilterIndex, applied to each record's Class value.
		/// </summary>
		public void FilterClass(ProdProfile p, string[] filter) {
			string p_root = p.Root;
			p.Root = string.Empty;
			string[] p_list = p.ListRecord(string.Empty);
			foreach (string i in p_list) {
				string p_class = p.GetString(i+".Class");
				bool p_alter = true;
				for (int j = filter.Length, k = 0; k < j; k++) {
					if (string.Compare(p_class,filter[k],true) == 0) {
						p_alter = false;
						break;
					}
				}
				if (p_alter) {
					p.DropRecord(i);
				}
			}
			p.Root = p_root;
		}

		public void FilterType(ProdProfile p, string filter) {
			FilterType(p,filter.Split(','));
		}
		/// <summary>
		/// Same keep-if-listed rule as FilterIndex, applied to each record's Type value.
		/// </summary>
		public void FilterType(ProdProfile p, string[] filter) {
			string p_root = p.Root;
			p.Root = string.Empty;
			string[] p_list = p.ListRecord(string.Empty);
			foreach (string i in p_list) {
				string p_type = p.GetString(i+".Type");
				bool p_alter = true;
				for (int j = filter.Length, k = 0; k < j; k++) {
					if (string.Compare(p_type,filter[k],true) == 0) {
						p_alter = false;
						break;
					}
				}
				if (p_alter) {
					p.DropRecord(i);
				}
			}
			p.Root = p_root;
		}

		/// <summary>
		/// Drops records flagged HomeOfficeOnly unless is_home is true; unflagged records are
		/// always kept.
		/// </summary>
		public void FilterHomeOffice(ProdProfile p, bool is_home) {
			string p_root = p.Root;
			p.Root = string.Empty;
			string[] p_list = p.ListRecord(string.Empty);
			foreach (string i in p_list) {
				bool p_ho = p.GetBoolean(i+".HomeOfficeOnly");
				bool p_alter = false;
				if (p_ho && !is_home) {
					p_alter = true;
				}
				if (p_alter) {
					p.DropRecord(i);
				}
			}
			p.Root = p_root;
		}

		/// <summary>
		/// Keeps a record only when DateOn is a DateTime on or before dop and DateOff is either not
		/// a DateTime or later than dop. Example: with DateOn D and DateOff D plus 30 days, dop D
		/// plus 29 days keeps the record, D plus 30 days drops it, and a record with no DateOn is
		/// always dropped.
		/// </summary>
		public void FilterDOP(ProdProfile p, DateTime dop) {
			string p_root = p.Root;
			p.Root = string.Empty;
			string[] p_list = p.ListRecord(string.Empty);
			foreach (string i in p_list) {
				object p_on = p.GetData(i+".DateOn");
				object p_off = p.GetData(i+".DateOff");
				bool p_alter = false;
				if (p_on is DateTime && dop >= (DateTime)p_on) {
					if (p_off is DateTime && dop >= (DateTime)p_off) {
						p_alter = true;
					}
				} else {
					p_alter = true;
				}
				if (p_alter) {
					p.DropRecord(i);
				}
			}
			p.Root = p_root;
		}

		/// <summary>
		/// Age mode 0 uses PersonAge.CalcAgeLast and mode 1 uses CalcAgeNearest. Any other mode
		/// leaves the age at 0, so the record survives only if 0 lies within its bounds. Both
		/// bounds are inclusive, so age 18 passes IssueMin 18.
		/// </summary>
		public void FilterDOB(ProdProfile p, DateTime dop, DateTime dob) {
			string p_root = p.Root;
			p.Root = string.Empty;
			string[] p_list = p.ListRecord(string.Empty);
			foreach (string i in p_list) {
				int p_amin = p.GetInt32(i+".Age().IssueMin");
				int p_amax = p.GetInt32(i+".Age().IssueMax");
				int p_amode = p.GetInt32(i+".Age().Mode");
				int p_age = 0;
				switch (p_amode) {
				  case 0:
					p_age = PersonAge.CalcAgeLast(dob,dop);
					break;
				  case 1:
					p_age = PersonAge.CalcAgeNearest(dob,dop);
					break;
				}
				if (p_age < p_amin || p_age > p_amax) {
					p.DropRecord(i);
				}
			}
			p.Root = p_root;
		}
		/// <summary>
		/// Checks each record separately: it uses the StateSpecific(state) age block when that
		/// block has an Age().Root, and otherwise falls back to the record's general Age() block.
		/// </summary>
		public void FilterDOB(ProdProfile p, DateTime dop, DateTime dob, string state) {
			string use_state;
			string s_state = ".StateSpecific("+state+")";
			string p_root = p.Root;
			p.Root = string.Empty;
			string[] p_list = p.ListRecord(string.Empty);
			foreach (string i in p_list) {
				use_state = s_state;
				if (!p.Exists(i+use_state+".Age().Root")) {
					use_state = string.Empty;
				}
				int p_amin = p.GetInt32(i+use_state+".Age().IssueMin");
				int p_amax = p.GetInt32(i+use_state+".Age().IssueMax");
				int p_amode = p.GetInt32(i+use_state+".Age().Mode");
				int p_age = 0;
				switch (p_amode) {
				  case 0:
					p_age = PersonAge.CalcAgeLast(dob,dop);
					break;
				  case 1:
					p_age = PersonAge.CalcAgeNearest(dob,dop);
					break;
				}
				if (p_age < p_amin || p_age > p_amax) {
					p.DropRecord(i);
				}
			}
			p.Root = p_root;
		}

		/// <summary>
		/// Drops every record whose State().&lt;filter&gt; entry reads as integer 0; any non-zero
		/// value keeps the record.
		/// </summary>
		public void FilterState(ProdProfile p, string filter) {
			string p_root = p.Root;
			p.Root = string.Empty;
			string[] p_list = p.ListRecord(string.Empty);
			foreach (string i in p_list) {
				int p_state = p.GetInt32(i+".State()."+filter);
				if (p_state == 0) {
					p.DropRecord(i);
				}
			}
			p.Root = p_root;
		}

		/// <summary>
		/// The first record seeds both bounds and later records only widen them. Example: records
		/// 20..60 and 18..50 give age_min 18 and age_max 60. With no records, the ref values are
		/// left as the caller passed them.
		/// </summary>
		public void GetAgeRange(ProdProfile p, ref int age_min, ref int age_max) {
			string p_root = p.Root;
			p.Root = string.Empty;
			string[] p_list = p.ListRecord(string.Empty);
			for (int i = p_list.Length, j = 0; j < i; j++) {
				int age_in = p.GetInt32(p_list[j]+".Age().IssueMin");
				int age_out = p.GetInt32(p_list[j]+".Age().IssueMax");
				if (j == 0) {
					age_min = age_in;
					age_max = age_out;
				} else {
					age_min = Math.Min(age_min,age_in);
					age_max = Math.Max(age_max,age_out);
				}
			}
			p.Root = p_root;
		}
		/// <summary>
		/// Widens the range the same way, but takes each record's bounds from its state-specific
		/// Age() block when one exists and from the general block otherwise.
		/// </summary>
		public void GetAgeRange(ProdProfile p, ref int age_min, ref int age_max, string state) {
			string use_state;
			string s_state = ".StateSpecific("+state+")";
			string p_root = p.Root;
			p.Root = string.Empty;
			string[] p_list = p.ListRecord(string.Empty);
			for (int i = p_list.Length, j = 0; j < i; j++) {
				use_state = s_state;
				if (!p.Exists(p_list[j]+use_state+".Age().Root")) {
					use_state = string.Empty;
				}
				int age_in = p.GetInt32(p_list[j]+use_state+".Age().IssueMin");
				int age_out = p.GetInt32(p_list[j]+use_state+".Age().IssueMax");
				if (j == 0) {
					age_min = age_in;
					age_max = age_out;
				} else {
					age_min = Math.Min(age_min,age_in);
					age_max = Math.Max(age_max,age_out);
				}
			}
			p.Root = p_root;
		}

		public void DoRemote(ProdProfile p) {
			DoRemote(p,new Packet(),new Packet());
		}
		/// <summary>
		/// Collects the distinct non-empty trimmed ObjRemote names, compared with exact case by
		/// ArrayList.Contains, and invokes each loader once with the whole profile. Root stays
		/// cleared while the loaders run and is restored only afterwards.
		/// </summary>
		public void DoRemote(ProdProfile p, Packet DataPerson, Packet DataIn) {
			ArrayList remote_list = new ArrayList();
			string p_root = p.Root;
			p.Root = string.Empty;
			string[] p_list = p.ListRecord(string.Empty);
			foreach (string i in p_list) {
				string p_remote = p.GetString(i+".ObjRemote").Trim();
				if (p_remote.Length > 0 && !remote_list.Contains(p_remote)) {
					remote_list.Add(p_remote);
				}
			}
			for (int j = remote_list.Count, k = 0; k < j; k++) {
				ProdRemoteLoad.Invoke(RPath,(string)remote_list[k],p,DataPerson,DataIn);
			}
			p.Root = p_root;
		}

		/// <summary>
		/// Applies due pending changes from the stored profile files with Root cleared, then
		/// restores the caller's Root.
		/// </summary>
		public void GetProfile(ProdProfile p) {
			string p_root = p.Root;
			p.Root = string.Empty;
			OverlayDataIn(p);
			p.Root = p_root;
		}
		public void SetProfile(ProdProfile p, string index) {
			string p_root = p.Root;
			p.Root = string.Empty;
			OverlayDataOut(p,index);
			p.Root = p_root;
		}

		/// <summary>
		/// The loader to run is named by the profile's ObjCalc entry; action is passed through
		/// unchanged.
		/// </summary>
		public void InvokeCalc(ProdProfile p, Packet DataPerson, Packet DataIn, Packet DataOut, string action) {
			ProdCalcLoad.Invoke(RPath,p.GetString("ObjCalc"),p,DataPerson,DataIn,DataOut,action);
		}

		/// <summary>
		/// The loader draws onto a canvas that caches in the canvas folder. Only the generated file
		/// name is returned, so callers combine it with PathToOutput or pass it to EMailOutput.
		/// </summary>
		public string InvokePrint(ProdProfile p, Packet DataPerson, Packet DataIn, Packet DataOut, Packet DataOption) {
			Canvas can = new Canvas();
			can.CacheDirectory = CPath;
			ProdPrintLoad.Invoke(RPath,p.GetString("ObjPrint"),p,DataPerson,DataIn,DataOut,DataOption,can);
			string out_name = GenOutputFileName()+".pdf";
			can.ExportToPDF(OPath+out_name);
			return out_name;
		}

		public string InvokeGraph(ProdProfile p, Packet DataPerson, Packet DataIn, Packet DataOut, Packet DataOption, int xsize, int ysize, ref string description) {
			Graph gr = new Graph();
			ProdGraphLoad.Invoke(RPath,p.GetString("ObjGraph"),p,DataPerson,DataIn,DataOut,DataOption,gr);
			// The bitmap is saved as JPEG and disposed before the description is copied out, so a
			// failed save leaves description untouched.
			System.Drawing.Bitmap bm = gr.Draw(xsize,ysize);
			string out_name = GenOutputFileName()+".jpeg";
			bm.Save(OPath+out_name,System.Drawing.Imaging.ImageFormat.Jpeg);
			bm.Dispose();
			description = gr.Description;
			return out_name;
		}

		/// <summary>
		/// The order of steps matters: the Logo token, scalar values, array elements and $FilePath
		/// are substituted first, then DoLogic and DoSub run, and only then is the template drawn
		/// and exported as a PDF.
		/// </summary>
		public string MakeApplication(string FileApp, Packet DataApp) {
			Canvas can = new Canvas();
			can.CacheDirectory = CPath;
			Template tmp = new Template();
			TemplateInfo ti = tmp.FileRead(RPath+FileApp);
			string f_logo = ti.Comments.GetString("Logo");
			if (f_logo.Length > 0) {
				string fname = RPath+f_logo;
				// Backslashes are doubled after CanvasEscape.Out, so a Windows path such as
				// C:\R\logo keeps its separators through token substitution.
				tmp.SubToken("$Logo",CanvasEscape.Out(fname).Replace("\\","\\\\"));
			}
			string[] slist = DataApp.ListValue();
			foreach (string item in slist) {
				string value = DataApp.GetString(item);
				tmp.SubToken("$"+item,value);
			}
			slist = DataApp.ListArray();
			foreach (string item in slist) {
				for (int i = DataApp.SizeArray(item), j = 0; j < i; j++) {
					string value = DataApp.GetString(item,j);
					// Array elements become numbered tokens padded to two digits: item "Name" at
					// index 3 gives "$Name03", and index 123 gives "$Name123".
					tmp.SubToken("$"+item+j.ToString().PadLeft(2,'0'),value);
				}
			}
			tmp.SubToken("$FilePath", CanvasEscape.Out(RPath).Replace("\\","\\\\"));
			tmp.DoLogic();
			tmp.DoSub();
			tmp.ToCanvas(can);
			string out_name = GenOutputFileName()+".pdf";
			can.ExportToPDF(OPath+out_name);
			return out_name;
		}

		public string GetOutputFile() {
			return GetOutputFile(string.Empty);
		}
		/// <summary>
		/// Builds a unique full path without creating a file: "csv" gives OPath plus a GUID plus
		/// ".csv", and an empty extension gives no dot.
		/// </summary>
		public string GetOutputFile(string extension) {
			return OPath+GenOutputFileName()+((extension.Length>0)?"."+extension:string.Empty);
		}

		public void EMailOutput(string address_from, string address_to, string the_subject, string the_body, string[] f_name) {
			EMailOutput(address_from,address_to,the_subject,the_body,f_name,string.Empty);
		}
		/// <summary>
		/// Attachments are read from the output folder, so f_name holds names as returned by the
		/// Invoke methods. The body is sent as HTML. Any failure is rethrown as a new Exception
		/// carrying only the original message in braces.
		/// </summary>
		public void EMailOutput(string address_from, string address_to, string the_subject, string the_body, string[] f_name, string smtp_server) {
			try {
				using (SmtpClient smtp_client = new SmtpClient(smtp_server))
				using (MailMessage the_message = new MailMessage()) {
					the_message.From = new MailAddress(address_from);
					the_message.To.Add(new MailAddress(address_to));
					the_message.Subject = the_subject;
					the_message.IsBodyHtml = true;
					the_message.Body = the_body;
					foreach (string fname in f_name) {
						the_message.Attachments.Add(new Attachment(OPath+fname));
					}
					smtp_client.Send(the_message);
				}
			} catch (Exception e) {
				throw new Exception("WebPage.Illustration - Cannot send e-mail {"+e.Message+"}");
			}
		}

		/// <summary>
		/// Reads the whole log file, appends the error and writes the file back on every call.
		/// </summary>
		public void AppendErrorLog(Exception err) {
			MyErrorLog el = new MyErrorLog();
			el.FileRead(EName);
			el.Append(err);
			el.FileWrite(EName);
		}

		/// <summary>
		/// Builds the list only once. StateList.Init overrides its contents when the file exists,
		/// and the configured default state is applied last.
		/// </summary>
		private void LoadStateList() {
			if (TheStateList == null) {
				TheStateList = new StateList();
				try {
					string init_fname = RPath+"StateList.Init";
					if (File.Exists(init_fname)) {
						InitFile init = new InitFile();
						init.FileLoad(init_fname);
						TheStateList.Override(init);
					}
				} catch (Exception e) {
					throw new Exception("WebPage.Illustration - Cannot load state list {"+e.Message+"}");
				}
				TheStateList.Default = DefaultState;
			}
		}

		/// <summary>
		/// Requires Database.Init with a Storage of LOCAL or SERVER in any case. Local storage
		/// needs Database, while Server and Password are optional. Server storage needs Server,
		/// Database and User. TheDatabase stays null on any failure, so the next call tries again.
		/// </summary>
		private void LoadDatabase() {
			if (TheDatabase == null) {
				try {
					string init_fname = DPath+"Database.Init";
					if (File.Exists(init_fname)) {
						InitFile init = new InitFile();
						init.FileLoad(init_fname);
						string s_type = init.GetString(init.TokenAssert("Storage"));
						DataModeStore my_store = DataModeStore.Local;
						switch (s_type.ToUpper()) {
						  case "LOCAL":
							my_store = DataModeStore.Local;
							break;
						  case "SERVER":
							my_store = DataModeStore.Server;
							break;
						  default:
							throw new Exception("Unknown storage type \""+s_type+"\"");
						}
						DataModeAccess my_access = DataModeAccess.Access;
						string my_server = string.Empty;
						string my_database = string.Empty;
						string my_user = string.Empty;
						string my_password = string.Empty;
						switch (my_store) {
						  case DataModeStore.Local:
							my_server = init.GetString("Server");
							my_database = init.GetString(init.TokenAssert("Database"));
							// A local database name with no server and no ':' is taken as relative
							// to the database folder, so "Main.mdb" becomes DPath+"Main.mdb",
							// while a name such as "C:\Data\Main.mdb" is used as given.
							if (my_server.Length == 0 && my_database.IndexOf(':') == -1)
							    my_database = DPath+my_database;
							my_password = init.GetString("Password");
							break;
						  case DataModeStore.Server:
							my_server = init.GetString(init.TokenAssert("Server"));
							my_database = init.GetString(init.TokenAssert("Database"));
							my_user = init.GetString(init.TokenAssert("User"));
							my_password = init.GetString("Password");
							break;
						}
						TheDatabase = new Database(my_store,my_access,my_server,my_database,my_user,my_password);
					} else {
						throw new Exception("File not found \""+init_fname+"\"");
					}
				} catch (Exception e) {
					throw new Exception("WebPage.Illustration - Cannot load database parameters {"+e.Message+"}");
				}
			}
		}

		/// <summary>
		/// Checks the cache by MyName, ignoring case. On a miss it reads DPath+name+".XML" as UTF-8
		/// into a clone of the template table and caches the result. A missing file throws a
		/// wrapped exception.
		/// </summary>
		private Table LoadTable(Table the_table, string table_name) {
			Table result = null;
			for (int i = TheTableList.Count, j = 0; j < i; j++) {
				Table my_table = (Table)TheTableList[j];
				if (string.Compare(table_name,my_table.MyName,true)==0) {
					result = my_table;
					break;
				}
			}
			if (result == null) {
				try {
					string t_fname = DPath+table_name+".XML";
					if (File.Exists(t_fname)) {
						FileStream fs = new FileStream(t_fname,FileMode.Open,FileAccess.Read);
						int n = (int)fs.Length;
						byte[] buf = new byte[n];
						fs.Read(buf,0,n);
						fs.Close();
						UTF8Encoding utf8e = new UTF8Encoding();
						string text = utf8e.GetString(buf,0,n);
						result = the_table.Clone(false);
						result.MarkupIn(TableModeMarkup.File,text);
						TheTableList.Add(result);
					} else {
						throw new Exception("File \""+t_fname+"\" not found");
					}
				} catch (Exception e) {
					throw new Exception("WebPage.Illustration - Cannot load table \""+table_name+"\" {"+e.Message+"}");
				}
			}
			return result;
		}

		/// <summary>
		/// Loads every *.XML in the database folder, using each file name without its extension as
		/// the table name.
		/// </summary>
		private void LoadTableAll(Table the_table) {
			string[] flist = Directory.GetFiles(DPath,"*.XML");
			foreach (string fname in flist) {
				LoadTable(the_table,Path.GetFileNameWithoutExtension(fname));
			}
		}

		/// <summary>
		/// Does nothing when a loaded record already has this index, ignoring case. A missing
		/// Index.XML also loads nothing without raising an error. An index that is not listed, or a
		/// file without a Product(index) record, throws a wrapped exception.
		/// </summary>
		private void LoadProduct(string index) {
			bool use_prod = false;
			if (TheProducts == null) {
				TheProducts = new ProdProfile();
			} else {
				string[] srec = TheProducts.ListRecord(string.Empty);
				foreach (string i in srec) {
					string s_index = TheProducts.GetString(i+".Index");
					if (string.Compare(s_index,index,true)==0) {
						use_prod = true;
						break;
					}
				}
			}
			if (!use_prod) {
				try {
					string il_fn = PPath+"Index.XML";
					if (File.Exists(il_fn)) {
						IndexList idx_list = new IndexList(TextFile.Read(il_fn));
						int idx = idx_list.Find(index);
						if (idx == -1)
							throw new Exception("Product not found");
						IndexItem idx_item = idx_list[idx];
						string fname = RPath+idx_item.File;
						ProdProfile work_prod = new ProdProfile();
						// A '|' in the stored name marks an entry inside a resource container,
						// written as "container|entry" by ProductIndex, so it is read through
						// ResLoad instead of as a plain file.
						if (fname.IndexOf('|') == -1) {
							work_prod.LoadMarkup(fname,"Profile");
						} else {
							ResLoad res = new ResLoad();
							work_prod.MarkupIn(res.LoadString(fname),"Profile");
						}
						if (!work_prod.Exists("Product("+index+").Root"))
							throw new Exception("Product not found in file \""+fname+"\"");
						TheProducts.Import(work_prod);
					}
				} catch (Exception e) {
					throw new Exception("WebPage.Illustration - Cannot load product \""+index+"\" {"+e.Message+"}");
				}
			}
		}

		/// <summary>
		/// One Index.XML row: a product index and the file that holds it, relative to the resource
		/// folder.
		/// </summary>
		private class IndexItem {

			public string Product;
			public string File;

			public IndexItem() {
				Product = string.Empty;
				File = string.Empty;
			}
			public IndexItem(string Product, string File) {
				this.Product = Product;
				this.File = File;
			}

			public void MarkupOut(System.Xml.XmlElement e_item) {
				e_item.SetAttribute("Product",Product);
				e_item.SetAttribute("File",File);
			}
			public void MarkupIn(System.Xml.XmlElement e_item) {
				if (e_item.HasAttribute("Product"))
					Product = e_item.GetAttribute("Product");
				if (e_item.HasAttribute("File"))
					File = e_item.GetAttribute("File");
			}
		}

		/// <summary>
		/// The list behind Index.XML. SetupProduct writes it and LoadProduct and GetProductAll read
		/// it.
		/// </summary>
		private class IndexList {

			public ArrayList List;

			public IndexList() {
				List = new ArrayList();
			}
			public IndexList(string t) {
				List = new ArrayList();
				MarkupIn(t);
			}
			public int Count {
				get { return List.Count; }
			}
			public IndexItem this[int i] {
				get { return (IndexItem)List[i]; }
			}
			/// <summary>
			/// Returns the position of the first case-insensitive match, or -1.
			/// </summary>
			public int Find(string product) {
				int result = -1;
				for (int i = Count, j = 0; j < i; j++) {
					IndexItem idx = this[j];
					if (string.Compare(product,idx.Product,true)==0) {
						result = j;
						break;
					}
				}
				return result;
			}

			public System.Xml.XmlDocument MarkupOut() {
				System.Xml.XmlDocument result = new System.Xml.XmlDocument();
				System.Xml.XmlElement e_list = result.CreateElement("IndexList");
				foreach (IndexItem i in List) {
					System.Xml.XmlElement e_item = result.CreateElement("IndexItem");
					i.MarkupOut(e_item);
					e_list.AppendChild(e_item);
				}
				result.AppendChild(e_list);
				return result;
			}
			/// <summary>
			/// Parse errors are swallowed, so bad or empty text leaves the list with whatever was
			/// read before the error, which can be nothing.
			/// </summary>
			public void MarkupIn(string t) {
				if (t.Length > 0) {
					try {
						System.Xml.XmlDocument d = new System.Xml.XmlDocument();
						d.LoadXml(t);
						MarkupIn(d);
					} catch {
					}
				}
			}
			/// <summary>
			/// Accepts only a root named IndexList and child elements named IndexItem, both
			/// ignoring case; other nodes are skipped.
			/// </summary>
			public void MarkupIn(System.Xml.XmlDocument d) {
				System.Xml.XmlElement e_base = d.DocumentElement;
				if (e_base != null && string.Compare(e_base.Name,"IndexList",true)==0) {
					foreach (System.Xml.XmlNode n in e_base.ChildNodes) {
						if (n.NodeType == System.Xml.XmlNodeType.Element && string.Compare(n.Name,"IndexItem",true)==0) {
							System.Xml.XmlElement e_item = (System.Xml.XmlElement)n;
							IndexItem idx_item = new IndexItem();
							idx_item.MarkupIn(e_item);
							List.Add(idx_item);
						}
					}
				}
			}
		}

		private class ProdItem {

			public string TheRoot;
			public string TheIndex;

			public ProdItem() {
				TheRoot = string.Empty;
				TheIndex = string.Empty;
			}
			public ProdItem(string the_root, string the_index) {
				TheRoot = the_root;
				TheIndex = the_index;
			}

			public string TheRecord {
				get { return "Product("+TheIndex+")"; }
			}

			/// <summary>
			/// Orders by Root and then by Index, both ignoring case; GetProductAll's sort relies on
			/// this.
			/// </summary>
			public int Compare(ProdItem that) {
				int result = string.Compare(TheRoot,that.TheRoot,true);
				if (result == 0) {
					result = string.Compare(TheIndex,that.TheIndex,true);
				}
				return result;
			}
		}

		/// <summary>
		/// Scans Product*.NETRes containers for entries named "_*.XML", with entry names
		/// upper-cased, then scans loose "_*.XML" files in my_path only. Stored names are cut
		/// relative to RPath, so a file at RPath+"Product/_A.XML" is stored as "Product/_A.XML".
		/// Entries that cannot be read are silently skipped.
		/// </summary>
		private void ProductIndex(IndexList i_list, string my_path) {
			string[] r_list = Directory.GetFiles(my_path,"Product*.NETRes");
			foreach (string i in r_list) {
				ResFile res = new ResFile();
				ResFileDir rs = res.GetDir(i);
				foreach (ResFileDirEntry j in rs.Directory) {
					string jn = j.Name.ToUpper();
					if (jn.StartsWith("_") && jn.EndsWith(".XML")) {
						string il_fn = i.Substring(RPath.Length)+"|"+jn;
						try {
							ProdProfile work_prod = new ProdProfile();
							ResLoad res_p = new ResLoad();
							work_prod.MarkupIn(res_p.LoadString(i+"|"+jn),"Profile");
							ProductIndex(i_list,il_fn,work_prod);
						} catch {
						}
					}
				}
			}
			r_list = Directory.GetFiles(my_path,"_*.XML");
			foreach (string i in r_list) {
				string il_fn = i.Substring(RPath.Length);
				try {
					ProdProfile work_prod = new ProdProfile();
					work_prod.LoadMarkup(i,"Profile");
					ProductIndex(i_list,il_fn,work_prod);
				} catch {
				}
			}
		}
		/// <summary>
		/// Adds one row per top-level record, duplicates included. Find returns the first match,
		/// and SetupProduct scans the resource folder before the product folder, so rows from the
		/// resource folder win.
		/// </summary>
		private void ProductIndex(IndexList i_list, string my_file, ProdProfile p) {
			string[] p_list = p.ListRecord(string.Empty);
			if (p_list.Length > 0) {
				foreach (string i in p_list) {
					string p_index = p.GetString(i+".Index");
					IndexItem idx_item = new IndexItem(p_index,my_file);
					i_list.List.Add(idx_item);
				}
			}
		}

		/// <summary>
		/// Loads each record's $index.Profile when it exists. Pending changes are tested only when
		/// Profile.Init does not already show today for that index, and the file is rewritten only
		/// if a change was applied. Example: an index stamped yesterday is tested and stamped
		/// today, and a second call the same day only reloads the file.
		/// </summary>
		private void OverlayDataIn(ProdProfile p) {
			string init_fname = PPath+"Profile.Init";
			InitFile init = new InitFile();
			if (File.Exists(init_fname))
				init.FileLoad(init_fname);
			bool runinit_flag = false;
			DateTime today = DateTime.Today;
			string[] p_list = p.ListRecord(string.Empty);
			foreach (string i in p_list) {
				string p_index = p.GetString(i+".Index");
				string rec_fname = PPath+"$"+p_index+".Profile";
				if (File.Exists(rec_fname)) {
					p.ProfileIn(rec_fname);
					// Profile.Init is saved at the end only when at least one index was stamped
					// here.
					if (init.GetDateTime(p_index) != today) {
						if (OverlayRootTest(p,i,today)) {
							FileStream fs = p.ProfileMake(rec_fname);
							OverlayRootOut(p,i,fs);
							fs.Close();
						}
						init.TokenSet(p_index,today);
						runinit_flag = true;
					}
				}
			}
			if (runinit_flag) {
				init.FileSave(init_fname);
			}
		}
		/// <summary>
		/// Unlike OverlayDataIn, this always applies due pending changes, rewrites the matching
		/// record's file and saves Profile.Init, even when no record matches the index.
		/// </summary>
		private void OverlayDataOut(ProdProfile p, string index) {
			string init_fname = PPath+"Profile.Init";
			InitFile init = new InitFile();
			if (File.Exists(init_fname))
				init.FileLoad(init_fname);
			DateTime today = DateTime.Today;
			string[] p_list = p.ListRecord(string.Empty);
			foreach (string i in p_list) {
				string p_index = p.GetString(i+".Index");
				if (string.Compare(p_index,index,true)==0) {
					string rec_fname = PPath+"$"+p_index+".Profile";
					OverlayRootTest(p,i,today);
					FileStream fs = p.ProfileMake(rec_fname);
					OverlayRootOut(p,i,fs);
					fs.Close();
					init.TokenSet(p_index,today);
					break;
				}
			}
			init.FileSave(init_fname);
		}
		/// <summary>
		/// Writes the node's profile data when it has a Profile entry, then recurses into its child
		/// records, so a parent is written before its children.
		/// </summary>
		private void OverlayRootOut(ProdProfile p, string root, FileStream f) {
			if (p.Exists(root+".Profile")) {
				p.ProfileOut(f,root);
			}
			string[] p_list = p.ListRecord(root);
			foreach (string i in p_list) {
				string sub_root = root+"."+i;
				OverlayRootOut(p,sub_root,f);
			}
		}
		/// <summary>
		/// A pending entry holds XML like &lt;Pending Date="..."&gt;&lt;Entry Name="x"
		/// Data="y"/&gt;&lt;/Pending&gt;. Once today is on or after Date, the pending entry is
		/// cleared and each named entry is set, to null when Data is absent. A bad entry is
		/// skipped. The method returns true if any node in the subtree applied a change.
		/// </summary>
		private bool OverlayRootTest(ProdProfile p, string root, DateTime today) {
			bool result = false;
			string[] e_list;
			string e_data;
			System.Xml.XmlElement e_base;
			System.Xml.XmlElement et;
			if (p.Exists(root+".Profile")) {
				e_list = p.ListEntry(root);
				foreach (string i in e_list) {
					if (i.ToUpper().StartsWith(pending_prefix.ToUpper())) {
						e_data = p.GetString(root+"."+i);
						if (e_data.Length > 0) {
							try {
								System.Xml.XmlDocument et_doc = new System.Xml.XmlDocument();
								et_doc.LoadXml(e_data);
								e_base = et_doc[pending_prefix];
								if (e_base != null) {
									if (e_base.HasAttribute("Date")) {
										try {
											// Convert.ToDateTime parses the attribute with the
											// current culture; a parse failure is caught below and
											// leaves the entry pending.
											if (today >= Convert.ToDateTime(e_base.GetAttribute("Date"))) {
												p.SetData(root+"."+i,null);
												result = true;
												for (int j = e_base.ChildNodes.Count, k = 0; k < j; k++) {
													if (e_base.ChildNodes[k].NodeType == System.Xml.XmlNodeType.Element && string.Compare(e_base.ChildNodes[k].Name,"Entry",true) == 0) {
														et = (System.Xml.XmlElement)e_base.ChildNodes[k];
														if (et.HasAttribute("Name")) {
															string e_item = et.GetAttribute("Name");
															object e_value = null;
															if (et.HasAttribute("Data"))
																e_value = et.GetAttribute("Data");
															p.SetData(root+"."+e_item,e_value);
														}
													}
												}
											}
										} catch {
										}
									}
								}
							} catch {
							}
						}
					}
				}
			}
			string sub_root;
			string[] p_list = p.ListRecord(root);
			foreach (string i in p_list) {
				sub_root = root+"."+i;
				result |= OverlayRootTest(p,sub_root,today);
			}
			return result;
		}

		/// <summary>
		/// Format "N" gives 32 hex digits with no hyphens, so the name can be used directly as a
		/// file name.
		/// </summary>
		public string GenOutputFileName() {
			return Guid.NewGuid().ToString("N");
		}

		/// <summary>
		/// Passes the clamped output_keep setting to FileCache for the output folder.
		/// </summary>
		private void ClearOutput() {
			FileCache fc = new FileCache(OPath,1);
			fc.FileClear(output_keep);
		}
		/// <summary>
		/// Does the same for the canvas folder with canvas_keep.
		/// </summary>
		private void ClearCanvas() {
			FileCache fc = new FileCache(CPath,1);
			fc.FileClear(canvas_keep);
		}
	}
} // namespace WebPage
