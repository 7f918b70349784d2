// Stand-in for the Pelnemex web API server: the search language of its in-memory records.
// A statement is `all` or `field=value` terms joined by `and` and `or` (and binds first), with an
// optional trailing `sort field [ascending|descending][, field ...]`. A value may be quoted, a
// trailing * truncates it, and an unquoted comma list matches any of its values.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Pelnemex.StandIn
{
    /// <summary>A parsed search statement: a filter over (number, record) and its sort keys.</summary>
    public class Statement
    {
        private readonly List<List<Func<int, XElement, bool>>> alternatives = new List<List<Func<int, XElement, bool>>>();

        /// <summary>The sort keys, field and whether it is descending, in order.</summary>
        public List<(string Field, bool Descending)> Sort { get; } = new List<(string, bool)>();

        /// <summary>Parses the statement; an empty one matches every record.</summary>
        public Statement(string statement)
        {
            var terms = new List<Func<int, XElement, bool>>();
            var term = new List<string>();
            var tokens = Tokens(statement ?? string.Empty);
            for (var i = 0; i < tokens.Count; i++)
            {
                var token = tokens[i].ToLowerInvariant();
                if (token == "sort" && i > 0)
                {
                    Sort.AddRange(ParseSort(string.Join(" ", tokens.Skip(i + 1))));
                    break;
                }

                if (token == "and" || token == "or")
                {
                    terms.Add(Term(term));
                    term.Clear();
                    if (token == "or")
                    {
                        alternatives.Add(terms);
                        terms = new List<Func<int, XElement, bool>>();
                    }
                }
                else
                {
                    term.Add(tokens[i]);
                }
            }

            if (term.Count > 0)
            {
                terms.Add(Term(term));
            }

            if (terms.Count > 0)
            {
                alternatives.Add(terms);
            }
        }

        /// <summary>Whether the record with this number matches.</summary>
        public bool Matches(int number, XElement record)
        {
            return alternatives.Count == 0 || alternatives.Any(all => all.All(term => term(number, record)));
        }

        /// <summary>Orders the records by the sort keys, then by number.</summary>
        public List<KeyValuePair<int, XElement>> Order(IEnumerable<KeyValuePair<int, XElement>> records)
        {
            var list = records.ToList();
            list.Sort((a, b) =>
            {
                foreach (var (field, descending) in Sort)
                {
                    var x = Values(a.Key, a.Value, field).FirstOrDefault() ?? string.Empty;
                    var y = Values(b.Key, b.Value, field).FirstOrDefault() ?? string.Empty;
                    var c = long.TryParse(x, out var i) && long.TryParse(y, out var j) ? i.CompareTo(j) : string.Compare(x, y, StringComparison.OrdinalIgnoreCase);
                    if (c != 0)
                    {
                        return descending ? -c : c;
                    }
                }

                return a.Key.CompareTo(b.Key);
            });
            return list;
        }

        /// <summary>Parses `field [ascending|descending][, field ...]`.</summary>
        public static List<(string Field, bool Descending)> ParseSort(string spec)
        {
            return (spec ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(key => key.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                .Select(words => (words[0], words.Length > 1 && words[1].StartsWith("desc", StringComparison.OrdinalIgnoreCase)))
                .ToList();
        }

        /// <summary>The values of a field in a record; `priref` is the record's number.</summary>
        public static IEnumerable<string> Values(int number, XElement record, string field)
        {
            if (field.Equals("priref", StringComparison.OrdinalIgnoreCase))
            {
                return new[] { number.ToString() };
            }

            return record.Descendants().Where(e => e.Name.LocalName.Equals(field, StringComparison.OrdinalIgnoreCase)).Select(e => e.Value);
        }

        /// <summary>The lower-case words of a text.</summary>
        public static IEnumerable<string> Words(string text)
        {
            return Regex.Split(text.ToLowerInvariant(), @"\W+").Where(w => w.Length > 0);
        }

        private static Func<int, XElement, bool> Term(List<string> tokens)
        {
            var text = string.Join(" ", tokens);
            if (text.Equals("all", StringComparison.OrdinalIgnoreCase))
            {
                return (number, record) => true;
            }

            var equals = text.IndexOf('=');
            if (equals <= 0)
            {
                throw new ArgumentException("Invalid search term: " + text);
            }

            var field = text.Substring(0, equals).Trim();
            var value = text.Substring(equals + 1).Trim();
            var values = value.Length >= 2 && (value[0] == '"' || value[0] == '\'') && value[value.Length - 1] == value[0]
                ? new[] { value.Substring(1, value.Length - 2) }
                : value.Split(',').Select(v => v.Trim()).ToArray();
            return (number, record) => Values(number, record, field).Any(v => values.Any(wanted => wanted.EndsWith("*")
                ? v.StartsWith(wanted.Substring(0, wanted.Length - 1), StringComparison.OrdinalIgnoreCase)
                : v.Equals(wanted, StringComparison.OrdinalIgnoreCase)));
        }

        private static List<string> Tokens(string statement)
        {
            var tokens = new List<string>();
            var current = new StringBuilder();
            var quote = '\0';
            foreach (var c in statement)
            {
                if (quote != '\0')
                {
                    current.Append(c);
                    if (c == quote)
                    {
                        quote = '\0';
                    }
                }
                else if ((c == '"' || c == '\'') && (current.Length == 0 || current[current.Length - 1] == '='))
                {
                    quote = c;
                    current.Append(c);
                }
                else if (char.IsWhiteSpace(c))
                {
                    if (current.Length > 0)
                    {
                        tokens.Add(current.ToString());
                        current.Clear();
                    }
                }
                else
                {
                    current.Append(c);
                }
            }

            if (current.Length > 0)
            {
                tokens.Add(current.ToString());
            }

            return tokens;
        }
    }
}
