/*
 * Holds one suggestion: the text it shows and the non-empty keywords it is matched by, falling
 * back to the shown text when no keyword is given.
 */
using System.Collections.Generic;

namespace PridaTix
{
    /// <summary>
    /// A suggestion of AutoCompleteTextBox: the text shown ("Name &lt;address&gt;") and the
    /// keywords it is found by.
    /// </summary>
    public class AutoCompleteEntry
    {
        readonly string displayString;
        readonly string[] keywordStrings;

        public AutoCompleteEntry(string display, params string[] keywords)
        {
            displayString = display ?? "";
            List<string> list = new List<string>();
            if (keywords != null)
            {
                foreach (string k in keywords)
                {
                    if (!string.IsNullOrEmpty(k)) list.Add(k);
                }
            }
            // With no usable keyword, for example keywords (null, ""), the entry matches by its
            // display text, so the keyword list is never empty.
            if (list.Count == 0) list.Add(displayString);
            keywordStrings = list.ToArray();
        }

        public IEnumerable<string> KeywordStrings
        {
            get { return keywordStrings; }
        }

        public override string ToString()
        {
            return displayString;
        }
    }
}
