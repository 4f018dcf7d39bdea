/*
 * Holds query-string parameters as a case-sensitive name-to-value map. Parse builds it from a
 * query string and ToString writes it back out, URL-encoded. Split separates a path from its query
 * at the first '?', turning "/p?x=1" into the path "/p" and the query "x=1".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace Quatezo.Emulator
{
	public class QueryString
	{
		private Dictionary<string, string> _parameters = new Dictionary<string, string>();

		public string this[string parameterName]
		{
			get
			{
				string value;
				if (_parameters.TryGetValue(parameterName, out value))
					return value;

				// Missing names read as null, while names given without '=' read as an empty
				// string.
				return null;
			}
			private set
			{
				_parameters[parameterName] = value;
			}
		}

		public bool Contains(string parameterName)
		{
			return _parameters.ContainsKey(parameterName);
		}

		public static QueryString Parse(string str)
		{
			QueryString result = new QueryString();
			// Empty pieces from "&&" are dropped, and a repeated name keeps its last value, so
			// "a=1&b&a=2" yields a="2" and b="". Only the first '=' splits, so "x=a=b" gives x the
			// value "a=b".
			foreach (string parameter in str.Split(new char[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
			{
				int split = parameter.IndexOf('=');
				if (split >= 0)
					result[System.Web.HttpUtility.UrlDecode(parameter.Substring(0, split))] =
						System.Web.HttpUtility.UrlDecode(parameter.Substring(split + 1));
				else
					result[System.Web.HttpUtility.UrlDecode(parameter)] = "";
			}

			return result;
		}

		internal static void Split(ref string path, out string queryString)
		{
			int index = path.IndexOf('?');
			if (index >= 0)
			{
				queryString = path.Substring(index + 1);
				path = path.Substring(0, index);
			}
			else
				queryString = "";
		}

		public override string ToString()
		{
			return string.Join("&", _parameters.Select(p =>
				System.Web.HttpUtility.UrlEncode(p.Key) + "=" + System.Web.HttpUtility.UrlEncode(p.Value)));
		}
	}
}
