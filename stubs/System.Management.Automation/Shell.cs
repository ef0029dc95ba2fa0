// Stand-in for Windows PowerShell's pipeline engine: runs the command lines and Command objects
// that src/Form1.cs sends. Stages split on '|'; names are case-insensitive; '-Param value',
// '-Switch', '-Param:value', single-quoted strings with doubled quotes, bare words, comma lists
// and script blocks. Where-Object and Select-Object are here; the Exchange cmdlets are in
// Organization.cs, and an unknown cmdlet throws.
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation.Runspaces;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Management.Automation
{
    /// <summary>
    /// Turns a command line into Stage objects, each a cmdlet name with named and positional
    /// arguments, through Tokenize, Parse and ReadValue, or builds one from each Command through
    /// Stage.Of. Run then passes a single list of PSObjects through the stages in order, and each
    /// stage replaces the list with its output. Where-Object and Select-Object, and where and
    /// select, are handled here. Every other stage goes to one Organization that is loaded at the
    /// start of Run and saved, if changed, after the last stage, so nothing is saved when a stage
    /// throws.
    /// </summary>
    internal static class Shell
    {
        internal class Stage
        {
            public string Name;
            public readonly Dictionary<string, object> Named = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            public readonly List<object> Positional = new List<object>();

            public static Stage Of(Command command)
            {
                var stage = new Stage { Name = command.CommandText };
                foreach (var parameter in command.Parameters)
                {
                    if (parameter.Name == null)
                        stage.Positional.Add(parameter.Value);
                    else
                        stage.Named[parameter.Name] = parameter.Value ?? true;
                }
                return stage;
            }

            // A named parameter, or else the first positional argument.
            public string Text(string name)
            {
                object value = Named.TryGetValue(name, out var v) ? v : Positional.FirstOrDefault();
                return value?.ToString();
            }
        }

        private enum Kind { Word, String, Block, Param, Comma, Pipe }

        private class Token
        {
            public Kind Kind;
            public string Text;
            public string Inline; // the value of -Param:value
        }

        /// <summary>
        /// Double quotes don't delimit a string here, unlike PowerShell: "a b" is read as the two
        /// bare words "a and b" with the quote marks kept.
        /// </summary>
        private const string Quotes = "'\u2018\u2019\u201A\u201B";

        private static List<Token> Tokenize(string text)
        {
            var tokens = new List<Token>();
            int i = 0;
            while (i < text.Length)
            {
                char c = text[i];
                if (char.IsWhiteSpace(c))
                {
                    i++;
                }
                else if (c == '|' || c == ',')
                {
                    tokens.Add(new Token { Kind = c == '|' ? Kind.Pipe : Kind.Comma });
                    i++;
                }
                else if (c == '{')
                {
                    int depth = 0, start = i + 1;
                    for (; i < text.Length; i++)
                    {
                        if (text[i] == '{') depth++;
                        else if (text[i] == '}' && --depth == 0) break;
                    }
                    if (i >= text.Length)
                        throw new ParseException("Missing closing '}' in statement block.");
                    tokens.Add(new Token { Kind = Kind.Block, Text = text.Substring(start, i - start) });
                    i++;
                }
                else if (Quotes.IndexOf(c) >= 0)
                {
                    var value = new StringBuilder();
                    for (i++; ; i++)
                    {
                        if (i >= text.Length)
                            throw new ParseException("The string is missing the terminator: '.");
                        if (Quotes.IndexOf(text[i]) >= 0)
                        {
                            if (i + 1 < text.Length && Quotes.IndexOf(text[i + 1]) >= 0)
                                i++;
                            else
                                break;
                        }
                        value.Append(text[i]);
                    }
                    tokens.Add(new Token { Kind = Kind.String, Text = value.ToString() });
                    i++;
                }
                else
                {
                    int start = i;
                    while (i < text.Length && !char.IsWhiteSpace(text[i]) && "|,{}".IndexOf(text[i]) < 0)
                        i++;
                    string word = text.Substring(start, i - start);
                    if (word.Length > 1 && word[0] == '-' && char.IsLetter(word[1]))
                    {
                        int colon = word.IndexOf(':');
                        tokens.Add(colon < 0
                            ? new Token { Kind = Kind.Param, Text = word.Substring(1) }
                            : new Token { Kind = Kind.Param, Text = word.Substring(1, colon - 1), Inline = word.Substring(colon + 1) });
                    }
                    else
                    {
                        tokens.Add(new Token { Kind = Kind.Word, Text = word });
                    }
                }
            }
            return tokens;
        }

        // $true, $false and $null; any other variable is unset here, so $null.
        private static object Literal(string word)
        {
            // Every other word, numbers included, stays a string, so 5 is passed as "5", whereas
            // PowerShell would pass an int.
            if (!word.StartsWith("$"))
                return word;
            if (word.Equals("$true", StringComparison.OrdinalIgnoreCase))
                return true;
            if (word.Equals("$false", StringComparison.OrdinalIgnoreCase))
                return false;
            return null;
        }

        private static object Value(Token token)
        {
            switch (token.Kind)
            {
                case Kind.String: return token.Text;
                case Kind.Block: return ScriptBlock.Create(token.Text);
                case Kind.Word: return Literal(token.Text);
                default: throw new ParseException("Unexpected token '" + token.Text + "'.");
            }
        }

        internal static List<Stage> Parse(string script)
        {
            var stages = new List<Stage>();
            var tokens = Tokenize(script);
            int i = 0;
            while (i < tokens.Count)
            {
                if (tokens[i].Kind != Kind.Word)
                    throw new ParseException("An empty pipe element is not allowed.");
                var stage = new Stage { Name = tokens[i++].Text };
                for (; i < tokens.Count && tokens[i].Kind != Kind.Pipe; i++)
                {
                    var token = tokens[i];
                    if (token.Kind == Kind.Param)
                    {
                        if (token.Inline != null)
                            stage.Named[token.Text] = Literal(token.Inline);
                        else if (i + 1 < tokens.Count && tokens[i + 1].Kind != Kind.Param && tokens[i + 1].Kind != Kind.Pipe)
                            stage.Named[token.Text] = ReadValue(tokens, ref i);
                        else
                            stage.Named[token.Text] = true;
                    }
                    else
                    {
                        i--;
                        stage.Positional.Add(ReadValue(tokens, ref i));
                    }
                }
                stages.Add(stage);
                i++;
            }
            return stages;
        }

        // The token after i, and a comma list where one follows.
        private static object ReadValue(List<Token> tokens, ref int i)
        {
            object first = Value(tokens[++i]);
            if (i + 1 >= tokens.Count || tokens[i + 1].Kind != Kind.Comma)
                return first;
            var list = new List<object> { first };
            while (i + 2 < tokens.Count && tokens[i + 1].Kind == Kind.Comma)
            {
                i += 2;
                list.Add(Value(tokens[i]));
            }
            return list;
        }

        internal static IEnumerable<PSObject> Run(List<Stage> stages, IEnumerable<PSObject> input)
        {
            var organization = Organization.Load();
            var objects = input.ToList();
            foreach (var stage in stages)
            {
                switch (stage.Name.ToLowerInvariant())
                {
                    case "where-object":
                    case "where":
                        var filter = (ScriptBlock)(stage.Named.TryGetValue("FilterScript", out var f) ? f : stage.Positional[0]);
                        objects = objects.Where(o => Test(filter.Text, o)).ToList();
                        break;
                    case "select-object":
                    case "select":
                        // Property names come only from positional arguments; a named -Property is
                        // ignored here, unlike PowerShell, and yields objects with no properties.
                        objects = objects.Select(o => Select(o, stage.Positional)).ToList();
                        break;
                    default:
                        objects = organization.Invoke(stage, objects).ToList();
                        break;
                }
            }
            organization.SaveIfChanged();
            return objects;
        }

        private static PSObject Select(PSObject source, List<object> arguments)
        {
            var names = arguments.SelectMany(a => a as List<object> ?? new List<object> { a }).Select(a => a.ToString());
            var selected = new PSObject(source.BaseObject);
            foreach (var name in names)
                selected.With(source.Properties[name]?.Name ?? name, source.Properties[name]?.Value);
            return selected;
        }

        // A filter of the form '$_.Property -eq value' or '$_.Property -like pattern'.
        private static bool Test(string filter, PSObject item)
        {
            var tokens = Tokenize(filter);
            if (tokens.Count != 3 || tokens[1].Kind != Kind.Param || !tokens[0].Text.StartsWith("$_."))
                throw new ParseException("Unsupported filter: " + filter);
            object left = item.Properties[tokens[0].Text.Substring(3)]?.Value;
            object right = Value(tokens[2]);
            switch (tokens[1].Text.ToLowerInvariant())
            {
                case "eq":
                    if (left == null || right == null)
                        return left == null && right == null;
                    if (left is bool flag)
                        return flag == (right is bool b ? b : right.ToString().Length > 0);
                    return string.Equals(left.ToString(), right.ToString(), StringComparison.OrdinalIgnoreCase);
                case "like":
                    string pattern = "^" + Regex.Escape(right?.ToString() ?? "").Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
                    return Regex.IsMatch(left?.ToString() ?? "", pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
                default:
                    throw new ParseException("Unsupported operator -" + tokens[1].Text);
            }
        }
    }

    public class ParseException : Exception
    {
        public ParseException(string message) : base(message)
        {
        }
    }
}
