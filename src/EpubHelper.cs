/*
 * Builds EPUB books with the Epub library. Each build fills a Document with author, title and
 * language from CurrentEpubParameter, and adds a stylesheet and a page template read from embedded
 * resources. It then adds one XHTML page, with the template's %%CONTENT%% placeholder replaced by
 * one div per input item, and writes the book to ExportFileName. CreateEpubFromImages and
 * CreateEpubFromText do all of this in one call, while InitSingleEpub, then GenerateEpubFromFile
 * per text file, then GenerateEpub do it in steps through the shared static epub, divString and
 * page_template fields. StopProcess sets the static IsCancelProcess flag, which the builds check
 * between steps.
 */
using Epub;
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Drawing;
using System.Reflection;
using System.Resources;

namespace EpubSharpHelper
{
    public class EpubHelper
    {
        //进程回调
        public delegate bool ProgressCallBack(int Pos, int Page);
        /// <summary>
        /// Static, so a StopProcess call affects whichever build is running; the two one-call
        /// methods and GenerateEpubFromFile reset it to false when they start.
        /// </summary>
        public static bool IsCancelProcess = false;

        /// <summary>
        /// Invoked once per image by CreateEpubFromImages, with the zero-based image index passed
        /// as both Pos and Page.
        /// </summary>
        private static ProgressCallBack progressCallBack;

        /// <summary>
        /// Read by every build when it creates the Document and when it calls Generate, so it must
        /// be filled in before a build starts.
        /// </summary>
        private static EpubParameter currentEpubParameter = new EpubParameter();
        public static EpubParameter CurrentEpubParameter
        {
            get
            {
                return currentEpubParameter;
            }
            set
            {
                currentEpubParameter = value;
            }
        }

        private static Assembly CurrentAssembly;
        private const string StyleName = "style.css";

        /// <summary>
        /// 设置进度条回调
        /// </summary>
        /// <param name="callBack"></param>
        public static void SetProcessProgressCallBack(ProgressCallBack callBack)
        {
            progressCallBack = callBack;
        }

        /// <summary>
        /// 获取资源文件内容
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        private static Stream GetResourceStream(string fileName)
        {
            //得到的命名空间的名称

            Type t = MethodInfo.GetCurrentMethod().DeclaringType;

            string Namespace = t.Namespace;

            //从资源中获取object

            Assembly assembly = Assembly.GetExecutingAssembly();

            // Manifest resource names are the namespace plus the file name, so style.css is looked
            // up as EpubSharpHelper.style.css.
            string name =Namespace+"."+fileName;

            Stream stream = assembly.GetManifestResourceStream(name);

            return stream;
        }

        private static string FileToString(string fileName)
        {
            string templateStr = string.Empty;

            Stream istream = GetResourceStream(fileName);

            byte[] inBytes = new byte[istream.Length];

            if (istream !=null)
            {
                istream.Read(inBytes,0,(int)istream .Length);
                istream.Close();

                // The whole resource is decoded as UTF-8 text.
                templateStr = Encoding.UTF8.GetString(inBytes);
            }

            return templateStr;
        }

        #region 一次性批量生成本EPUB电子书
        public static void InitParameter(EpubParameter currentEpubParameter)
        {
            CurrentEpubParameter = currentEpubParameter;
        }

        public static void StopProcess()
        {
            IsCancelProcess = true;
        }

