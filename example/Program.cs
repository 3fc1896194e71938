/*
 * Builds one EPUB from the command line through the static EpubHelper calls. Arguments come in a
 * fixed order: mode, output path, title, author, then the input files. The settings are passed
 * first and then one build runs. Exit code 2 means bad arguments, 1 means a build threw or
 * returned false, and 0 means a book was written and its full path was printed.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;

namespace EpubSharpHelper.Example
{
    public class Program
    {
        /// <summary>
        /// Builds one book from the files given, in the mode given: images, text or append.
        /// </summary>
        public static int Main(string[] args)
        {
            // At least five arguments are needed so that one input file follows the author: "text
            // b.epub T A a.txt" has five and passes.
            if (args.Length < 5 || Array.IndexOf(new[] { "images", "text", "append" }, args[0]) < 0)
            {
                Console.WriteLine("usage: dotnet run --project example -- <images|text|append> <book.epub> <title> <author> <file>...");
                return 2;
            }

            EpubHelper.InitParameter(new EpubParameter { ExportFileName = args[1], Title = args[2], Author = args[3] });
            // With six arguments, GetRange(4, 2) takes the last two as input files.
            List<string> files = new List<string>(args).GetRange(4, args.Length - 4);
            bool written;

            try
            {
                if (args[0] == "images")
                {
                    EpubHelper.SetProcessProgressCallBack((pos, page) =>
                    {
                        Console.WriteLine("progress: {0}, {1}", pos, page);
                        return true;
                    });
                    written = EpubHelper.CreateEpubFromImages(files, ImageFormat.Jpeg);
                }
                else if (args[0] == "text")
                {
                    written = EpubHelper.CreateEpubFromText(files);
                }
                else
                {
                    EpubHelper.InitSingleEpub();
                    foreach (string file in files)
                        EpubHelper.GenerateEpubFromFile(file);
                    written = EpubHelper.GenerateEpub();
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                // Only one level of inner exception is printed.
                if (ex.InnerException != null)
                    Console.Error.WriteLine(ex.InnerException.Message);
                return 1;
            }

            if (!written)
            {
                Console.WriteLine("the call returned false: no book was written");
                return 1;
            }

            // The path is resolved against the current directory, so a relative args[1] is printed
            // in full.
            Console.WriteLine(Path.GetFullPath(args[1]));
            return 0;
        }
    }
}
