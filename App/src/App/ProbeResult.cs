/*
 * Holds one probe outcome (source kind, found flag, path, title and not-found note) and builds a
 * display title that adds a suffix when nothing was found.
 */
using Resources;
namespace App
{
    public sealed class ProbeResult
    {
        public SourceKind Kind;
        public bool Found;
        public string Path = Messages.c();
        public string NotFoundNote = Messages.c();
        public string GetDisplayTitle()
        {
            return Found ? Title : (Title + Messages.rn());
        }
        public string Title = Messages.c();
    }
}
