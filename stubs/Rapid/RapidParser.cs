// Stand-in for the RAPID language service's parser: reads one module (MODULE ... ENDMODULE with
// its data declarations, procedures and call statements) into the document object model, and
// reports syntax errors with their position.
using System;
using System.Collections.Generic;
using System.Linq;

namespace RobotStudio.Services.Rapid.Language
{
    public class TextPositionRange
    {
        public int StartLine { get; internal set; }
        public int StartColumn { get; internal set; }
        public int EndLine { get; internal set; }
        public int EndColumn { get; internal set; }

        public override string ToString()
        {
            return string.Format("({0},{1})-({2},{3})", StartLine, StartColumn, EndLine, EndColumn);
        }
    }

    public class RapidParseError
    {
        public TextPositionRange PositionRange { get; internal set; }
        public string Description { get; internal set; }
    }

    public class RapidParseData
    {
        public RapidDomDocument DomDocument { get; internal set; }
        public IList<RapidParseError> Errors { get; internal set; }
    }

    public class RapidParser
    {
        private class Token
        {
            public string Text;
            public int Start;
            public int End;
            public bool IsName;
        }

        private class SyntaxError : Exception
        {
            public SyntaxError(Token at, string description) : base(description) { At = at; }
            public Token At;
        }

        private readonly string _text;
        private readonly string _taskName;
        private readonly List<Token> _tokens = new List<Token>();
        private readonly List<RapidParseError> _errors = new List<RapidParseError>();
        private readonly RapidDomDocument _document = new RapidDomDocument();
        private int _pos;

        private RapidParser(string text, string taskName)
        {
            _text = text;
            _taskName = taskName;
            _document.Text = text;
        }

        public static RapidParseData Parse(string text, string taskName)
        {
            var parser = new RapidParser(text, taskName);
            parser.Tokenize();
            parser.ParseModule();
            return new RapidParseData { DomDocument = parser._document, Errors = parser._errors };
        }

        private void Tokenize()
        {
            int i = 0;
            while (i < _text.Length)
            {
                char c = _text[i];
                int start = i;
                if (char.IsWhiteSpace(c))
                {
                    i++;
                    continue;
                }
                if (c == '!' || (c == '%' && (i == 0 || _text[i - 1] == '\n')))
                {
                    while (i < _text.Length && _text[i] != '\n') i++;
                    continue;
                }
                if (char.IsLetter(c) || c == '_')
                {
                    while (i < _text.Length && (char.IsLetterOrDigit(_text[i]) || _text[i] == '_')) i++;
                }
                else if (char.IsDigit(c))
                {
                    while (i < _text.Length && (char.IsLetterOrDigit(_text[i]) || _text[i] == '.'
                        || ((_text[i] == '+' || _text[i] == '-') && char.ToUpperInvariant(_text[i - 1]) == 'E'))) i++;
                }
                else if (c == '"')
                {
                    i++;
                    while (i < _text.Length && _text[i] != '"' && _text[i] != '\n') i++;
                    i++;
                }
                else if (i + 1 < _text.Length && (_text.Substring(i, 2) == ":=" || _text.Substring(i, 2) == "<>"
                    || _text.Substring(i, 2) == "<=" || _text.Substring(i, 2) == ">="))
                {
                    i += 2;
                }
                else
                {
                    i++;
                }
                i = Math.Min(i, _text.Length);
                _tokens.Add(new Token { Text = _text.Substring(start, i - start), Start = start, End = i, IsName = char.IsLetter(c) || c == '_' });
            }
            _tokens.Add(new Token { Text = string.Empty, Start = _text.Length, End = _text.Length });
        }

        private Token Peek(int ahead = 0)
        {
            return _tokens[Math.Min(_pos + ahead, _tokens.Count - 1)];
        }

        private bool Is(string text, int ahead = 0)
        {
            return string.Equals(Peek(ahead).Text, text, StringComparison.OrdinalIgnoreCase);
        }

        private bool Accept(string text)
        {
            if (!Is(text))
                return false;
            _pos++;
            return true;
        }

        private Token Expect(string text)
        {
            if (!Is(text))
                throw new SyntaxError(Peek(), "'" + text + "' expected");
            return _tokens[_pos++];
        }

        private Token ExpectName()
        {
            if (!Peek().IsName)
                throw new SyntaxError(Peek(), "Identifier expected");
            return _tokens[_pos++];
        }

        private void AddError(Token at, string description)
        {
            _errors.Add(new RapidParseError
            {
                PositionRange = new TextPositionRange
                {
                    StartLine = LineOf(at.Start), StartColumn = ColumnOf(at.Start),
                    EndLine = LineOf(at.End), EndColumn = ColumnOf(at.End)
                },
                Description = description
            });
        }

        private int LineOf(int offset)
        {
            return 1 + _text.Take(offset).Count(ch => ch == '\n');
        }

        private int ColumnOf(int offset)
        {
            return offset - LineStart(offset) + 1;
        }

        private int LineStart(int offset)
        {
            return offset == 0 ? 0 : _text.LastIndexOf('\n', offset - 1) + 1;
        }

