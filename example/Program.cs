/*
 * Runs a demonstration against the illustration engine. It clears and sets up the example
 * database, inserts two clients and reads them back sorted by name. It then narrows the product
 * list for the first client, prices each remaining product and builds an application from a
 * template. Calc turns a face amount and a profile rate into a premium.
 */
using System;
using System.Collections;
using System.IO;
using Library;
using WebPage;

namespace Example {

	public class Calc {

		public void Invoke(ProdProfile p, Packet person, Packet data_in, Packet data_out, string action) {
			// The premium is Face per thousand times the profile's Rate, stored under the action
			// name. For example, a Face of 250000 with a Rate of 2.5 gives 250 × 2.5 = 625.
			data_out.SetData(action,Convert.ToDouble(data_in.GetString("Face"))/1000*Convert.ToDouble(p.GetData("Rate")));
		}
	}

	public class Program {

		public static void Main() {
			IllustrationEngine engine = new IllustrationEngine();
			Console.WriteLine("Default state: "+engine.DefaultState+", "+engine.GetStateName(engine.DefaultState));
			// Removing the old file means the inserts with ClientId 1 and 2 go into a fresh
			// database. File.Delete does nothing if the file is absent.
			File.Delete(engine.PathToResource+"Database"+Path.DirectorySeparatorChar+"Example.db");
			engine.SetupDatabase(new Table());
			string[] names = { "Ann Smith", "Bob Jones" };
			for (int j = 0; j < names.Length; j++) {
				Table client = engine.GetTable(new Table(),"Client");
				client.SetData("ClientId",j+1);
				client.SetData("Name",names[j]);
				// Gives birth dates 1970-05-04 and 2010-05-04.
				client.SetData("Born",new DateTime(1970+j*40,5,4));
				engine.RecordInsert(client,"example");
			}
			ArrayList clients = engine.DataQuery(engine.GetTable(new Table(),"Client"),string.Empty,"Name");
			foreach (Table client in clients) {
				Console.WriteLine("Client "+client.GetData("ClientId")+": "+client.GetData("Name")+", born "+((DateTime)client.GetData("Born")).ToString("yyyy-MM-dd"));
			}
			// Ordering the query by Name puts Ann Smith first, so index 0 is her row.
			Table ann = (Table)clients[0];
			engine.SetupProduct();
			ProdProfile products = engine.GetProductAll();
			Console.WriteLine("Products: "+string.Join(", ",products.ListRecord(string.Empty)));
			engine.FilterDOB(products,DateTime.Today,(DateTime)ann.GetData("Born"));
			engine.FilterState(products,engine.DefaultState);
			Console.WriteLine("For "+ann.GetData("Name")+" in "+engine.DefaultState+": "+string.Join(", ",products.ListRecord(string.Empty)));
			Packet person = new Packet();
			person.SetData("Name",ann.GetData("Name"));
			Packet data_in = new Packet();
			data_in.SetData("Face",250000);
			Packet data_out = new Packet();
			// data_out and products.Root are reused on each pass, so the application built below
			// takes the last listed product and its premium.
			foreach (string record in products.ListRecord(string.Empty)) {
				products.Root = record;
				engine.InvokeCalc(products,person,data_in,data_out,"Premium");
				Console.WriteLine(record+": premium "+data_out.GetString("Premium")+" for a face of "+data_in.GetString("Face"));
			}
			Packet app = new Packet();
			app.SetData("Name",ann.GetData("Name"));
			app.SetData("Born",((DateTime)ann.GetData("Born")).ToString("yyyy-MM-dd"));
			app.SetData("State",engine.GetStateName(engine.DefaultState));
			app.SetData("Product",products.GetString("Index"));
			app.SetData("Premium",data_out.GetString("Premium"));
			app.SetData("Beneficiary",0,"Bob Jones");
			app.SetData("Beneficiary",1,"Cy Smith");
			Console.WriteLine("Application: "+engine.PathToOutput+engine.MakeApplication("Application.tpl",app));
		}
	}
}
