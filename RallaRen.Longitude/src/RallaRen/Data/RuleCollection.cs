using System;
using System.Collections;
using System.Text;
using System.Xml.Serialization;
using System.Linq;

namespace RallaRen.Data
{
	/// <summary>
	/// A collection containing classes implementing IRule, supporting shared operator
	/// </summary>
	[XmlType(Namespace = XmlNamespace, TypeName = "RulesType")]
	[XmlRoot(ElementName = "RuleCollection", Namespace = XmlNamespace, IsNullable = false)]
	public class RuleCollection : IRule
	{
		#region Attributes and Variables

		private const string XmlNamespace = "http://www.rallaren.com/RulesSchema";
		/// <summary>
		/// Internal list to which rules are added
		/// </summary>
		private ArrayList ruleList;
		/// <summary>
		/// Internal list to which rule collections are added
		/// </summary>
		private ArrayList rulesList;
		
		/// <summary>
		/// Allows for serialization of list of rules
		/// </summary>
		[XmlElement("Rule", typeof(Rule))]
		public Rule[] RuleItems
		{
			// Returns a new array on every read, so changing the returned array leaves the
			// collection unchanged.
			get{return (Rule[])ruleList.ToArray(typeof(Rule));}
			// The XML serializer assigns this setter during deserialization; it appends rather
			// than replaces, so assigning twice accumulates rules.
			set
			{
				if(value == null) {
					return;
				}
				// AddRange puts no check on elements, so a null inside the array is stored and
				// later fails in ToString or FindByPropertyName.
				ruleList.AddRange(value);
			}
		}

		/// <summary>
		/// Allows for serialization of list of rule collections
		/// </summary>
		[XmlElement("Rules", typeof(RuleCollection))]
		public RuleCollection[] RulesItems
		{
			get{return (RuleCollection[])rulesList.ToArray(typeof(RuleCollection));}
			set
			{
				if(value == null) {
					return;
				}
				rulesList.AddRange(value);
			}
		}
		/// <summary>
		/// Name attribute
		/// </summary>
		[XmlAttribute("Name")]
		public string Name = string.Empty;

		/// <summary>
		/// Operator attribute
		/// </summary>
		[XmlAttribute("Operator")]
		public string Operator = string.Empty;
		#endregion

		/// <summary>
		/// Constructor
		/// </summary>
		public RuleCollection() {
			ruleList = new ArrayList();
			rulesList = new ArrayList();
		}

		#region Methods

		/// <summary>
		/// Get the count of rules and collections in the RuleCollection
		/// </summary>
		[XmlIgnore]
		public int Count
		{
			// Counts only direct children, not rules nested inside child collections.
			get {return rulesList.Count+ruleList.Count;}
		}

		/// <summary>
		/// Add a given rule to the current index
		/// </summary>
		/// <param name="r">Rule to add</param>
		public void Add(Rule r) {
			if ( r == null ) {
				throw new System.ArgumentNullException();
			}
			ruleList.Add(r);
		}

		/// <summary>
		/// Add a given rule to the current index
		/// </summary>
		/// <param name="r">Rule to add</param>
		public void Add(RuleCollection r)
		{
			if(r == null) 
			{
				throw new System.ArgumentNullException();
			}
			rulesList.Add(r);
		}

		/// <summary>
		/// Add a given array of rules
		/// </summary>
		/// <param name="rArray">An array of rules to add</param>
		public void AddRange(Rule[] rArray){
			if ( rArray == null ) {
				throw new System.ArgumentNullException();
			}
			ruleList.AddRange(rArray);
		}

		/// <summary>
		/// Get the internal array containing IRules (not serialized)
		/// </summary>
		[XmlIgnore]
		public IRule[] item
		{
			get { 
				// Child collections come first and plain rules after, so the order of the ToString
				// output follows the same grouping.
				IRule[] handArray = new IRule[Count];
				rulesList.CopyTo(handArray, 0);
				ruleList.CopyTo(handArray, rulesList.Count);
				return handArray;
			}
		}

		/// <summary>
		/// Implement ToString for IRule compliance
		/// </summary>
		public override string ToString()
		{
			IRule[] ruleArray = item;
			string str = string.Empty;
			if(ruleArray != null && ruleArray.Length > 0)
			{
				StringBuilder sb = new StringBuilder();
				// Operator is inserted verbatim between non-empty parts; with an empty Operator,
				// two rules join with only spaces.
				string opStr = string.Format(" {0} ", Operator);
				bool hasPrevious = false;
				int dataCount = 0;
				foreach (IRule rule in ruleArray)
				{
					string ruleStr = rule.ToString();
					// An empty child, such as an empty nested collection, is skipped so that no
					// dangling operator is emitted.
					if (ruleStr != string.Empty)
					{
						if (hasPrevious) sb.Append(opStr);
						sb.Append(ruleStr);
						dataCount++;
						hasPrevious = true;
					}
				
				}
				//add brackets if more than one rule
				str = dataCount > 1 ? $"({sb})" : sb.ToString();
			}
			return str;
		}