        private int NextLineStart(int offset)
        {
            int nl = _text.IndexOf('\n', offset);
            return nl < 0 ? _text.Length : nl + 1;
        }

        private string IndentOf(int offset)
        {
            return _text.Substring(LineStart(offset), offset - LineStart(offset));
        }

        /// <summary>Skips past the next ";" (or to a stop word) after an error.</summary>
        private void Recover(params string[] stopWords)
        {
            while (Peek().Text.Length > 0 && !stopWords.Any(w => Is(w)))
            {
                if (_tokens[_pos++].Text == ";")
                    return;
            }
        }

        private void ParseModule()
        {
            RapidDomModule module = null;
            try
            {
                Token start = Expect("MODULE");
                module = new RapidDomModule(ExpectName().Text) { DomDocument = _document, StartOffset = start.Start };
                _document.Module = module;
                if (Accept("("))
                {
                    while (!Is(")") && Peek().Text.Length > 0) _pos++;
                    Expect(")");
                }
                module.DataDeclarations.InsertOffset = NextLineStart(_tokens[_pos - 1].End);
            }
            catch (SyntaxError e)
            {
                AddError(e.At, e.Message);
                _document.Module = new RapidDomModule(null) { DomDocument = _document };
                return;
            }

            while (true)
            {
                Token token = Peek();
                if (token.Text.Length == 0)
                {
                    AddError(token, "'ENDMODULE' expected");
                    break;
                }
                if (Is("ENDMODULE"))
                {
                    module.Routines.InsertOffset = LineStart(token.Start);
                    module.EndOffset = token.End;
                    break;
                }
                try
                {
                    if (Is("PROC") || (Is("LOCAL") && Is("PROC", 1)))
                    {
                        module.Routines.Add(ParseProcedure(module));
                    }
                    else if (Is("FUNC") || Is("TRAP") || (Is("LOCAL") && (Is("FUNC", 1) || Is("TRAP", 1))))
                    {
                        // FUNC and TRAP bodies are skipped up to ENDFUNC or ENDTRAP in this stub.
                        // They never reach Routines or the symbol table, although RAPID counts
                        // both as routines next to PROC.
                        Accept("LOCAL");
                        string end = "END" + _tokens[_pos].Text.ToUpperInvariant();
                        while (!Is(end) && !Is("ENDMODULE") && Peek().Text.Length > 0) _pos++;
                        Expect(end);
                    }
                    else
                    {
                        var declaration = ParseDataDeclaration(module);
                        module.DataDeclarations.Add(declaration);
                        if (module.DataDeclarations.Count == 1)
                            module.DataDeclarations.Indent = IndentOf(declaration.StartOffset);
                        module.DataDeclarations.InsertOffset = NextLineStart(declaration.EndOffset);
                    }
                }
                catch (SyntaxError e)
                {
                    AddError(e.At, e.Message);
                    Recover("ENDMODULE", "PROC", "LOCAL");
                }
            }
            if (module.Routines.Count > 0)
                module.Routines.Indent = IndentOf(module.Routines[0].StartOffset);
        }

        private RapidDomDataDeclaration ParseDataDeclaration(RapidDomModule module)
        {
            Token start = Peek();
            bool local = Accept("LOCAL");
            RapidSymbolDataDeclarationKind kind;
            if (Accept("TASK"))
            {
                Expect("PERS");
                kind = RapidSymbolDataDeclarationKind.TaskPersistent;
            }
            else if (Accept("CONST"))
                kind = RapidSymbolDataDeclarationKind.Constant;
            else if (Accept("VAR"))
                kind = RapidSymbolDataDeclarationKind.VariableRunTime;
            else if (Accept("PERS"))
                kind = RapidSymbolDataDeclarationKind.Persistent;
            else
                throw new SyntaxError(Peek(), "Declaration expected");

            string dataType = ExpectName().Text;
            string name = ExpectName().Text;
            int[] dimensions = null;
            if (Accept("{"))
            {
                var sizes = new List<int>();
                do
                {
                    int size;
                    if (!int.TryParse(Peek().Text, out size))
                        throw new SyntaxError(Peek(), "Array size expected");
                    sizes.Add(size);
                    _pos++;
                }
                while (Accept(","));
                Expect("}");
                dimensions = sizes.ToArray();
            }
            var declaration = new RapidDomDataDeclaration(name, dataType, kind, local, dimensions)
            {
                DomDocument = _document,
                StartOffset = start.Start
            };
            if (Accept(":="))
                declaration.Value = ParseExpression();
            declaration.EndOffset = Expect(";").End;
            string moduleUrl = "/RAPID/" + _taskName + "/" + module.Name;
            declaration.Symbol = new RapidSymbolDataDeclaration
            {
                Name = name,
                DataType = dataType,
                Local = local,
                Url = (RapidUrl)(moduleUrl + "/" + name),
                ScopeUrl = (RapidUrl)(local ? moduleUrl : "/RAPID/" + _taskName)
            };
            return declaration;
        }

