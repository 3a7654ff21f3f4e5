// Stand-in for the WebSerializer library of the Infinias EAC server: contracts that write themselves
// as JSON, and the reading of url-encoded fields into a contract. Only what the CalraNia plug-in calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Reflection;
using Newtonsoft.Json;

namespace WebSerializer
{
	public enum SerializeFormat
	{
		UrlEncoded
	}

	public abstract class SerializableContract<T>
	{
		public string ToString(string format)
		{
			return format == "json" ? JsonConvert.SerializeObject(this) : ToString();
		}
	}

	public class Serializer
	{
		/// <summary>
		/// A new T whose public properties are set from the url-encoded fields of the same name, ignoring case,
		/// each converted to the property's type; a List property takes every value of a repeated field.
		/// </summary>
		public T Deserialize<T>(string fields, SerializeFormat format) where T : new()
		{
			var values = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
			foreach (string field in fields.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
			{
				string[] pair = field.Split(new[] { '=' }, 2);
				string name = WebUtility.UrlDecode(pair[0]);
				if (!values.ContainsKey(name))
					values[name] = new List<string>();
				values[name].Add(pair.Length > 1 ? WebUtility.UrlDecode(pair[1]) : string.Empty);
			}

			T contract = new T();
			foreach (PropertyInfo property in typeof(T).GetProperties())
			{
				List<string> given;
				if (!property.CanWrite || !values.TryGetValue(property.Name, out given))
					continue;
				Type type = property.PropertyType;
				if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
				{
					IList list = (IList)Activator.CreateInstance(type);
					foreach (string value in given)
						list.Add(Convert.ChangeType(value, type.GetGenericArguments()[0], CultureInfo.InvariantCulture));
					property.SetValue(contract, list);
				}
				else
					property.SetValue(contract, Convert.ChangeType(given[0], type, CultureInfo.InvariantCulture));
			}
			return contract;
		}
	}
}