		/// <summary>
		/// Find a RuleCollection among the direct child collections by its name
		/// </summary>
		public RuleCollection FindCollectionByName(string sName) {
			// Searches only direct children, and the name comparison is ordinal and
			// case-sensitive; it returns null when nothing matches.
			return RulesItems.FirstOrDefault(coll => coll.Name == sName);
		}
			
		/// <summary>
		/// Find a rule among the direct child rules by its property name
		/// </summary>
		public Rule FindByPropertyName(string sName) {
			return RuleItems.FirstOrDefault(rule => rule.PropertyName == sName);
		}
		

		/// <summary>
		/// Throws InvalidOperationException on malformed XML; a null string makes the StringReader
		/// throw ArgumentNullException.
		/// </summary>
		public static RuleCollection Deserialize(string xmlRules)
		{
			// The default namespace must match the XmlRoot namespace, or elements in the input
			// will not bind.
			XmlSerializer xmlSer = new XmlSerializer(typeof(RuleCollection), XmlNamespace);
			using (System.IO.StringReader sr = new System.IO.StringReader(xmlRules))
			{
				return (RuleCollection) xmlSer.Deserialize(sr);
			}
		}


		#endregion

	}

	/// <summary>
	/// Represents a operator independent rule
	/// </summary>
	[XmlType(Namespace = "http://www.rallaren.com/RulesSchema", TypeName = "RuleType")]
	public class Rule : IRule
	{
		public string PropertyName;
		public OperatorEnum Operator;
		private string propertyType; //".NET type of the value
		public string PropertyValue;
		//For Serialization..

		/// <summary>
		/// Property type of value
		/// </summary>
		[XmlElement("PropertyType", typeof(string))]
		public string PropertyType 
		{ 
			get {return propertyType;}
			set 
			{
				// Whitespace-only values are rejected as well as null and empty, because
				// FormatValue resolves this text through Type.GetType.
				if (value == null || value.Trim() == string.Empty)
					throw new System.ArgumentException("The value cannot be null or empty", "PropertyType");
				else propertyType = value;
			}
		}
		
		/// <summary>
		/// Represent an array of operator names as strings
		/// </summary>
		private static string[] OperatorString = new string[] {"=", "<", ">", "IN", "LIKE"};

		/// <summary>
		/// Implement ToString for IRule compliance
		/// We also assume that all the operators are negated in the meaning; that is: a rule like 
		/// price>40 actually means ! price<40
		/// </summary>
		public override string ToString()
		{
			//Handle strings, bool, timespan and numbers.
			return string.Format("[{0}] {1} {2} ", PropertyName.Replace("]", "\\]") , OperatorString[System.Convert.ToInt32(Operator)], FormatValue(PropertyValue, PropertyType));
		}

		/// <summary>
		/// Converts PropertyValue into a SQL usable format using its PropertyType
		/// </summary>
		private string FormatValue(string value, string propType)
		{
			// Resolution is case-insensitive and throws on an unknown type name, so PropertyType
			// must be a loadable name such as "System.String".
			System.Type tp = System.Type.GetType(propType, true, true);
			// Single quotes are doubled, so O'Brien becomes 'O''Brien'.
			if (tp == typeof(string)) return string.Format("'{0}'", value.Replace("'", "''"));
			if (tp == typeof(int) || tp == typeof(float)) return value;
			if (tp == typeof(TimeSpan))
			{
				int days = 0;
				string[] arDot = value.Split('.');
				// Only "d.rest" input yields a day count; "3.00:00:00" gives 3 days back, while
				// "5" or "1.2.3" fall back to 0, which means now.
				if (arDot.Length == 2) days = int.Parse(arDot[0]);
                
				TimeSpan ts = new TimeSpan(days, 0, 0, 0);
				DateTime dt = DateTime.Now.Subtract(ts);
				// The result is a point in time measured back from the current clock, so the same
				// rule produces different text on each call.
				return string.Format(System.Globalization.CultureInfo.InvariantCulture, "#{0}#", dt.ToUniversalTime());
			}	
			if (tp == typeof(bool)) return System.Convert.ToBoolean(value).ToString();
				
			// Types other than string, int, float, TimeSpan and bool give null, and string.Format
			// then prints nothing for the value.
			return null;
		}
	}
}
