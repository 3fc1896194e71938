// Stand-in for the EPUB-writing library that EpubHelper was written against, which no package
// registry serves: one entry of the book's table of contents, as Document.AddNavPoint makes it.
namespace Epub
{
    public class NavPoint
    {
        internal string Label;
        internal string Content;
        internal int PlayOrder;
    }
}
