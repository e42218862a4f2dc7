// Stand-in for the RAPID language service's documents and task contexts: a task context over a
// controller task's modules, an isolated context over module files opened beside the task, the
// documents with their current and controller snapshots, module creation on the controller, and
// the edit transaction that records element edits and renders them onto the original text.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ActiproSoftware.Text;
using RobotStudio.Services.Rapid.Language;
using RobotStudio.Services.RobApi;

namespace RobotStudio.Services.Rapid
{
    public class RapidCodeDocument : ICodeDocument
    {
        private class Snapshot : ITextSnapshot
        {
            public string Text { get; set; }
        }

        private ITextSnapshot _controllerSnapshot;
        private RapidParseData _parseData;
        private ITextSnapshot _parsedSnapshot;

        public RapidCodeDocument(string id, string taskName, string text)
        {
            Id = id;
            TaskName = taskName;
            CurrentSnapshot = _controllerSnapshot = new Snapshot { Text = text };
            Properties = new Dictionary<string, object>();
        }

        public string Id { get; private set; }
        public string TaskName { get; private set; }
        public ITextSnapshot CurrentSnapshot { get; private set; }
        public bool IsModified { get; set; }
        public IDictionary<string, object> Properties { get; private set; }

        public void SetText(string text)
        {
            CurrentSnapshot = new Snapshot { Text = text };
            IsModified = true;
        }

        internal ITextSnapshot ControllerSnapshot
        {
            get { return _controllerSnapshot; }
            set { _controllerSnapshot = value; }
        }

        internal RapidParseData Parse()
        {
            if (_parsedSnapshot != CurrentSnapshot)
            {
                _parseData = RapidParser.Parse(CurrentSnapshot.Text, TaskName);
                _parsedSnapshot = CurrentSnapshot;
            }
            return _parseData;
        }
    }

    public class RapidTaskContext
    {
        private readonly Dictionary<string, ICodeDocument> _documents =
            new Dictionary<string, ICodeDocument>(StringComparer.OrdinalIgnoreCase);
        private RapidSymbolTable _symbolTable;

        public RapidTaskContext(RobControllerConnection connection, string taskName)
        {
            RobControllerConnection = connection;
            TaskUrl = (RapidUrl)("/RAPID/" + taskName);
        }

        public RapidUrl TaskUrl { get; private set; }
        public RobControllerConnection RobControllerConnection { get; private set; }

        protected IDictionary<string, ICodeDocument> Documents { get { return _documents; } }

        /// <summary>The documents of the controller task's modules.</summary>
        public virtual IEnumerable<ICodeDocument> GetCodeDocuments()
        {
            return RobControllerConnection.Rapid.GetModuleNames(TaskUrl.TaskName).Select(GetDocumentFromDocumentId).ToList();
        }

        /// <summary>The document of a module (the id is the module name), or null when the task has none.</summary>
        public virtual ICodeDocument GetDocumentFromDocumentId(string documentId)
        {
            ICodeDocument document;
            if (!_documents.TryGetValue(documentId, out document))
            {
                string text = RobControllerConnection.Rapid.GetModuleText(TaskUrl.TaskName, documentId);
                if (text == null)
                    return null;
                document = new RapidCodeDocument(documentId, TaskUrl.TaskName, text);
                _documents.Add(documentId, document);
            }
            return document;
        }

        /// <summary>The symbols of the modules the task sees, read once.</summary>
        public RapidSymbolTable SymbolTable
        {
            get
            {
                if (_symbolTable == null)
                    _symbolTable = new RapidSymbolTable(GetSymbolDocuments().Select(d => ((RapidCodeDocument)d).Parse()));
                return _symbolTable;
            }
        }

        protected virtual IEnumerable<ICodeDocument> GetSymbolDocuments()
        {
            return GetCodeDocuments();
        }

        /// <summary>Opens a module file (here a local path); its id is the path.</summary>
        public Task<ICodeDocument> OpenDocumentFromControllerFileItem(string filePath)
        {
            ICodeDocument document = new RapidCodeDocument(filePath, TaskUrl.TaskName, File.ReadAllText(filePath));
            _documents[filePath] = document;
            return Task.FromResult(document);
        }

