/*
 * Registers typed settings exposed as static members and checks string values against each
 * setting's declared type. The static constructor maps every static Setting<T> field to a name.
 * The name comes from the public field itself, or from a public static property that returns the
 * same instance, and it is stamped into that instance's Key. ValidateKey and ValidateKeyValue look
 * names up in that map and call the instance's Validate by reflection.
 */
using RallaRen.LongitudePreviewServices.Common.Contracts;
using RallaRen.LongitudePreviewServices.PreviewService;
using System;
using System.Collections.Generic;

namespace RallaRen.LongitudePreviewServices.LongitudeService
{
	public static class LongitudePreviewServiceSettings
	{
		private static Setting<String> code = new Setting<String>();

		private static String previewServiceUrl;

		/// <summary>
		/// Each public static field, or static field exposed by a public static property, gets its Key
		/// set to its public name. It is registered only when
		/// its type name is Setting`1, so any Setting&lt;T&gt; qualifies.
		/// </summary>
		static LongitudePreviewServiceSettings()
		{
			System.Reflection.FieldInfo[] settings = typeof(LongitudePreviewServiceSettings).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
			System.Reflection.PropertyInfo[] properties = typeof(LongitudePreviewServiceSettings).GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
			Settings = new Dictionary<String, System.Reflection.FieldInfo>();
			foreach (System.Reflection.FieldInfo setting in settings)
			{
				if (setting.FieldType.Name != typeof(Setting<>).Name)
				{
					continue;
				}

				// A private field such as code starts unnamed and is registered only if a property
				// returns the same instance, here Code; if several properties match, the last one
				// wins.
				String name = setting.IsPublic ? setting.Name : null;
				foreach (System.Reflection.PropertyInfo property in properties)
				{
					// The type check short-circuits, so getters of other types, such as
					// PreviewServiceUrl, are never called here.
					if (property.PropertyType == setting.FieldType && Object.ReferenceEquals(property.GetValue(null, null), setting.GetValue(null)))
					{
						name = property.Name;
					}
				}

				// The first field to claim a name keeps it; a later duplicate stays unregistered
				// and its Key is left untouched.
				if (name != null && !Settings.ContainsKey(name))
				{
					setting.FieldType.GetProperty("Key").SetValue(setting.GetValue(null), name, null);
					Settings.Add(name, setting);
				}
			}
		}

		private static readonly Dictionary<String, System.Reflection.FieldInfo> Settings;

		public static Setting<String> Code
		{
			get { return code; }
			set { code = value; }
		}

		public static String PreviewServiceUrl
		{
			get { return previewServiceUrl; }
			set { previewServiceUrl = value; }
		}

		public static System.Boolean ValidateKey(String key)
		{
			// Blank keys such as "  " fail before the lookup, and the lookup itself is
			// case-sensitive.
			if (!String.IsNullOrEmpty(key) && key.Trim().Length > 0 && Settings.ContainsKey(key))
			{
				return true;
			}
			return false;
		}

		public static System.Boolean ValidateKeyValue(String key, String value)
		{
			if (ValidateKey(key) && Settings.ContainsKey(key))
			{
				System.Reflection.FieldInfo setting = Settings[key];
				// Validate runs on the field's current instance; for Code, a Setting<String>,
				// every value passes.
				if ((System.Boolean)setting.FieldType.InvokeMember("Validate", System.Reflection.BindingFlags.InvokeMethod, null, setting.GetValue(null), new Object[] { value }))
				{
					return true;
				}
			}

			return false;
		}

		public static System.Boolean ValidateKeyValue(String key, Boolean value)
		{
			// Invariant formatting gives "True" or "False", and Boolean.TryParse accepts both.
			return ValidateKeyValue(key, value.ToString(System.Globalization.CultureInfo.InvariantCulture));
		}

		public static System.Boolean ValidateKeyValue(String key, Int32 value)
		{
			return ValidateKeyValue(key, value.ToString(System.Globalization.CultureInfo.InvariantCulture));
		}
	}

	public class Setting<T>
	{
		public Setting(String key, T defaultValue)
		{
			// Matching is by simple type name, and every internal constructor chains here, so no
			// Setting of any other T can be created.
			if (!Array.Exists(new String[] { "String", "Boolean", "Int32" }, supportedType => typeof(T).Name == supportedType))
			{
				throw new ArgumentException("Setting type is not supported");
			}

			Key = key;
			DefaultValue = defaultValue;
		}

		internal Setting() : this(null, default(T))
		{
		}

		internal Setting(T defaultValue) : this(null, defaultValue)
		{
		}

		internal Setting(String key) : this(key, default(T))
		{
		}

		public String Key { get; set; }
		public T DefaultValue { get; set; }

		public Boolean Validate(String value)
		{
			// Example: a Setting<Int32> accepts "42" and rejects "4.2", a Setting<Boolean> rejects
			// null, and a Setting<String> accepts anything.
			switch (typeof(T).Name)
			{
				case "String":
					return true;
				case "Boolean":
					Boolean parsedBoolean;
					return Boolean.TryParse(value, out parsedBoolean);
				case "Int32":
					Int32 parsedInt32;
					return Int32.TryParse(value, out parsedInt32);
			}

			return false;
		}

		public override String ToString()
		{
			return Key ?? base.ToString();
		}
	}
}
