using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace DrariRa.Launcher {
	/// <summary>
	/// The strict JSON subset that the launcher reads and writes: objects, arrays, strings and
	/// integers. Objects become Dictionary&lt;string, object&gt;, arrays List&lt;object&gt;, integers exact
	/// longs. Invalid UTF-8, duplicate keys, trailing data and nesting past 32 levels are rejected.
	/// </summary>
	public static class Json {
		const int MaxDepth = 32;

		public static object Parse(byte[] utf8) {
			string text = Policy.Utf8.GetString(utf8);
			int index = 0;
			object value = Value(text, ref index, 0);
			Space(text, ref index);
			Policy.Require(index == text.Length, "JSON has trailing data.");
			return value;
		}

		/// <summary>
		/// Returns the value as an object whose key set is exactly the given keys.
		/// </summary>
		public static Dictionary<string, object> Object(object value, params string[] keys) {
			var map = value as Dictionary<string, object>;
			Policy.Require(map != null && map.Count == keys.Length, "JSON object has unexpected keys.");
			foreach (var key in keys) {
				Policy.Require(map.ContainsKey(key), "JSON object lacks \"" + key + "\".");
			}
			return map;
		}

		public static string Text(Dictionary<string, object> map, string key) {
			object value;
			Policy.Require(map.TryGetValue(key, out value) && value is string, "JSON \"" + key + "\" is not a string.");
			return (string)value;
		}

		public static long Number(Dictionary<string, object> map, string key) {
			object value;
			Policy.Require(map.TryGetValue(key, out value) && value is long, "JSON \"" + key + "\" is not an integer.");
			return (long)value;
		}

		/// <summary>
		/// Writes a JSON string literal: quote, backslash and control characters are escaped, the rest
		/// is kept as is, so Parse reads back the same string.
		/// </summary>
		public static string Quote(string value) {
			var builder = new StringBuilder("\"");
			foreach (char c in value) {
				if (c == '"' || c == '\\') {
					builder.Append('\\').Append(c);
				} else if (c < ' ') {
					builder.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
				} else {
					builder.Append(c);
				}
			}
			return builder.Append('"').ToString();
		}

		static void Space(string text, ref int index) {
			while (index < text.Length && (text[index] == ' ' || text[index] == '\t' || text[index] == '\r' || text[index] == '\n')) {
				index++;
			}
		}

		static object Value(string text, ref int index, int depth) {
			Policy.Require(depth <= MaxDepth, "JSON nested too deeply.");
			Space(text, ref index);
			Policy.Require(index < text.Length, "JSON ends early.");
			char c = text[index];
			if (c == '{') {
				var map = new Dictionary<string, object>(StringComparer.Ordinal);
				index++;
				Space(text, ref index);
				if (index < text.Length && text[index] == '}') {
					index++;
					return map;
				}
				while (true) {
					Space(text, ref index);
					Policy.Require(index < text.Length && text[index] == '"', "JSON key expected.");
					string key = Literal(text, ref index);
					Space(text, ref index);
					Policy.Require(index < text.Length && text[index] == ':', "JSON colon expected.");
					index++;
					Policy.Require(!map.ContainsKey(key), "JSON key repeated.");
					map[key] = Value(text, ref index, depth + 1);
					if (End(text, ref index, '}')) {
						return map;
					}
				}
			}
			if (c == '[') {
				var list = new List<object>();
				index++;
				Space(text, ref index);
				if (index < text.Length && text[index] == ']') {
					index++;
					return list;
				}
				while (true) {
					list.Add(Value(text, ref index, depth + 1));
					if (End(text, ref index, ']')) {
						return list;
					}
				}
			}
			if (c == '"') {
				return Literal(text, ref index);
			}
			// Integers only: an optional minus, then 0 or digits without a leading zero; no fraction
			// or exponent, and the value must fit a long.
			int start = index;
			if (text[index] == '-') {
				index++;
			}
			int digits = index;
			while (index < text.Length && text[index] >= '0' && text[index] <= '9') {
				index++;
			}
			long number = 0;
			Policy.Require(index > digits && (text[digits] != '0' || index == digits + 1) && long.TryParse(text.Substring(start, index - start), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out number), "Unsupported JSON value.");
			return number;
		}

		static bool End(string text, ref int index, char close) {
			Space(text, ref index);
			Policy.Require(index < text.Length && (text[index] == ',' || text[index] == close), "JSON separator expected.");
			return text[index++] == close;
		}

		static string Literal(string text, ref int index) {
			var builder = new StringBuilder();
			index++;
			while (true) {
				Policy.Require(index < text.Length, "JSON string ends early.");
				char c = text[index++];
				if (c == '"') {
					break;
				}
				Policy.Require(c >= ' ', "JSON string holds a control character.");
				if (c != '\\') {
					builder.Append(c);
					continue;
				}
				Policy.Require(index < text.Length, "JSON escape ends early.");
				char e = text[index++];
				int code = 0;
				switch (e) {
					case '"': case '\\': case '/': builder.Append(e); break;
					case 'b': builder.Append('\b'); break;
					case 'f': builder.Append('\f'); break;
					case 'n': builder.Append('\n'); break;
					case 'r': builder.Append('\r'); break;
					case 't': builder.Append('\t'); break;
					case 'u':
						Policy.Require(index + 4 <= text.Length && int.TryParse(text.Substring(index, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code), "JSON escape invalid.");
						builder.Append((char)code);
						index += 4;
						break;
					default: throw new System.IO.InvalidDataException("JSON escape invalid.");
				}
			}
			string value = builder.ToString();
			// Lone surrogates from \u escapes would not encode back to UTF-8.
			Policy.Utf8.GetByteCount(value);
			return value;
		}
	}
}