        /// <summary>Lets go of a document; the next request reads it anew.</summary>
        public void ReleaseDocument(ICodeDocument document)
        {
            _documents.Remove(document.GetDocumentId());
        }
    }

    /// <summary>A context over module files opened beside a controller task, which they stand in for.</summary>
    public class IsolatedRapidTaskContext : RapidTaskContext
    {
        private readonly RapidTaskContext _taskContext;

        private IsolatedRapidTaskContext(RobControllerConnection connection, RapidTaskContext taskContext)
            : base(connection, taskContext.TaskUrl.TaskName)
        {
            _taskContext = taskContext;
        }

        public static IsolatedRapidTaskContext GetRapidTaskContext(RobControllerConnection connection, RapidTaskContext taskContext, string filePath)
        {
            return new IsolatedRapidTaskContext(connection, taskContext);
        }

        public override IEnumerable<ICodeDocument> GetCodeDocuments()
        {
            return Documents.Values.ToList();
        }

        public override ICodeDocument GetDocumentFromDocumentId(string documentId)
        {
            ICodeDocument document;
            return Documents.TryGetValue(documentId, out document) ? document : null;
        }

        /// <summary>The open files, and the task's modules that no open file replaces.</summary>
        protected override IEnumerable<ICodeDocument> GetSymbolDocuments()
        {
            var own = GetCodeDocuments().ToList();
            var names = new HashSet<string>(own.Select(d => d.CurrentSnapshot.GetModuleName()), StringComparer.OrdinalIgnoreCase);
            return own.Concat(_taskContext.GetCodeDocuments().Where(d => !names.Contains(d.CurrentSnapshot.GetModuleName())));
        }
    }

    public static class ControllerSymbolManager
    {
        public static RapidTaskContext GetTaskContext(RobControllerConnection connection, string taskName)
        {
            return new RapidTaskContext(connection, taskName);
        }
    }

    public class RapidModuleResult
    {
        public bool Success { get; internal set; }
    }

    public static class RapidModuleTools
    {
        /// <summary>Creates an empty module on the controller unless the task has it.</summary>
        public static async Task<RapidModuleResult> EnsureModuleExists(RobControllerConnection connection, string taskName, string moduleName)
        {
            if (connection.Rapid.GetModuleText(taskName, moduleName) == null)
                await connection.Rapid.SetModuleText(taskName, moduleName, "MODULE " + moduleName + "\nENDMODULE\n");
            return new RapidModuleResult { Success = true };
        }
    }

    /// <summary>Records edits of a module's elements; Apply renders them onto the original text.</summary>
    public class RapidEditTransaction
    {
        private class Edit
        {
            public int Start;
            public int End;
            public Func<string> Text;
            public int Sequence;
            public bool Routine;
        }

        private class TextChange : ITextChange
        {
            public ICodeDocument Document;
            public string Text;

            public void Apply()
            {
                Document.SetText(Text);
            }
        }

        private readonly List<Edit> _edits = new List<Edit>();

        public RapidEditTransaction(string originalText)
        {
            OriginalText = originalText;
        }

        public string OriginalText { get; private set; }

        public bool IsEmpty { get { return _edits.Count == 0; } }

        private void Add(int start, int end, Func<string> text, bool routine = false)
        {
            _edits.Add(new Edit { Start = start, End = end, Text = text, Sequence = _edits.Count, Routine = routine });
        }

        private int LineStart(int offset)
        {
            return offset == 0 ? 0 : OriginalText.LastIndexOf('\n', offset - 1) + 1;
        }

        private string IndentOf(int offset)
        {
            return OriginalText.Substring(LineStart(offset), offset - LineStart(offset));
        }

        public void ReplaceElement(RapidDomElement newElement, RapidDomElement oldElement)
        {
            string indent = IndentOf(oldElement.StartOffset);
            Add(oldElement.StartOffset, oldElement.EndOffset, () => newElement.Render(indent));
        }

