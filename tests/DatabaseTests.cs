/*
 * Runs the engine's database layer against a Client table defined in Client.XML, both on the local
 * SQLite store and on a PostgreSQL server. Each test rebuilds the Database folder and the engine
 * through Setup and makes key-filled records with Client. It then checks the results through
 * engine calls, opening the SQLite file only to read DataLog.
 */
using System;
using System.Collections;
using System.IO;
using Library;
using Mono.Data.Sqlite;
using Npgsql;
using WebPage;
using Xunit;

namespace WebPage.Tests {

	public class DatabaseTests {

		private const string Local = "Storage=local\nDatabase=Test.db\n";
		private const string Server = "Storage=SERVER\nServer=localhost\nDatabase=illustration\nUser=illustration\nPassword=illustration\n";
		private static string DPath = new IllustrationEngine().PathToResource+"Database"+Path.DirectorySeparatorChar;

		/// <summary>
		/// The setup files must exist before the engine is built. The fields text lands inside the
		/// Table element, so extra Field elements add columns. The folder is not cleared here.
		/// </summary>
		private static IllustrationEngine Setup(string init, string fields) {
			Directory.CreateDirectory(DPath);
			File.WriteAllText(DPath+"Database.Init",init);
			File.WriteAllText(DPath+"Client.XML","<Table Name=\"Client\"><Field Name=\"ClientId\" Type=\"Int32\" Key=\"true\"/><Field Name=\"Name\" Type=\"String\"/>"+fields+"</Table>");
			IllustrationEngine result = new IllustrationEngine();
			result.SetupDatabase(new Table());
			return result;
		}

		/// <summary>
		/// Deleting the folder removes the local Test.db, so local tests start with empty tables.
		/// </summary>
		private static IllustrationEngine SetupEmpty(string init) {
			if (Directory.Exists(DPath)) {
				Directory.Delete(DPath,true);
			}
			return Setup(init,string.Empty);
		}

		private static Table Client(IllustrationEngine engine, int id, string name) {
			Table result = engine.GetTable(new Table(),"Client");
			result.SetData("ClientId",id);
			result.SetData("Name",name);
			return result;
		}

		[Theory]
		[InlineData(Local)]
		[InlineData(Server)]
		public void SetupCreatesTablesAndAddsColumns(string init) {
			// This runs in both cases, so a PostgreSQL server on localhost is needed even for
			// Local. Dropping Client lets the server case start without the table.
			using (NpgsqlConnection c = new NpgsqlConnection("Host=localhost;Database=illustration;Username=illustration;Password=illustration")) {
				c.Open();
				new NpgsqlCommand("DROP TABLE IF EXISTS Client",c).ExecuteNonQuery();
			}
			SetupEmpty(init);
			Assert.Equal(init == Local,File.Exists(DPath+"Test.db"));
			// Setting up again with a DateTime Born field must add the column. The string value is
			// expected back as a DateTime.
			IllustrationEngine engine = Setup(init,"<Field Name=\"Born\" Type=\"DateTime\"/>");
			Table record = Client(engine,7,"Gail");
			record.SetData("Born","1970-05-04");
			engine.RecordInsert(record,null);
			Table read = Client(engine,7,null);
			engine.RecordRead(read);
			Assert.Equal(new DateTime(1970,5,4),read.GetData("Born"));
			Exception e = Assert.Throws<Exception>(() => Setup("Storage=CLOUD\n",string.Empty));
			Assert.Contains("Cannot load database parameters",e.Message);
		}

		[Fact]
		public void GetTableCopiesTheDefinition() {
			IllustrationEngine engine = SetupEmpty(Local);
			// The padded name is expected to be trimmed and matched without regard to case. Each
			// call returns its own copy, so the change to first does not show in the next lookup.
			Table first = engine.GetTable(new Table()," Client ");
			first.SetData("Name","changed");
			Assert.Equal("Client",first.MyName);
			Assert.Null(engine.GetTable(new Table(),"client").GetData("Name"));
			Exception e = Assert.Throws<Exception>(() => engine.GetTable(new Table(),"Missing"));
			Assert.Contains("Cannot load table",e.Message);
		}

