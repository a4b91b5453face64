// Stand-in for the maker's Library assembly: tables defined in XML, kept in SQLite (LOCAL) or PostgreSQL (SERVER).
using System;
using System.Collections;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using Mono.Data.Sqlite;
using Npgsql;

namespace Library {

	public enum DataModeStore { Local, Server }

	public enum DataModeAccess { Access }

	public enum TableModeMarkup { File }

	public enum Crash { None, Missing, Changed }

	public class TableField {

		public string Name;
		public string Type;
		public bool Key;
		public object Value;

		public TableField Copy() {
			return (TableField)MemberwiseClone();
		}
	}

	public class Table {

		public string MyName = string.Empty;
		public ArrayList Fields = new ArrayList();

		public Table Clone(bool with_data) {
			Table result = (Table)MemberwiseClone();
			result.Fields = new ArrayList();
			foreach (TableField f in Fields) {
				TableField copy = f.Copy();
				copy.Value = with_data ? f.Value : null;
				result.Fields.Add(copy);
			}
			return result;
		}

		public void MarkupIn(TableModeMarkup mode, string text) {
			XmlDocument d = new XmlDocument();
			d.LoadXml(text);
			MyName = d.DocumentElement.GetAttribute("Name");
			Fields = new ArrayList();
			foreach (XmlElement e in d.DocumentElement.GetElementsByTagName("Field")) {
				TableField f = new TableField();
				f.Name = e.GetAttribute("Name");
				f.Type = e.GetAttribute("Type");
				f.Key = e.GetAttribute("Key") == "true";
				Fields.Add(f);
			}
		}

		public TableField Field(string name) {
			foreach (TableField f in Fields) {
				if (string.Compare(f.Name,name,true) == 0) {
					return f;
				}
			}
			throw new Exception("Field \""+name+"\" not found in table \""+MyName+"\"");
		}

		public object GetData(string field) {
			return Field(field).Value;
		}

		public void SetData(string field, object value) {
			TableField f = Field(field);
			f.Value = (value == null || value is DBNull) ? null : Convert.ChangeType(value,System.Type.GetType("System."+f.Type,true),CultureInfo.InvariantCulture);
		}

		public static bool Listed(ArrayList limit_list, string name) {
			foreach (string s in limit_list) {
				if (string.Compare(s,name,true) == 0) {
					return true;
				}
			}
			return false;
		}

		public static string Text(object value) {
			return (value is DateTime) ? ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss",CultureInfo.InvariantCulture) : Convert.ToString(value,CultureInfo.InvariantCulture);
		}

		public long Crc(ArrayList limit_list) {
			uint crc = 0xFFFFFFFF;
			foreach (TableField f in Fields) {
				if (limit_list.Count == 0 || Listed(limit_list,f.Name)) {
					foreach (byte b in Encoding.UTF8.GetBytes(Text(f.Value)+";")) {
						crc ^= b;
						for (int k = 0; k < 8; k++) {
							crc = ((crc & 1) != 0) ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
						}
					}
				}
			}
			return ~crc;
		}
	}

	public class Database {

		private DataModeStore Store;
		private string FileName;
		private string Connect;

		public Database(DataModeStore store, DataModeAccess access, string server, string database, string user, string password) {
			Store = store;
			FileName = database;
			Connect = (store == DataModeStore.Local) ? "Data Source="+database : "Host="+server+";Database="+database+";Username="+user+";Password="+password;
		}

		private DbCommand Command(string sql, ArrayList values) {
			DbConnection c = (Store == DataModeStore.Local) ? (DbConnection)new SqliteConnection(Connect) : new NpgsqlConnection(Connect);
			c.Open();
			DbCommand result = c.CreateCommand();
			result.CommandText = sql;
			for (int j = 0; j < values.Count; j++) {
				DbParameter p = result.CreateParameter();
				p.ParameterName = "@p"+j;
				p.Value = (values[j] == null) ? DBNull.Value : values[j];
				result.Parameters.Add(p);
			}
			return result;
		}

		private void Execute(string sql, ArrayList values) {
			using (DbCommand cmd = Command(sql,values)) {
				using (cmd.Connection) {
					cmd.ExecuteNonQuery();
				}
			}
		}

		private ArrayList Select(string sql, ArrayList values) {
			ArrayList result = new ArrayList();
			using (DbCommand cmd = Command(sql,values)) {
				using (cmd.Connection) {
					DbDataReader r = cmd.ExecuteReader();
					while (r.Read()) {
						object[] row = new object[r.FieldCount];
						r.GetValues(row);
						result.Add(row);
					}
				}
			}
			return result;
		}

		private static string SqlType(string type) {
			switch (type) {
			  case "Int32":
				return "INTEGER";
			  case "Int64":
				return "BIGINT";
			  case "Double":
				return "DOUBLE PRECISION";
			  case "Boolean":
				return "BOOLEAN";
			  case "DateTime":
				return "TIMESTAMP";
			}
			return "TEXT";
		}

		public void Validate(bool create) {
			if (Store == DataModeStore.Local && !create && !File.Exists(FileName)) {
				throw new Exception("Database \""+FileName+"\" not found");
			}
			Execute("CREATE TABLE IF NOT EXISTS DataLog (LogTime TIMESTAMP, TableName TEXT, Action TEXT, Context TEXT, Data TEXT)",new ArrayList());
		}