        /// <summary>
        /// Opens every page block after the first; the first block is rewritten to a plain div by
        /// the '*' marker replace.
        /// </summary>
        private const string divTag = "<div class=\"page\">";
        /// <summary>
        /// imageList的格式为jpg,png,gif,bmp之一
        /// </summary>
        /// <param name="images"></param>
        /// <returns></returns>
        public static bool CreateEpubFromImages(List<string> images, System.Drawing.Imaging.ImageFormat extension)
        {
            // Returns true only when the book has been written, returns false on cancel, and wraps
            // any other failure in a new exception.
            bool ret = false;

            IsCancelProcess = false;

            try
            {
                Epub.Document epub = new Epub.Document();
                epub.AddAuthor(CurrentEpubParameter.Author);
                epub.AddTitle(CurrentEpubParameter.Title);
                epub.AddLanguage(CurrentEpubParameter.Language);
                epub.AddStylesheetData(StyleName, FileToString(StyleName));

                string page_template = FileToString("page.html");

                string obj_template = string.Empty;

                int currentNavPage = 1;

                string fileName = string.Format("page{0}.html", (currentNavPage));

                // All input goes into the single XHTML file page1.html, which has one navigation
                // point.
                epub.AddNavPoint("EpubBook", fileName, currentNavPage);

                if (images.Count > 0)
                {
                    string imageName = string.Empty;

                    // The leading '*' marks the first block so that it can be found after the
                    // loop: two images give "*<div class="page"><img src="a_1.jpg" .../></div>"
                    // followed by a second div with the page class.
                    string divString = "*";

                    int cur = 0;

                    string copyFile = string.Empty;

                    foreach (var file in images)
                    {
                        // A cancel returns before Generate, so no book file is written.
                        if (IsCancelProcess)
                            return false;

                        // The copy gets a "_1" suffix, e.g. scan.jpg becomes scan_1.jpg.
                        copyFile = Path.Combine(Path.GetDirectoryName(file), Path.GetFileNameWithoutExtension(file) + "_1" + Path.GetExtension(file));
                        // The image is read from the copy, which is overwritten if it already
                        // exists.
                        File.Copy(file, copyFile, true);
                        imageName = Path.GetFileName(copyFile);

                        Bitmap bitmap;

                        bitmap = new Bitmap(copyFile, true);
                        MemoryStream strm = new MemoryStream();
                        // Re-encodes the bitmap in the requested format, and the bytes are stored
                        // under the copy's file name.
                        bitmap.Save(strm, extension);

                        epub.AddImageData(imageName, strm.ToArray());
                        divString += divTag + "<img src=\"" + imageName + "\" alt=\"\"/></div>" + Environment.NewLine;

                        progressCallBack(cur, cur);
                        cur++;

                        strm.Close();
                        bitmap.Dispose();
                    }

                    // Only the first block loses the page class, becoming "<div><img src="a_1.jpg"
                    // .../></div>", while the later blocks keep class="page".
                    divString = divString.Replace("*" + divTag, "<div>");
                    obj_template = page_template.Replace("%%CONTENT%%", divString);
                }

                // With an empty list obj_template stays empty, so page1.html is added with no
                // content.
                epub.AddXhtmlData(fileName, obj_template);

                if (IsCancelProcess)
                    return false;

                epub.Generate(CurrentEpubParameter.ExportFileName);

                ret = true;
            }
            catch (Exception ex)
            {
                ret = false;

                // The original exception is kept as the inner exception.
                throw new Exception("CreateEpubFromImages Error : ", ex);
            }

            return ret;
        }

