// Stand-in for the maker's Library assembly: the state list, person ages and packets of named values and arrays.
using System;
using System.Collections;
using System.Globalization;

namespace Library {

	public class StateItem {

		public string StateCode;
		public string StateName;

		public StateItem(string code, string name) {
			StateCode = code;
			StateName = name;
		}
	}

	public class StateList {

		private const string AllStates = "AL=Alabama;AK=Alaska;AZ=Arizona;AR=Arkansas;CA=California;CO=Colorado;CT=Connecticut;DE=Delaware;DC=District of Columbia;FL=Florida;GA=Georgia;HI=Hawaii;ID=Idaho;IL=Illinois;IN=Indiana;IA=Iowa;KS=Kansas;KY=Kentucky;LA=Louisiana;ME=Maine;MD=Maryland;MA=Massachusetts;MI=Michigan;MN=Minnesota;MS=Mississippi;MO=Missouri;MT=Montana;NE=Nebraska;NV=Nevada;NH=New Hampshire;NJ=New Jersey;NM=New Mexico;NY=New York;NC=North Carolina;ND=North Dakota;OH=Ohio;OK=Oklahoma;OR=Oregon;PA=Pennsylvania;RI=Rhode Island;SC=South Carolina;SD=South Dakota;TN=Tennessee;TX=Texas;UT=Utah;VT=Vermont;VA=Virginia;WA=Washington;WV=West Virginia;WI=Wisconsin;WY=Wyoming";
		public ArrayList States = new ArrayList();
		public string Default = string.Empty;

		public StateList() {
			foreach (string s in AllStates.Split(';')) {
				States.Add(new StateItem(s.Substring(0,2),s.Substring(3)));
			}
		}

		public StateList(StateList that) {
			foreach (StateItem si in that.States) {
				States.Add(new StateItem(si.StateCode,si.StateName));
			}
			Default = that.Default;
		}

		public void Override(InitFile init) {
			foreach (string code in init.ListToken()) {
				StateItem found = null;
				foreach (StateItem si in States) {
					if (string.Compare(si.StateCode,code,true) == 0) {
						found = si;
					}
				}
				if (found == null) {
					States.Add(new StateItem(code,init.GetString(code)));
				} else {
					found.StateName = init.GetString(code);
				}
			}
		}
	}

	public class PersonAge {

		public static int CalcAgeLast(DateTime dob, DateTime dop) {
			int result = dop.Year-dob.Year;
			if (dob.AddYears(result) > dop) {
				result--;
			}
			return result;
		}

		public static int CalcAgeNearest(DateTime dob, DateTime dop) {
			int result = CalcAgeLast(dob,dop);
			if (dob.AddYears(result).AddMonths(6) <= dop) {
				result++;
			}
			return result;
		}
	}

	public class Packet {

		private ArrayList ValueNames = new ArrayList();
		private Hashtable Values = new Hashtable(StringComparer.OrdinalIgnoreCase);
		private ArrayList ArrayNames = new ArrayList();
		private Hashtable Arrays = new Hashtable(StringComparer.OrdinalIgnoreCase);

		public void SetData(string name, object value) {
			if (!Values.ContainsKey(name)) {
				ValueNames.Add(name);
			}
			Values[name] = value;
		}

		public void SetData(string name, int index, object value) {
			ArrayList list = (ArrayList)Arrays[name];
			if (list == null) {
				list = new ArrayList();
				Arrays[name] = list;
				ArrayNames.Add(name);
			}
			while (list.Count <= index) {
				list.Add(null);
			}
			list[index] = value;
		}

		public bool TestValue(string name) {
			return Values.ContainsKey(name);
		}

		public string GetString(string name) {
			return Convert.ToString(Values[name],CultureInfo.InvariantCulture);
		}

		public string GetString(string name, int index) {
			return (index < SizeArray(name)) ? Convert.ToString(((ArrayList)Arrays[name])[index],CultureInfo.InvariantCulture) : string.Empty;
		}

		public bool GetBoolean(string name) {
			return TestValue(name) && Convert.ToBoolean(Values[name],CultureInfo.InvariantCulture);
		}

		public string[] ListValue() {
			return (string[])ValueNames.ToArray(typeof(string));
		}

		public string[] ListArray() {
			return (string[])ArrayNames.ToArray(typeof(string));
		}

		public int SizeArray(string name) {
			return Arrays.ContainsKey(name) ? ((ArrayList)Arrays[name]).Count : 0;
		}
	}
}