		public void Schema(Table t, bool alter) {
			string columns = string.Empty;
			foreach (TableField f in t.Fields) {
				columns += f.Name+" "+SqlType(f.Type)+", ";
			}
			Execute("CREATE TABLE IF NOT EXISTS "+t.MyName+" ("+columns+"Deleted BOOLEAN)",new ArrayList());
			if (alter) {
				ArrayList have = new ArrayList();
				using (DbCommand cmd = Command("SELECT * FROM "+t.MyName+" WHERE 1 = 0",new ArrayList())) {
					using (cmd.Connection) {
						DbDataReader r = cmd.ExecuteReader();
						for (int j = 0; j < r.FieldCount; j++) {
							have.Add(r.GetName(j));
						}
					}
				}
				foreach (TableField f in t.Fields) {
					if (!Table.Listed(have,f.Name)) {
						Execute("ALTER TABLE "+t.MyName+" ADD COLUMN "+f.Name+" "+SqlType(f.Type),new ArrayList());
					}
				}
			}
		}

		private static string FieldList(ArrayList fields) {
			string result = string.Empty;
			foreach (TableField f in fields) {
				result += ((result.Length == 0) ? string.Empty : ", ")+f.Name;
			}
			return result;
		}

		private static string KeyWhere(Table t, ArrayList values) {
			string result = string.Empty;
			foreach (TableField f in t.Fields) {
				if (f.Key) {
					result += ((result.Length == 0) ? " WHERE " : " AND ")+f.Name+" = @p"+values.Count;
					values.Add(f.Value);
				}
			}
			return result;
		}

		public void Insert(Table t, object context, ArrayList limit_list) {
			ArrayList fields = new ArrayList();
			ArrayList values = new ArrayList();
			string marks = string.Empty;
			foreach (TableField f in t.Fields) {
				if (limit_list.Count == 0 || Table.Listed(limit_list,f.Name)) {
					fields.Add(f);
					marks += "@p"+values.Count+", ";
					values.Add(f.Value);
				}
			}
			values.Add(false);
			Execute("INSERT INTO "+t.MyName+" ("+FieldList(fields)+", Deleted) VALUES ("+marks+"@p"+(values.Count-1)+")",values);
			Log(t,context,"Insert");
		}

		private bool Find(Table t) {
			ArrayList values = new ArrayList();
			ArrayList rows = Select("SELECT "+FieldList(t.Fields)+" FROM "+t.MyName+KeyWhere(t,values),values);
			if (rows.Count > 0) {
				Fill(t,(object[])rows[0]);
			}
			return rows.Count > 0;
		}

		private static void Fill(Table t, object[] row) {
			for (int j = 0; j < row.Length; j++) {
				t.SetData(((TableField)t.Fields[j]).Name,row[j]);
			}
		}

		public void Read(Table t) {
			if (!Find(t)) {
				throw new Exception("Record not found in table \""+t.MyName+"\"");
			}
		}

		private Crash Change(Table t, object context, long crc_replace, ArrayList limit_list, string action, string set, ArrayList values) {
			Table stored = t.Clone(true);
			if (!Find(stored)) {
				return Crash.Missing;
			}
			if (stored.Crc(limit_list) != crc_replace) {
				return Crash.Changed;
			}
			Execute("UPDATE "+t.MyName+" SET "+set+KeyWhere(t,values),values);
			Log(t,context,action);
			return Crash.None;
		}

		public Crash Write(Table t, object context, long crc_replace, ArrayList limit_list) {
			ArrayList values = new ArrayList();
			string set = string.Empty;
			foreach (TableField f in t.Fields) {
				if ((limit_list.Count == 0) ? !f.Key : Table.Listed(limit_list,f.Name)) {
					set += ((set.Length == 0) ? string.Empty : ", ")+f.Name+" = @p"+values.Count;
					values.Add(f.Value);
				}
			}
			return Change(t,context,crc_replace,limit_list,"Write",set,values);
		}

		public Crash Delete(Table t, object context, long crc_replace, ArrayList limit_list) {
			return Change(t,context,crc_replace,limit_list,"Delete","Deleted = @p0",new ArrayList(new object[] { true }));
		}

		public Crash Undelete(Table t, object context, long crc_replace, ArrayList limit_list) {
			return Change(t,context,crc_replace,limit_list,"Undelete","Deleted = @p0",new ArrayList(new object[] { false }));
		}

		public void Log(Table t, object context) {
			Log(t,context,"Log");
		}

		private void Log(Table t, object context, string action) {
			string data = string.Empty;
			foreach (TableField f in t.Fields) {
				data += f.Name+"="+Table.Text(f.Value)+";";
			}
			ArrayList values = new ArrayList(new object[] { DateTime.Now, t.MyName, action, Convert.ToString(context,CultureInfo.InvariantCulture), data });
			Execute("INSERT INTO DataLog (LogTime, TableName, Action, Context, Data) VALUES (@p0, @p1, @p2, @p3, @p4)",values);
		}

		private static string Selection(string where, string order) {
			return " WHERE NOT Deleted"+((where.Length > 0) ? " AND ("+where+")" : string.Empty)+((order.Length > 0) ? " ORDER BY "+order : string.Empty);
		}

		public ArrayList Query(Table t, string where, string order) {
			ArrayList result = new ArrayList();
			foreach (object[] row in Select("SELECT "+FieldList(t.Fields)+" FROM "+t.MyName+Selection(where,order),new ArrayList())) {
				Table item = t.Clone(false);
				Fill(item,row);
				result.Add(item);
			}
			return result;
		}

		public ArrayList List(string table_name, string key_field, string[] field_name, string where, string order) {
			return Select("SELECT "+key_field+((field_name.Length > 0) ? ", "+string.Join(", ",field_name) : string.Empty)+" FROM "+table_name+Selection(where,order),new ArrayList());
		}
	}
}
