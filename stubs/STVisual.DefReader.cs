// Stands in for the maker's STVisual.DefReader library (not published). Written from its callers
// in src/ (Engine/GameData.cs, LoadData.cs, Prototypes/*.cs), only the members they use.
//
// Format, one item a line:
//   name {            opens a block called name (the line ends with {)
//   }                 closes the innermost open block
//   key = value       an entry of the enclosing block; the value is the rest of the line,
//                     trimmed; surrounding double quotes are removed ("  " keeps spaces)
//   # text            a comment; blank lines are skipped
// The file itself is the root block. A repeated key keeps its last value.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace STVisual.DefReader
{
	/// <summary>
	/// A named block of key = value entries and child blocks.
	/// </summary>
	public class DefValueArray
	{
		public string Name { get; }
		public List<DefValueArray> Children { get; } = new();
		readonly Dictionary<string, string> values = new();

		public DefValueArray(string name)
		{
			Name = name;
		}

		/// <summary>
		/// The first child block with the name, or null.
		/// </summary>
		public DefValueArray GetChild(string name)
		{
			return Children.Find(c => c.Name == name);
		}
		public string GetString(string key, string value = null)
		{
			return values.TryGetValue(key, out string found) ? found : value;
		}
		public int GetInt(string key, int value)
		{
			return values.TryGetValue(key, out string found) ? int.Parse(found, CultureInfo.InvariantCulture) : value;
		}

		internal void Set(string key, string value)
		{
			values[key] = value;
		}
	}

	public static class DefValueParser
	{
		/// <summary>
		/// Reads the definition file at the path. With strict, a malformed line or an unclosed
		/// or unopened block throws a FormatException naming the line; without it such lines are
		/// skipped.
		/// </summary>
		public static DefValueArray Get(string file, bool strict)
		{
			using StreamReader reader = new(file);
			return Parse(reader, Path.GetFileNameWithoutExtension(file), strict);
		}
		/// <summary>
		/// Reads a definition from the stream, which is left open.
		/// </summary>
		public static DefValueArray Get(Stream stream, bool strict)
		{
			using StreamReader reader = new(stream, leaveOpen: true);
			return Parse(reader, "", strict);
		}

		static DefValueArray Parse(TextReader reader, string name, bool strict)
		{
			Stack<DefValueArray> open = new();
			open.Push(new DefValueArray(name));
			string line;
			int number = 0;
			while ((line = reader.ReadLine()) != null)
			{
				number++;
				line = line.Trim();
				if (line.Length == 0 || line[0] == '#')
					continue;
				int equals = line.IndexOf('=');
				if (line == "}" && open.Count > 1)
					open.Pop();
				else if (line.EndsWith('{') && equals < 0 && line.Length > 1)
				{
					DefValueArray block = new(line[..^1].Trim());
					open.Peek().Children.Add(block);
					open.Push(block);
				}
				else if (equals > 0)
				{
					string value = line[(equals + 1)..].Trim();
					if (value.Length >= 2 && value[0] == '"' && value[^1] == '"')
						value = value[1..^1];
					open.Peek().Set(line[..equals].Trim(), value);
				}
				else if (strict)
					throw new FormatException("Definition line " + number + " is not understood: " + line);
			}
			if (strict && open.Count > 1)
				throw new FormatException("Definition block " + open.Peek().Name + " is not closed");
			while (open.Count > 1)
				open.Pop();
			return open.Pop();
		}
	}
}
