// Stand-in for the outside command-line parser CommandLine.Utility.Arguments, written from its
// callers (PASystemDetails' command line, MiveRex's command tokens).
using System;
using System.Collections.Generic;

namespace CommandLine.Utility
{
	/// <summary>
	/// Parameters and their values: a token starting with "-" or "!" names a parameter, the next
	/// token that names none is its value, and a parameter with no value reads "true".
	/// </summary>
	public class Arguments
	{
		private readonly Dictionary<string, string> parameters = new Dictionary<string, string>();

		public Arguments(string[] args)
		{
			string parameter = null;
			foreach (string token in args)
			{
				if (0 < token.Length && ('-' == token[0] || '!' == token[0]))
				{
					parameter = token.Substring(1);
					parameters[parameter] = "true";
				}
				else if (null != parameter)
				{
					parameters[parameter] = token.Trim('"');
					parameter = null;
				}
			}
		}

		/// <summary>
		/// The parameter's value, or null when it wasn't given.
		/// </summary>
		public string this[string name]
		{
			get
			{
				string value;
				return parameters.TryGetValue(name, out value) ? value : null;
			}
		}

		public bool Contains(string name)
		{
			return parameters.ContainsKey(name);
		}
	}
}
