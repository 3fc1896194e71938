/*
 * Drives the static EpubHelper end to end with xUnit. Each test points the export file into its
 * own temp folder through Book, writes text or PNG inputs there and runs a build. It then opens
 * the written zip and checks the page, stylesheet and OPF entries. EpubHelper keeps its parameters
 * and progress callback in static state, so test parallelization is turned off for the whole
 * assembly.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using EpubSharpHelper;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EpubSharpHelper.Tests
{
    public class EpubHelperTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own GUID-named folder,
        /// and Dispose deletes it along with every file in it.
        /// </summary>
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private string Book(string name)
        {
            // The ampersand in the title lets a test check that metadata is XML-escaped. The path
            // is read back from CurrentEpubParameter, which the build writes to.
            EpubHelper.InitParameter(new EpubParameter { Author = "Ann Lee", Title = "Notes & Scans", ExportFileName = Path.Combine(folder, name) });
            return EpubHelper.CurrentEpubParameter.ExportFileName;
        }

        private string WriteText(string name, string text)
        {
            string path = Path.Combine(folder, name);
            File.WriteAllText(path, text);
            return path;
        }

        private string MakeImage(string name, int width, int height)
        {
            string path = Path.Combine(folder, name);
            using (Bitmap bitmap = new Bitmap(width, height))
                bitmap.Save(path, ImageFormat.Png);
            return path;
        }

        private static string Entry(ZipArchive zip, string name)
        {
            // GetEntry gives null for an absent entry, so a missing entry fails the test with an
            // exception rather than an assertion.
            using (StreamReader reader = new StreamReader(zip.GetEntry(name).Open()))
                return reader.ReadToEnd();
        }

        [Fact]
        public void TextFilesBecomeOnePageEach()
        {
            string book = Book("text.epub");
            // Language is set on the parameter object that Book has just installed, so this must
            // come after Book.
            EpubHelper.CurrentEpubParameter.Language = "fr";
            List<string> texts = new List<string> { WriteText("a.txt", "Q&A <one>\ntwo"), WriteText("b.txt", "three\nfour") };

            Assert.True(EpubHelper.CreateEpubFromText(texts));

            using (ZipArchive zip = ZipFile.OpenRead(book))
            {
                string page = Entry(zip, "OEBPS/page1.html");
                // In the first file, the ampersand and angle brackets are escaped and its newline
                // becomes <br/>. Only the later file's div carries class page.
                Assert.Contains("<div>Q&amp;A &lt;one&gt;<br/>two</div>", page);
                Assert.Contains("<div class=\"page\">three<br/>four</div>", page);
                Assert.Contains("page-break-before", Entry(zip, "OEBPS/style.css"));
                string opf = Entry(zip, "OEBPS/content.opf");
                Assert.Contains("<dc:title>Notes &amp; Scans</dc:title>", opf);
                Assert.Contains("<dc:creator>Ann Lee</dc:creator>", opf);
                Assert.Contains("<dc:language>fr</dc:language>", opf);
            }
        }

        [Fact]
        public void ImagesAreReencodedWithProgressAndASecondRunSucceeds()
        {
            string book = Book("images.epub");
            List<string> images = new List<string> { MakeImage("a.png", 30, 20), MakeImage("b.png", 12, 40) };
            List<string> calls = new List<string>();
            EpubHelper.SetProcessProgressCallBack((pos, page) => { calls.Add(pos + "," + page); return true; });

            Assert.True(EpubHelper.CreateEpubFromImages(images, ImageFormat.Gif));

            // With two images the callback runs once per image, first as (0,0) and then as (1,1).
            Assert.Equal(new[] { "0,0", "1,1" }, calls);
            using (ZipArchive zip = ZipFile.OpenRead(book))
            {
                // Book leaves Language unset, and the test expects the OPF to say en.
                Assert.Contains("<dc:language>en</dc:language>", Entry(zip, "OEBPS/content.opf"));
                string page = Entry(zip, "OEBPS/page1.html");
                // The entry keeps the .png name although GIF was asked for, so the loop below
                // checks the bytes rather than the name.
                Assert.Contains("<div><img src=\"a_1.png\" alt=\"\"/></div>", page);
                Assert.Contains("<div class=\"page\"><img src=\"b_1.png\" alt=\"\"/></div>", page);
                foreach (string name in new[] { "a", "b" })
                {
                    using (Image source = Image.FromFile(Path.Combine(folder, name + ".png")))
                    using (MemoryStream stream = new MemoryStream())
                    {
                        zip.GetEntry("OEBPS/" + name + "_1.png").Open().CopyTo(stream);
                        // A GIF ends with its trailer byte, 0x3B, and nothing after it.
                        Assert.Equal(0x3B, stream.ToArray()[^1]);
                        using (Image stored = Image.FromStream(stream))
                        {
                            Assert.Equal(ImageFormat.Gif, stored.RawFormat);
                            // Re-encoding must keep the pixel size: 30 by 20 for a and 12 by 40
                            // for b.
                            Assert.Equal(source.Size, stored.Size);
                        }
                    }
                }
            }

            // A second build with the same static helper and the same export path must also
            // succeed.
            Assert.True(EpubHelper.CreateEpubFromImages(images, ImageFormat.Jpeg));
        }

        [Fact]
        public void FilesAppendedOneAtATimeSkipTheMissingOne()
        {
            string book = Book("append.epub");

            EpubHelper.InitSingleEpub();
            Assert.True(EpubHelper.GenerateEpubFromFile(WriteText("a.txt", "first")));
            // A missing input still gives true, and the page checked below holds only the two
            // existing texts.
            Assert.True(EpubHelper.GenerateEpubFromFile(Path.Combine(folder, "missing.txt")));
            Assert.True(EpubHelper.GenerateEpubFromFile(WriteText("b.txt", "second")));
            Assert.True(EpubHelper.GenerateEpub());

            using (ZipArchive zip = ZipFile.OpenRead(book))
            {
                string page = Entry(zip, "OEBPS/page1.html");
                // Consecutive page divs are joined with Environment.NewLine.
                Assert.Contains("first</div>" + Environment.NewLine + "<div class=\"page\">second</div>", page);
            }
        }

        [Fact]
        public void StopProcessCancelsTheRunningBuildOnly()
        {
            string book = Book("stopped.epub");
            // StopProcess is called from inside the progress callback, which cancels the build
            // while it is in progress.
            EpubHelper.SetProcessProgressCallBack((pos, page) => { EpubHelper.StopProcess(); return true; });
            Assert.False(EpubHelper.CreateEpubFromImages(new List<string> { MakeImage("a.png", 8, 8) }, ImageFormat.Jpeg));
            Assert.False(File.Exists(book));

            EpubHelper.InitSingleEpub();
            EpubHelper.GenerateEpubFromFile(WriteText("a.txt", "first"));
            // A stop between adding files and GenerateEpub also makes GenerateEpub return false
            // and write nothing.
            EpubHelper.StopProcess();
            Assert.False(EpubHelper.GenerateEpub());
            Assert.False(File.Exists(book));

            // A stop does not carry over: the next build writes the book.
            Assert.True(EpubHelper.CreateEpubFromText(new List<string> { WriteText("b.txt", "second") }));
            Assert.True(File.Exists(book));
        }

        [Fact]
        public void AMissingImageThrowsAndWritesNoBook()
        {
            string book = Book("error.epub");
            EpubHelper.SetProcessProgressCallBack((pos, page) => true);

            // Assert.Throws matches the exact type, so the helper must throw a plain Exception and
            // not a subclass of it.
            Exception ex = Assert.Throws<Exception>(() => EpubHelper.CreateEpubFromImages(new List<string> { Path.Combine(folder, "missing.png") }, ImageFormat.Jpeg));

            Assert.StartsWith("CreateEpubFromImages Error", ex.Message);
            Assert.False(File.Exists(book));
        }
    }
}
