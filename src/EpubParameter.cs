/*
 * Holds the metadata and output path that EpubHelper reads for every book; Author and Title
 * default to empty, Language to "en", and ExportFileName to null.
 */
namespace EpubSharpHelper
{
    public class EpubParameter
    {
        public string Author { get { return author; } set { author = value; } }
        public string Title { get { return title; } set { title = value; } }
        public string Language { get { return language; } set { language = value; } }
        private string exportFileName;
        public string ExportFileName { get { return exportFileName; } set { exportFileName = value; } }

        private string author="";
        private string title="";
        private string language="en";
    }
}
