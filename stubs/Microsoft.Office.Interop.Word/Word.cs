// Stand-in for Microsoft Word's interop assembly (Microsoft.Office.Interop.Word), which no
// registry here serves and which needs Word itself to run. It holds only the members that
// CreateDocument's region "Word interop" names, as interfaces like Word's own; nothing here
// talks to Word, and no job of the library calls it.
namespace Microsoft.Office.Interop.Word
{
    public interface XMLNode
    {
        /// <summary>
        /// Read-only in this stub; Word's own XMLNode.Text can also be set.
        /// </summary>
        string Text { get; }
    }

    public interface Application
    {
        void Quit(ref object saveChanges, ref object missing1, ref object missing2);
    }

    public interface Document
    {
        void Close(ref object saveChanges, ref object missing1, ref object missing2);
    }
}
