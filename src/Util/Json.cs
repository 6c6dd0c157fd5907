using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Cyvanix.AppSteroid.Util {
	/// <summary>
	/// JSON as plain objects: objects as Dictionary&lt;string, object&gt;, arrays as List&lt;object&gt;,
	/// integers as long, other numbers as double, strings, bools and null.
	/// </summary>
	public static class Json {
		public static string Serialize (object obj) {
			return JsonSerializer.Serialize (obj);
		}

		public static object Deserialize (string json) {
			using (JsonDocument document = JsonDocument.Parse (json)) {
				return ToObject (document.RootElement);
			}
		}

		private static object ToObject (JsonElement element) {
			switch (element.ValueKind) {
			case JsonValueKind.Object:
				return element.EnumerateObject ().ToDictionary (property => property.Name, property => ToObject (property.Value));
			case JsonValueKind.Array:
				return element.EnumerateArray ().Select (ToObject).ToList ();
			case JsonValueKind.String:
				return element.GetString ();
			case JsonValueKind.Number:
				long integer;
				return element.TryGetInt64 (out integer) ? (object)integer : element.GetDouble ();
			case JsonValueKind.True:
				return true;
			case JsonValueKind.False:
				return false;
			default:
				return null;
			}
		}
	}
}
