// Stand-in for the EPUB-writing library that EpubHelper was written against, which no package
// registry serves. It holds only the members EpubHelper calls, written from those calls, and
// Generate writes a real EPUB 2 file.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security;
using System.Text;

namespace Epub
{
    public class Document
    {
        private readonly string identifier = "urn:uuid:" + Guid.NewGuid();
        private readonly StringBuilder metadata = new StringBuilder();
        private readonly List<KeyValuePair<string, byte[]>> files = new List<KeyValuePair<string, byte[]>>();
        private readonly List<NavPoint> navPoints = new List<NavPoint>();

        public void AddAuthor(string author)
        {
            AddMetadata("creator", author);
        }

        public void AddTitle(string title)
        {
            AddMetadata("title", title);
        }

        public void AddLanguage(string language)
        {
            AddMetadata("language", language);
        }

        public void AddStylesheetData(string name, string content)
        {
            AddFile(name, Encoding.UTF8.GetBytes(content));
        }

        public void AddXhtmlData(string name, string content)
        {
            AddFile(name, Encoding.UTF8.GetBytes(content));
        }

        public void AddImageData(string name, byte[] data)
        {
            AddFile(name, data);
        }

        public NavPoint AddNavPoint(string label, string content, int playOrder)
        {
            NavPoint point = new NavPoint { Label = label, Content = content, PlayOrder = playOrder };
            navPoints.Add(point);
            return point;
        }

        /// <summary>
        /// Writes the book to path as a zip, replacing any file there: mimetype first and stored,
        /// then the container, the OPF, the NCX and every added file under OEBPS/.
        /// </summary>
        public void Generate(string path)
        {
            StringBuilder manifest = new StringBuilder("<item id=\"ncx\" href=\"toc.ncx\" media-type=\"application/x-dtbncx+xml\"/>\n");
            StringBuilder spine = new StringBuilder();
            for (int i = 0; i < files.Count; i++)
            {
                string mediaType = MediaType(files[i].Key);
                manifest.AppendFormat("<item id=\"item{0}\" href=\"{1}\" media-type=\"{2}\"/>\n", i, Escape(files[i].Key), mediaType);
                if (mediaType == "application/xhtml+xml")
                    spine.AppendFormat("<itemref idref=\"item{0}\"/>\n", i);
            }

            StringBuilder navMap = new StringBuilder();
            foreach (NavPoint point in navPoints)
            {
                navMap.AppendFormat("<navPoint id=\"nav{0}\" playOrder=\"{0}\"><navLabel><text>{1}</text></navLabel><content src=\"{2}\"/></navPoint>\n",
                    point.PlayOrder, Escape(point.Label), Escape(point.Content));
            }

            using (ZipArchive zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
            {
                Write(zip, "mimetype", Encoding.ASCII.GetBytes("application/epub+zip"), CompressionLevel.NoCompression);
                Write(zip, "META-INF/container.xml", Encoding.UTF8.GetBytes(
                    "<?xml version=\"1.0\"?>\n<container version=\"1.0\" xmlns=\"urn:oasis:names:tc:opendocument:xmlns:container\">\n" +
                    "<rootfiles><rootfile full-path=\"OEBPS/content.opf\" media-type=\"application/oebps-package+xml\"/></rootfiles>\n</container>\n"),
                    CompressionLevel.Optimal);
                Write(zip, "OEBPS/content.opf", Encoding.UTF8.GetBytes(
                    "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<package xmlns=\"http://www.idpf.org/2007/opf\" version=\"2.0\" unique-identifier=\"BookId\">\n" +
                    "<metadata xmlns:dc=\"http://purl.org/dc/elements/1.1/\">\n<dc:identifier id=\"BookId\">" + identifier + "</dc:identifier>\n" + metadata +
                    "</metadata>\n<manifest>\n" + manifest + "</manifest>\n<spine toc=\"ncx\">\n" + spine + "</spine>\n</package>\n"),
                    CompressionLevel.Optimal);
                Write(zip, "OEBPS/toc.ncx", Encoding.UTF8.GetBytes(
                    "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<ncx xmlns=\"http://www.daisy.org/z3986/2005/ncx/\" version=\"2005-1\">\n" +
                    "<head><meta name=\"dtb:uid\" content=\"" + identifier + "\"/></head>\n<docTitle><text></text></docTitle>\n<navMap>\n" + navMap + "</navMap>\n</ncx>\n"),
                    CompressionLevel.Optimal);
                foreach (KeyValuePair<string, byte[]> file in files)
                    Write(zip, "OEBPS/" + file.Key, file.Value, CompressionLevel.Optimal);
            }
        }

        private void AddFile(string name, byte[] data)
        {
            files.Add(new KeyValuePair<string, byte[]>(name, data));
        }

        private void AddMetadata(string element, string value)
        {
            metadata.AppendFormat("<dc:{0}>{1}</dc:{0}>\n", element, Escape(value));
        }

        private static string Escape(string value)
        {
            return SecurityElement.Escape(value);
        }

        private static string MediaType(string name)
        {
            string extension = Path.GetExtension(name).TrimStart('.').ToLowerInvariant();
            switch (extension)
            {
                case "css": return "text/css";
                case "html": case "htm": case "xhtml": return "application/xhtml+xml";
                case "jpg": return "image/jpeg";
                default: return "image/" + extension;
            }
        }

        private static void Write(ZipArchive zip, string name, byte[] data, CompressionLevel level)
        {
            using (Stream stream = zip.CreateEntry(name, level).Open())
                stream.Write(data, 0, data.Length);
        }
    }
}
