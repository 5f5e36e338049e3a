// Stand-in for the back-end's document work. PDF jobs run with PDFsharp, Word jobs with the Open XML
// SDK, where a page is what lies between explicit page breaks (a renderer's pagination is not
// rebuilt). Converters and renderers are not rebuilt: a conversion answers the uploaded bytes.
using Core.ClientService.DataContract;
using Core.Model.PdfConvert;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Stubs.Server {
    public static class Documents {
        public static byte[] Read(Stream stream) {
            using (var ms = new MemoryStream()) {
                stream.CopyTo(ms);
                return ms.ToArray();
            }
        }

        /// <summary>The upload's name with a suffix, and another extension if given.</summary>
        public static string Name(string fileName, string suffix, string ext = null) {
            return Path.GetFileNameWithoutExtension(fileName) + suffix + (ext ?? Path.GetExtension(fileName));
        }

        public static bool IsDocx(string fileName) {
            return Path.GetExtension(fileName).Equals(".docx", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>A zip of the files, named after the first.</summary>
        public static FileResult Zip(params (string Name, byte[] Data)[] files) {
            var ms = new MemoryStream();

            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true)) {
                foreach (var (name, data) in files) {
                    using (var entry = zip.CreateEntry(name).Open()) {
                        entry.Write(data);
                    }
                }
            }

            ms.Position = 0;
            return new FileResult { Stream = ms, StreamLength = ms.Length, TgtFileName = files[0].Name };
        }

        /// <summary>A zip holding the file as "Tgt" plus its extension, named tgtFileName.</summary>
        public static FileResult ZipAsTgt(string tgtFileName, byte[] data) {
            var result = Zip(("Tgt" + Path.GetExtension(tgtFileName), data));
            result.TgtFileName = tgtFileName;
            return result;
        }

        /// <summary>A PDF of the listed pages (1-based), in list order.</summary>
        public static byte[] PdfPages(byte[] pdf, IEnumerable<int> pageNums) {
            var src = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import);
            var doc = new PdfDocument();

            foreach (var n in pageNums) {
                doc.AddPage(src.Pages[n - 1]);
            }

            return Save(doc);
        }

        public static byte[] MergePdf(IEnumerable<byte[]> pdfs) {
            var doc = new PdfDocument();

            foreach (var pdf in pdfs) {
                foreach (var page in PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import).Pages) {
                    doc.AddPage(page);
                }
            }

            return Save(doc);
        }

        /// <summary>Turns each listed page clockwise by its angle.</summary>
        public static byte[] RotatePdf(byte[] pdf, List<PdfPageRotate> rotateList) {
            var doc = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Modify);

            foreach (var rotate in rotateList) {
                var page = doc.Pages[rotate.PageNum - 1];
                page.Rotate = ((page.Rotate + rotate.Angle) % 360 + 360) % 360;
            }

            return Save(doc);
        }

        public static byte[] EncryptPdf(byte[] pdf, string openPwd, string modifyPwd) {
            var doc = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Modify);
            doc.SecuritySettings.UserPassword = openPwd;
            doc.SecuritySettings.OwnerPassword = modifyPwd;

            return Save(doc);
        }

        /// <summary>
        /// Opens with the modify password, which PDFsharp needs to change a document, and saves
        /// without protection. A wrong password throws.
        /// </summary>
        public static byte[] DecryptPdf(byte[] pdf, string modifyPwd) {
            var doc = PdfReader.Open(new MemoryStream(pdf), modifyPwd, PdfDocumentOpenMode.Modify);
            doc.SecurityHandler.SetEncryptionToNoneAndResetPasswords();

            return Save(doc);
        }

        public static int WordPageCount(byte[] docx) {
            using (var doc = WordprocessingDocument.Open(new MemoryStream(docx), false)) {
                return PageBreaks(doc.MainDocumentPart.Document.Body).Count() + 1;
            }
        }

        /// <summary>
        /// The document's pages from (0-based) up to, not including, to: the body's elements that
        /// lie on them, without the page breaks before from and from the last page on.
        /// </summary>
        public static byte[] WordPages(byte[] docx, int from, int to) {
            return EditWord(docx, body => {
                var page = 0;

                foreach (var element in body.ChildElements.ToList()) {
                    var first = page;

                    foreach (var pageBreak in PageBreaks(element).ToList()) {
                        if (page < from || page >= to - 1) {
                            pageBreak.Remove();
                        }

                        ++page;
                    }

                    if ((page < from || first >= to) && element is not SectionProperties) {
                        element.Remove();
                    }
                }
            });
        }

        /// <summary>Appends each following document's body to the first's, each on a new page.</summary>
        public static byte[] MergeWord(List<byte[]> docxs) {
            return EditWord(docxs[0], body => {
                var end = body.GetFirstChild<SectionProperties>();

                foreach (var docx in docxs.Skip(1)) {
                    using (var other = WordprocessingDocument.Open(new MemoryStream(docx), false)) {
                        body.InsertBefore(new Paragraph(new Run(new Break { Type = BreakValues.Page })), end);

                        foreach (var element in other.MainDocumentPart.Document.Body.ChildElements.Where(e => e is not SectionProperties)) {
                            body.InsertBefore(element.CloneNode(true), end);
                        }
                    }
                }
            });
        }

        private static byte[] EditWord(byte[] docx, Action<Body> edit) {
            var ms = new MemoryStream();
            ms.Write(docx);

            using (var doc = WordprocessingDocument.Open(ms, true)) {
                edit(doc.MainDocumentPart.Document.Body);
            }

            return ms.ToArray();
        }

        private static IEnumerable<Break> PageBreaks(DocumentFormat.OpenXml.OpenXmlElement element) {
            return element.Descendants<Break>().Where(b => b.Type != null && b.Type.Value == BreakValues.Page);
        }

        private static byte[] Save(PdfDocument doc) {
            using (var ms = new MemoryStream()) {
                doc.Save(ms, false);
                return ms.ToArray();
            }
        }
    }
}
