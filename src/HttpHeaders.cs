/*
 * Maps header names to values with ordinal, case-insensitive name matching, so "content-length"
 * and "Content-Length" are the same entry. Enumeration yields the stored name/value pairs.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Quatezo.Emulator
{
    public class HttpHeaders : IEnumerable<KeyValuePair<string,string>>
    {
        private Dictionary<string, string> _headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public IEnumerator<KeyValuePair<string,string>> GetEnumerator()
        {
            return this._headers.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this._headers.GetEnumerator();
        }

        public String this[String headerName]
        {
            get 
            {
                // A missing name returns null rather than throwing.
                String value;
                if (_headers.TryGetValue(headerName, out value))
                    return value;
                return null;
            }
            set
            {
                // Setting a name replaces its earlier value, so a repeated header keeps only the
                // last value.
                _headers[headerName] = value;
            }
        }
    }
}
