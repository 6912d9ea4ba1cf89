// The filter of the replacement back office's collection loads, in the grammar that
// RESTIntegration.BuildWhere and the other callers write: clauses joined by AND, each
// "Prop=Value", "Prop IS NULL" or "Prop IN (v1,v2)", a value being a quoted string ('' for a
// quote) or a bare number. It becomes SQL over the rows' JSON values, the values as parameters;
// text compares without case, as the IDO's database does.
namespace IdoServer
{
    /// <summary>
    /// Parse moves one cursor, position, through the text: Clause reads a property name and then =,
    /// IS NULL or IN; Value reads a quoted or bare value; and Word matches a keyword, ignoring
    /// case, only where no letter or digit follows it. Column pushes a property's JSON path into
    /// Args before that clause's values, so Args stays in the order of the ? marks in Sql, and
    /// RowPointer is the only name kept as a plain column. Equal builds the same SQL from name and
    /// value pairs without parsing any text.
    /// </summary>
    public class Filter
    {
        readonly string text;
        int position;

        Filter(string text)
        {
            this.text = text;
        }

        public string Sql { get; private set; } = "";
        public List<object> Args { get; } = new List<object>();

        /// <summary>
        /// The filter of a load; FormatException when it is not in the grammar.
        /// </summary>
        public static Filter Parse(string? text)
        {
            var filter = new Filter(text ?? "");
            var clauses = new List<string>();
            filter.SkipSpaces();
            while (filter.position < filter.text.Length)
            {
                if (clauses.Count > 0 && !filter.Word("AND"))
                    throw filter.Error("AND");
                clauses.Add(filter.Clause());
                filter.SkipSpaces();
            }
            filter.Sql = string.Join(" AND ", clauses);
            return filter;
        }

        /// <summary>
        /// The filter "Name1=Value1 AND Name2=Value2".
        /// </summary>
        public static Filter Equal(IEnumerable<(string Name, string? Value)> keys)
        {
            var filter = new Filter("");
            var clauses = new List<string>();
            foreach ((string name, string? value) in keys)
            {
                clauses.Add(filter.Column(name) + " = ? COLLATE NOCASE");
                filter.Args.Add(value!);
            }
            filter.Sql = string.Join(" AND ", clauses);
            return filter;
        }

        /// <summary>
        /// The JSON path of a property in a row's values.
        /// </summary>
        public static string Path(string name)
        {
            return "$.\"" + name + "\"";
        }

        string Clause()
        {
            SkipSpaces();
            int start = position;
            while (position < text.Length && (char.IsLetterOrDigit(text[position]) || text[position] == '_'))
                position++;
            if (position == start)
                throw Error("a property name");
            string column = Column(text.Substring(start, position - start));
            SkipSpaces();
            if (position < text.Length && text[position] == '=')
            {
                position++;
                Args.Add(Value());
                return column + " = ? COLLATE NOCASE";
            }
            if (Word("IS"))
            {
                if (!Word("NULL"))
                    throw Error("NULL");
                return column + " IS NULL";
            }
            if (!Word("IN"))
                throw Error("=, IS NULL or IN");
            SkipSpaces();
            Expect('(');
            var marks = new List<string>();
            while (true)
            {
                Args.Add(Value());
                marks.Add("?");
                SkipSpaces();
                if (position >= text.Length || text[position] != ',')
                    break;
                position++;
            }
            Expect(')');
            return column + " COLLATE NOCASE IN (" + string.Join(",", marks) + ")";
        }

        string Column(string name)
        {
            if (name == "RowPointer")
                return "RowPointer";
            Args.Add(Path(name));
            return "json_extract(Data, ?)";
        }

        string Value()
        {
            SkipSpaces();
            if (position < text.Length && text[position] == '\'')
            {
                var value = new System.Text.StringBuilder();
                while (true)
                {
                    int quote = text.IndexOf('\'', position + 1);
                    if (quote < 0)
                        throw Error("a closing quote");
                    value.Append(text, position + 1, quote - position - 1);
                    position = quote + 1;
                    if (position < text.Length && text[position] == '\'')
                    {
                        value.Append('\'');
                        continue;
                    }
                    return value.ToString();
                }
            }
            int start = position;
            while (position < text.Length && (char.IsLetterOrDigit(text[position]) || text[position] == '.' || text[position] == '-'))
                position++;
            if (position == start)
                throw Error("a value");
            return text.Substring(start, position - start);
        }

        bool Word(string word)
        {
            SkipSpaces();
            int end = position + word.Length;
            if (end > text.Length || string.Compare(text, position, word, 0, word.Length, StringComparison.OrdinalIgnoreCase) != 0
                || (end < text.Length && char.IsLetterOrDigit(text[end])))
                return false;
            position = end;
            return true;
        }

        void Expect(char c)
        {
            if (position >= text.Length || text[position] != c)
                throw Error("'" + c + "'");
            position++;
        }

        void SkipSpaces()
        {
            while (position < text.Length && char.IsWhiteSpace(text[position]))
                position++;
        }

        FormatException Error(string expected)
        {
            return new FormatException($"Filter \"{text}\": {expected} expected at position {position}.");
        }
    }
}
