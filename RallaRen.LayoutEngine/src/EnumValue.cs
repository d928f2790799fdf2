using System;

namespace RallaRen.LayoutEngine
{
	/// <summary>
	/// Base of the string-valued enumerations of flow attributes (HRelativeTo, Wrap...): two
	/// values of the same class are equal when their strings are, so a value parsed from an
	/// attribute compares equal to the named instance.
	/// </summary>
	public abstract class EnumValue : IEquatable<EnumValue>
	{
		protected EnumValue(string value)
		{
			Value = value;
		}

		public string Value { get; }

		public bool Equals(EnumValue other)
		{
			return !ReferenceEquals(other, null) && other.GetType() == GetType()
				&& string.Equals(Value, other.Value, StringComparison.Ordinal);
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as EnumValue);
		}

		public override int GetHashCode()
		{
			return Value == null ? 0 : Value.GetHashCode();
		}

		public override string ToString()
		{
			return Value;
		}

		public static bool operator ==(EnumValue a, EnumValue b)
		{
			return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
		}

		public static bool operator !=(EnumValue a, EnumValue b)
		{
			return !(a == b);
		}
	}
}