        private RapidDomRoutine ParseProcedure(RapidDomModule module)
        {
            Token start = Peek();
            bool local = Accept("LOCAL");
            Expect("PROC");
            Token name = ExpectName();
            var routine = new RapidDomRoutine(name.Text, local)
            {
                DomDocument = _document,
                StartOffset = start.Start,
                HeaderEndOffset = name.End
            };
            string moduleUrl = "/RAPID/" + _taskName + "/" + module.Name;
            routine.Symbol.Url = (RapidUrl)(moduleUrl + "/" + name.Text);
            routine.Symbol.ScopeUrl = (RapidUrl)(local ? moduleUrl : "/RAPID/" + _taskName);
            Expect("(");
            if (!Is(")"))
            {
                do
                {
                    bool optional = Accept("\\");
                    if (Accept("VAR") || Accept("PERS") || Accept("INOUT")) { }
                    ExpectName();
                    routine.Symbol.Parameters.Add(new RapidSymbolParameter { Name = ExpectName().Text, Optional = optional });
                    if (Accept("{"))
                    {
                        while (!Is("}") && Peek().Text.Length > 0) _pos++;
                        Expect("}");
                    }
                }
                while (Accept(",") || Accept("|"));
            }
            Expect(")");
            routine.Statements.Indent = IndentOf(start.Start) + "    ";
            while (!Is("ENDPROC"))
            {
                if (Peek().Text.Length == 0 || Is("ENDMODULE"))
                    throw new SyntaxError(Peek(), "'ENDPROC' expected");
                try
                {
                    var statement = ParseStatement();
                    if (statement != null)
                    {
                        if (routine.Statements.Count == 0)
                            routine.Statements.Indent = IndentOf(statement.StartOffset);
                        routine.Statements.Add(statement);
                    }
                }
                catch (SyntaxError e)
                {
                    AddError(e.At, e.Message);
                    Recover("ENDPROC", "ENDMODULE");
                }
            }
            Token end = Expect("ENDPROC");
            routine.Statements.InsertOffset = LineStart(end.Start);
            routine.EndOffset = end.End;
            return routine;
        }

        /// <summary>A statement, or null for a routine's own data declaration.</summary>
        private RapidDomStatement ParseStatement()
        {
            Token start = Peek();
            if (Is("LOCAL") || Is("TASK") || Is("CONST") || Is("VAR") || Is("PERS"))
            {
                ParseDataDeclaration(new RapidDomModule(null));
                return null;
            }
            // This stub reads every statement that is not a declaration as either an assignment or
            // a procedure call. RAPID's compound statements such as IF, FOR, WHILE and TEST
            // therefore end up as syntax errors here, although they are valid RAPID.
            Token name = ExpectName();
            RapidDomStatement statement;
            if (Is(":="))
            {
                _pos++;
                ParseExpression();
                statement = new RapidDomStatement();
            }
            else
            {
                var call = new RapidDomCallStatement(name.Text);
                while (!Is(";"))
                {
                    if (call.Arguments.Count > 0 && !Is("\\"))
                        Expect(",");
                    var argument = new RapidDomArgument();
                    if (Accept("\\"))
                    {
                        argument.Name = ExpectName().Text;
                        if (Accept(":="))
                            argument.Value = ParseExpression();
                        else if (Accept("?"))
                        {
                            argument.Conditional = true;
                            argument.Value = ParseExpression();
                        }
                    }
                    else
                    {
                        argument.Value = ParseExpression();
                    }
                    call.Arguments.Add(argument);
                }
                statement = call;
            }
            statement.DomDocument = _document;
            statement.StartOffset = start.Start;
            statement.EndOffset = Expect(";").End;
            return statement;
        }

        private static readonly string[] Operators = { "AND", "OR", "XOR", "NOT", "DIV", "MOD" };

        private static bool IsOperand(Token token)
        {
            return (token.IsName && !Operators.Contains(token.Text, StringComparer.OrdinalIgnoreCase))
                || char.IsDigit(token.Text[0]) || token.Text[0] == '"';
        }

        /// <summary>Tokens up to a ",", ";" or "\" outside brackets; two operands side by side are an error.</summary>
        private RapidDomExpression ParseExpression()
        {
            Token first = Peek();
            int firstPos = _pos;
            int depth = 0;
            bool afterOperand = false;
            while (Peek().Text.Length > 0)
            {
                string t = Peek().Text;
                if (depth == 0 && (t == "," || t == ";" || t == "\\"))
                    break;
                if (t == "(" || t == "[")
                    depth++;
                if ((t == ")" || t == "]") && --depth < 0)
                    throw new SyntaxError(Peek(), "Unexpected '" + t + "'");
                if (depth == 0 && (Is("ENDPROC") || Is("ENDMODULE")))
                    break;
                if (afterOperand && (IsOperand(Peek()) || t == "["))
                    throw new SyntaxError(Peek(), "Unexpected '" + t + "'");
                afterOperand = IsOperand(Peek()) || t == ")" || t == "]" || t == "}";
                _pos++;
            }
            if (_pos == firstPos)
                throw new SyntaxError(first, "Expression expected");
            return new RapidDomExpression { DomDocument = _document, StartOffset = first.Start, EndOffset = _tokens[_pos - 1].End };
        }
    }
}
