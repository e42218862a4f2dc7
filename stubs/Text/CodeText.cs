// Stand-in for the code editor's text library (ActiproSoftware.Text, which no registry serves):
// the document, snapshot, text-change and parse-node interfaces with the members the sync
// library calls.
using System.Collections.Generic;

namespace ActiproSoftware.Text
{
    /// <summary>One state of a document's text.</summary>
    public interface ITextSnapshot
    {
        string Text { get; }
    }

    public interface ITextChange
    {
        void Apply();
    }

    public interface ICodeDocument
    {
        ITextSnapshot CurrentSnapshot { get; }
        bool IsModified { get; set; }
        IDictionary<string, object> Properties { get; }

        void SetText(string text);
    }
}

namespace ActiproSoftware.Text.Parsing
{
    /// <summary>A node of a parse tree.</summary>
    public interface IAstNode
    {
    }
}
