/*
 * Two operator enums with the same names in different orders: LessThan is 1 in OperatorEnum but 2
 * in RuleOperator, so a plain numeric cast swaps LessThan and MoreThan.
 */
using System.Xml.Serialization;

namespace RallaRen.Data
{
	#region Related Data Classes

	[XmlTypeAttribute(Namespace = "http://www.rallaren.com/RulesSchema.xsd")]
	public enum OperatorEnum
	{	
		Equal,
		LessThan,
		MoreThan,
		In,
		Like
	}
		
	public enum RuleOperator
	{
		Equal = 0,
		MoreThan = 1,
		LessThan = 2,
		In = 3,
		Like = 4
	}

	#endregion

    
}
