// Stand-in for the RAPID language service's document object model and symbols: the elements a
// parse of one module gives (data declarations, routines, statements, expressions) with their
// spans in the text, new elements that render their own text, and the symbol table of a task.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ActiproSoftware.Text.Parsing;

namespace RobotStudio.Services.Rapid.Language
{
    public enum RapidSymbolDataDeclarationKind
    {
        Constant,
        VariableRunTime,
        Persistent,
        TaskPersistent
    }

    public abstract class RapidDomElement : IAstNode
    {
        public RapidDomDocument DomDocument { get; internal set; }

        public IAstNode AstNode { get { return this; } }

        public string Name { get; protected set; }

        /// <summary>The span in the parsed text; -1 for an element made after the parse.</summary>
        internal int StartOffset = -1;
        internal int EndOffset = -1;

        /// <summary>The element's text; a parsed element gives its span.</summary>
        internal virtual string Render(string indent)
        {
            return DomDocument.Text.Substring(StartOffset, EndOffset - StartOffset);
        }
    }

    /// <summary>A list of elements, found by name without case; knows where a new last element goes.</summary>
    public class RapidDomCollection<T> : List<T> where T : RapidDomElement
    {
        internal int InsertOffset = -1;
        internal string Indent = "    ";

        public T this[string name]
        {
            get { return this.FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase)); }
        }
    }

    public class RapidDomDocument
    {
        public string Text { get; internal set; }
        public RapidDomModule Module { get; internal set; }
    }

    public class RapidDomModule : RapidDomElement
    {
        internal RapidDomModule(string name)
        {
            Name = name;
            DataDeclarations = new RapidDomCollection<RapidDomDataDeclaration>();
            Routines = new RapidDomCollection<RapidDomRoutine>();
        }

        public RapidDomCollection<RapidDomDataDeclaration> DataDeclarations { get; private set; }
        public RapidDomCollection<RapidDomRoutine> Routines { get; private set; }
    }

    public class RapidDomExpression : RapidDomElement
    {
        public string Text { get { return Render(string.Empty); } }
    }

    public class RapidDomCustomExpression : RapidDomExpression
    {
        private readonly string _text;

        public RapidDomCustomExpression(string text)
        {
            _text = text;
        }

        internal override string Render(string indent)
        {
            return _text;
        }
    }

    public class RapidDomDataDeclaration : RapidDomElement
    {
        public RapidDomDataDeclaration(string name, string dataType, RapidSymbolDataDeclarationKind kind, bool local, int[] dimensions)
        {
            Name = name;
            DataType = dataType;
            Kind = kind;
            Local = local;
            Dimensions = dimensions;
        }

        public string DataType { get; private set; }
        public RapidSymbolDataDeclarationKind Kind { get; private set; }
        public bool Local { get; private set; }
        public int[] Dimensions { get; private set; }
        public bool IsArray { get { return Dimensions != null && Dimensions.Length > 0; } }
        public RapidDomExpression Value { get; set; }
        public RapidSymbolDataDeclaration Symbol { get; internal set; }

        internal override string Render(string indent)
        {
            if (StartOffset >= 0)
                return base.Render(indent);
            var sb = new StringBuilder();
            if (Local)
                sb.Append("LOCAL ");
            sb.Append(RapidLanguageUtils.GetKeyword(Kind)).Append(' ').Append(DataType).Append(' ').Append(Name);
            if (IsArray)
                sb.Append('{').Append(string.Join(",", Dimensions)).Append('}');
            if (Value != null)
                sb.Append(":=").Append(Value.Render(indent));
            return sb.Append(';').ToString();
        }
    }

    public class RapidDomRoutine : RapidDomElement
    {
        public RapidDomRoutine(string name, bool local)
        {
            Name = name;
            Statements = new RapidDomCollection<RapidDomStatement>();
            Symbol = new RapidSymbolProcedure { Name = name, Local = local };
        }

        public RapidSymbolRoutine Symbol { get; internal set; }
        public RapidDomCollection<RapidDomStatement> Statements { get; private set; }

        /// <summary>The end of "[LOCAL] PROC name" in the text.</summary>
        internal int HeaderEndOffset = -1;

        internal override string Render(string indent)
        {
            if (StartOffset >= 0)
                return base.Render(indent);
            var sb = new StringBuilder();
            sb.Append(Symbol.Local ? "LOCAL PROC " : "PROC ").Append(Name).Append("()\n");
            foreach (var statement in Statements)
                sb.Append(indent).Append("    ").Append(statement.Render(indent + "    ")).Append('\n');
            return sb.Append(indent).Append("ENDPROC").ToString();
        }
    }

    /// <summary>A statement as parsed; assignments and other statements stay as their text.</summary>
    public class RapidDomStatement : RapidDomElement
    {
    }

    public class RapidDomArgument
    {
        /// <summary>The parameter name written with "\", or null for a positional argument.</summary>
        public string Name { get; internal set; }
        /// <summary>The value, or null for a switch.</summary>
        public RapidDomExpression Value { get; internal set; }
        public bool Conditional { get; internal set; }
    }

    /// <summary>A procedure call: Name a,b\Opt:=c\Cond?d\Switch;</summary>
    public class RapidDomCallStatement : RapidDomStatement
    {
        internal RapidDomCallStatement(string name)
        {
            Name = name;
            Arguments = new List<RapidDomArgument>();
        }

        public List<RapidDomArgument> Arguments { get; private set; }
    }

    public class RapidDomCustomStatement : RapidDomStatement
    {
        private readonly string _text;

        public RapidDomCustomStatement(string text)
        {
            _text = text;
        }

        internal override string Render(string indent)
        {
            return _text;
        }
    }

    public abstract class RapidSymbol
    {
        public string Name { get; internal set; }
        public bool Local { get; internal set; }
        public RapidUrl Url { get; internal set; }
        /// <summary>"/RAPID/task" for a global symbol, "/RAPID/task/module" for a local one.</summary>
        public RapidUrl ScopeUrl { get; internal set; }
    }

    public class RapidSymbolDataDeclaration : RapidSymbol
    {
        public string DataType { get; internal set; }
    }

    public class RapidSymbolParameter
    {
        public string Name { get; internal set; }
        public bool Optional { get; internal set; }
    }

    public abstract class RapidSymbolRoutine : RapidSymbol
    {
        protected RapidSymbolRoutine()
        {
            Parameters = new List<RapidSymbolParameter>();
        }

        public List<RapidSymbolParameter> Parameters { get; private set; }
    }

    public class RapidSymbolProcedure : RapidSymbolRoutine
    {
    }

    /// <summary>The module-level symbols of a task's modules.</summary>
    public class RapidSymbolTable
    {
        private readonly List<RapidSymbol> _symbols = new List<RapidSymbol>();

        public RapidSymbolTable(IEnumerable<RapidParseData> modules)
        {
            foreach (var module in modules.Select(m => m.DomDocument.Module))
            {
                _symbols.AddRange(module.DataDeclarations.Select(d => (RapidSymbol)d.Symbol));
                _symbols.AddRange(module.Routines.Select(r => (RapidSymbol)r.Symbol));
            }
        }

        public RapidSymbol GetSymbolFromUrl(RapidUrl url)
        {
            return _symbols.FirstOrDefault(s => string.Equals(s.Url, url, StringComparison.OrdinalIgnoreCase));
        }

        public IEnumerable<RapidSymbol> GetSymbolsFromName(string name)
        {
            return _symbols.Where(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }

    public static class RapidLanguageUtils
    {
        private static readonly Regex RapidName = new Regex("^[A-Za-z][A-Za-z0-9_]*$");

        public static bool IsValidRapidName(string name)
        {
            return name != null && RapidName.IsMatch(name);
        }

        /// <summary>RobotWare 6 and later take identifiers of 32 characters, earlier ones 16.</summary>
        public static int GetMaxRapidIdentifierLength(int major, int minor)
        {
            return major >= 6 ? 32 : 16;
        }

        internal static string GetKeyword(RapidSymbolDataDeclarationKind kind)
        {
            switch (kind)
            {
                case RapidSymbolDataDeclarationKind.Constant: return "CONST";
                case RapidSymbolDataDeclarationKind.VariableRunTime: return "VAR";
                case RapidSymbolDataDeclarationKind.TaskPersistent: return "TASK PERS";
                default: return "PERS";
            }
        }
    }
}