        public void ReplaceElementHeader(RapidDomRoutine routine, string header)
        {
            Add(routine.StartOffset, routine.HeaderEndOffset, () => header);
        }

        /// <summary>Removes the element, with its line when nothing else stands on it.</summary>
        public void DeleteElement(RapidDomElement element)
        {
            int start = element.StartOffset;
            int end = element.EndOffset;
            int lineStart = LineStart(start);
            int nl = OriginalText.IndexOf('\n', end);
            int lineEnd = nl < 0 ? OriginalText.Length : nl + 1;
            string rest = OriginalText.Substring(end, lineEnd - end).Trim();
            if (OriginalText.Substring(lineStart, start - lineStart).Trim().Length == 0 && (rest.Length == 0 || rest.StartsWith("!")))
            {
                start = lineStart;
                end = lineEnd;
            }
            Add(start, end, () => string.Empty);
        }

        public void InsertElementBefore(RapidDomElement newElement, RapidDomElement oldElement)
        {
            string indent = IndentOf(oldElement.StartOffset);
            int at = LineStart(oldElement.StartOffset);
            Add(at, at, () => indent + newElement.Render(indent) + "\n");
        }

        public void InsertElementLast<T>(T element, RapidDomCollection<T> collection) where T : RapidDomElement
        {
            string indent = collection.Indent;
            string before = element is RapidDomRoutine ? "\n" : string.Empty;
            Add(collection.InsertOffset, collection.InsertOffset, () => before + indent + element.Render(indent) + "\n", element is RapidDomRoutine);
        }

        /// <summary>The original text with the edits, in text order (data before routines at one offset); an edit inside an earlier one is dropped.</summary>
        public string Apply()
        {
            var text = new System.Text.StringBuilder();
            int pos = 0;
            foreach (var edit in _edits.OrderBy(e => e.Start).ThenBy(e => e.End > e.Start ? 1 : 0).ThenBy(e => e.Routine).ThenBy(e => e.Sequence))
            {
                if (edit.Start < pos)
                    continue;
                text.Append(OriginalText, pos, edit.Start - pos).Append(edit.Text());
                pos = edit.End;
            }
            text.Append(OriginalText, pos, OriginalText.Length - pos);
            string newLine = OriginalText.Contains("\r\n") ? "\r\n" : "\n";
            return newLine == "\n" ? text.ToString() : text.ToString().Replace("\r\n", "\n").Replace("\n", newLine);
        }

        /// <summary>A change of the document to the new text; null when the document no longer holds the original text.</summary>
        public static ITextChange CreateTextChange(ICodeDocument document, string originalText, string newText)
        {
            if (document.CurrentSnapshot.Text != originalText)
                return null;
            return new TextChange { Document = document, Text = newText };
        }
    }
}

namespace RobotStudio.Services.Rapid.Language
{
    public static class RapidDocumentExtensions
    {
        private static readonly Regex ModuleHeader = new Regex(@"^\s*MODULE\s+([A-Za-z][A-Za-z0-9_]*)", RegexOptions.IgnoreCase | RegexOptions.Multiline);

        public static string GetDocumentId(this ICodeDocument document)
        {
            return ((RapidCodeDocument)document).Id;
        }

        public static ITextSnapshot GetControllerSnapshot(this ICodeDocument document)
        {
            return ((RapidCodeDocument)document).ControllerSnapshot;
        }

        public static void SetControllerSnapshotToCurrent(this ICodeDocument document)
        {
            ((RapidCodeDocument)document).ControllerSnapshot = document.CurrentSnapshot;
        }

        public static Task<RapidParseData> WaitForCurrentParseData(this ICodeDocument document)
        {
            return Task.FromResult(((RapidCodeDocument)document).Parse());
        }

        /// <summary>The name after MODULE, or null.</summary>
        public static string GetModuleName(this ITextSnapshot snapshot)
        {
            var match = ModuleHeader.Match(snapshot.Text);
            return match.Success ? match.Groups[1].Value : null;
        }
    }
}