        /// <summary>
        /// 从TEXT文字生成EPUB
        /// </summary>
        /// <param name="ocrTexts"></param>
        /// <returns></returns>
        public static bool CreateEpubFromText(List<string> ocrTexts)
        {
            bool ret = false;

            IsCancelProcess = false;

            try
            {
                Epub.Document epub = new Epub.Document();
                epub.AddAuthor(CurrentEpubParameter.Author);
                epub.AddTitle(CurrentEpubParameter.Title);
                epub.AddLanguage(CurrentEpubParameter.Language);
                epub.AddStylesheetData(StyleName, FileToString(StyleName));

                string page_template = FileToString("page.html");

                string obj_template = string.Empty;

                int currentNavPage = 1;

                string fileName = string.Format("page{0}.html", (currentNavPage));

                epub.AddNavPoint("EpubBook", fileName, currentNavPage);

                if (ocrTexts.Count > 0)
                {
                    string divString = "*";

                    foreach (var ocrTextName in ocrTexts)
                    {
                        // Text is XML-escaped before line breaks become <br/>, so "a<b\nc" turns
                        // into "a&lt;b<br/>c", and each file forms one page block.
                        divString += divTag + System.Security.SecurityElement.Escape(File.ReadAllText(ocrTextName)).Replace("\n", "<br/>").Replace("\r\n", "<br/>") + "</div>" + Environment.NewLine;
                    }

                    divString = divString.Replace("*" + divTag, "<div>");
                    obj_template = page_template.Replace("%%CONTENT%%", divString);
                }

                epub.AddXhtmlData(fileName, obj_template);

                // Cancel is only checked here, after every text file has been read.
                if (IsCancelProcess)
                    return false;

                epub.Generate(CurrentEpubParameter.ExportFileName);

                ret = true;
            }
            catch (Exception ex)
            {
                ret = false;

                throw new Exception("CreateEpubFromImages Error : ", ex);
            }

            return ret;
        }
        #endregion

        #region 基于单文件的手动处理EPUB电子书类
        /// <summary>
        /// Shared by the stepwise workflow: InitSingleEpub fills these fields, GenerateEpubFromFile
        /// appends to divString, and GenerateEpub consumes them.
        /// </summary>
        public static Document epub = null;
        public static string divString = string.Empty;
        public static string page_template = string.Empty;
        public static void InitSingleEpub()
        {
            // Resetting to the marker starts a new book with no pages.
            divString = "*";

            epub = new Epub.Document();
            epub.AddAuthor(CurrentEpubParameter.Author);
            epub.AddTitle(CurrentEpubParameter.Title);
            epub.AddLanguage(CurrentEpubParameter.Language);
            epub.AddStylesheetData(StyleName, FileToString(StyleName));

            page_template = FileToString("page.html");
        }

        /// <summary>
        /// 生成EPUB电子书文件（追加式）
        /// </summary>
        /// <param name="ocrTextName"></param>
        /// <returns></returns>
        public static bool GenerateEpubFromFile(string ocrTextName)
        {
            bool ret = false;

            // Resetting here means that a StopProcess call made before this method runs no longer
            // stops GenerateEpub.
            IsCancelProcess = false;

            try
            {
                // A missing file is skipped, and the method still returns true.
                if (File.Exists(ocrTextName))
                {
                    divString += divTag + System.Security.SecurityElement.Escape(File.ReadAllText(ocrTextName)).Replace("\n", "<br/>").Replace("\r\n", "<br/>") + "</div>" + Environment.NewLine;
                }

                ret = true;
            }
            catch (Exception ex)
            {
                ret = false;

                throw new Exception("CreateEpubFromImages Error : ", ex);
            }

            return ret;
        }

        public static bool GenerateEpub()
        {
            if (IsCancelProcess)
                return false;

            bool ret = false;

            try
            {
                int currentNavPage = 1;

                string fileName = string.Format("page{0}.html", (currentNavPage));

                // Gives the first page a plain div, as in the one-call builds.
                divString = divString.Replace("*" + divTag, "<div>");
                string obj_template = page_template.Replace("%%CONTENT%%", divString);

                // The navigation point and the page are only added here, so every text file must
                // already be appended before this call.
                epub.AddNavPoint("EpubBook", fileName, currentNavPage);
                epub.AddXhtmlData(fileName, obj_template);

                if (IsCancelProcess)
                    return false;

                // Writes to the ExportFileName current at this call, which can differ from the
                // parameters used in InitSingleEpub.
                epub.Generate(CurrentEpubParameter.ExportFileName);

                ret = true;
            }
            catch (Exception ex)
            {
                ret = false;

                throw new Exception("CreateEpubFromImages Error : ", ex);
            }

            return ret;
        }
        #endregion
    }
}
