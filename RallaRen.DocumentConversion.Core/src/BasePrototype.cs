using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace RallaRen.PreviewGen.Common
{
	/// <summary>
	/// An object that hands out member-wise copies of itself: value fields are copied, referenced
	/// objects are shared.
	/// </summary>
	[Serializable]
	public abstract class ShallowBasePrototype<T> where T : ShallowBasePrototype<T>
	{
		public T ShallowClone()
		{
			return (T)MemberwiseClone();
		}
	}

	/// <summary>
	/// Adds a deep copy, made by a binary serialization round trip, so every field of T and of
	/// the objects it references must be serializable.
	/// </summary>
	[Serializable]
	public abstract class BasePrototype<T> : ShallowBasePrototype<T> where T : BasePrototype<T>
	{
		public T DeepClone()
		{
			using (var stream = new MemoryStream())
			{
				var formatter = new BinaryFormatter();
				formatter.Serialize(stream, this);
				stream.Position = 0;
				return (T)formatter.Deserialize(stream);
			}
		}
	}
}
