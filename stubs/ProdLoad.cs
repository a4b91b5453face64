// Stand-in for the maker's Library assembly: product plug-ins, "File|Class" loaded from the resource folder and invoked.
using System;
using System.Reflection;

namespace Library {

	public class ProdLoad {

		public static void Invoke(string path, string obj, params object[] args) {
			MethodInfo mi;
			object target;
			try {
				string[] part = obj.Split('|');
				Type t = Assembly.LoadFrom(path+part[0]).GetType(part[1],true);
				target = Activator.CreateInstance(t);
				mi = t.GetMethod("Invoke");
				if (mi == null) {
					throw new Exception("Method \"Invoke\" not found");
				}
			} catch (Exception e) {
				throw new Exception("Cannot load \""+obj+"\" {"+e.Message+"}");
			}
			try {
				mi.Invoke(target,args);
			} catch (TargetInvocationException e) {
				throw e.InnerException;
			}
		}
	}

	public class ProdRemoteLoad {

		public static void Invoke(string path, string obj, ProdProfile p, Packet person, Packet data_in) {
			ProdLoad.Invoke(path,obj,p,person,data_in);
		}
	}

	public class ProdCalcLoad {

		public static void Invoke(string path, string obj, ProdProfile p, Packet person, Packet data_in, Packet data_out, string action) {
			ProdLoad.Invoke(path,obj,p,person,data_in,data_out,action);
		}
	}

	public class ProdPrintLoad {

		public static void Invoke(string path, string obj, ProdProfile p, Packet person, Packet data_in, Packet data_out, Packet option, Canvas can) {
			ProdLoad.Invoke(path,obj,p,person,data_in,data_out,option,can);
		}
	}

	public class ProdGraphLoad {

		public static void Invoke(string path, string obj, ProdProfile p, Packet person, Packet data_in, Packet data_out, Packet option, Graph gr) {
			ProdLoad.Invoke(path,obj,p,person,data_in,data_out,option,gr);
		}
	}
}