		[Fact]
		public void RecordsCheckTheCrcAndLog() {
			IllustrationEngine engine = SetupEmpty(Local);
			engine.RecordInsert(Client(engine,1,"Ann"),"page one");
			engine.RecordInsert(Client(engine,2,"Bob"),null);
			Table read = Client(engine,1,null);
			engine.RecordRead(read);
			Assert.Equal("Ann",read.GetData("Name"));
			long crc = read.Crc(new ArrayList());
			read.SetData("Name","Anna");
			Assert.Equal(Crash.None,engine.RecordWrite(read,"rename",crc));
			// Reusing the old CRC after the row became Anna reports Changed, and a key never
			// inserted reports Missing. Neither of these writes adds a DataLog row.
			Assert.Equal(Crash.Changed,engine.RecordWrite(read,"stale",crc));
			Assert.Equal(Crash.Missing,engine.RecordWrite(Client(engine,9,"Nobody"),"none",crc));
			Table again = Client(engine,1,null);
			engine.RecordRead(again);
			Assert.Equal("Anna",again.GetData("Name"));
			crc = again.Crc(new ArrayList());
			Assert.Equal(Crash.None,engine.RecordDelete(again,"delete",crc));
			// Delete only hides the row from DataQuery, leaving Bob. RecordUndelete brings the
			// count back to 2.
			Assert.Single(engine.DataQuery(again,string.Empty,string.Empty));
			Assert.Equal(Crash.None,engine.RecordUndelete(again,"undelete",crc));
			Assert.Equal(2,engine.DataQuery(again,string.Empty,string.Empty).Count);
			engine.RecordLog(again,"viewed");
			ArrayList log = new ArrayList();
			using (SqliteConnection c = new SqliteConnection("Data Source="+DPath+"Test.db")) {
				c.Open();
				SqliteDataReader r = new SqliteCommand("SELECT Action, Context, Data FROM DataLog",c).ExecuteReader();
				while (r.Read()) {
					log.Add(r.GetString(0)+":"+r.GetString(1)+":"+r.GetString(2));
				}
			}
			// Rows are Action:Context:Data. A null context is stored empty, and the data is stored
			// as Name=Value; pairs.
			Assert.Equal(new string[] { "Insert:page one:ClientId=1;Name=Ann;", "Insert::ClientId=2;Name=Bob;", "Write:rename:ClientId=1;Name=Anna;", "Delete:delete:ClientId=1;Name=Anna;", "Undelete:undelete:ClientId=1;Name=Anna;", "Log:viewed:ClientId=1;Name=Anna;" },log.ToArray(typeof(string)));
		}

		[Fact]
		public void QueryAndListLeaveOutDeleted() {
			IllustrationEngine engine = SetupEmpty(Local);
			foreach (string name in new string[] { "Cy", "Al", "Bo", "Di" }) {
				// The first char converts to the int key: Cy 67, Al 65, Bo 66, Di 68.
				engine.RecordInsert(Client(engine,name[0],name),null);
			}
			Table deleted = Client(engine,'B',null);
			engine.RecordRead(deleted);
			engine.RecordDelete(deleted,null,deleted.Crc(new ArrayList()));
			ArrayList found = engine.DataQuery(engine.GetTable(new Table(),"Client"),"Name <> 'Di'","Name DESC");
			Assert.Equal(2,found.Count);
			Assert.Equal("Cy",((Table)found[0]).GetData("Name"));
			Assert.Equal("Al",((Table)found[1]).GetData("Name"));
			// Rows are object arrays with the key first. Ordered by ClientId, the live rows are 65
			// Al, 67 Cy and 68 Di, so rows[2][0] is 68. It is converted because the provider's
			// integer type may vary.
			ArrayList rows = engine.DataList("Client","ClientId",new string[] { "Name" },string.Empty,"ClientId");
			Assert.Equal(3,rows.Count);
			Assert.Equal("Al",((object[])rows[0])[1]);
			Assert.Equal(68L,Convert.ToInt64(((object[])rows[2])[0]));
		}
	}
}
