/*
 * Runs each ClientManager job against a StubClientService hosted in this process by StubServer, on
 * one loopback port for gRPC and one for the HTTP sign-in. Each test gets its own service, ports
 * and temporary root from the field initializers; InitializeAsync starts the host, and
 * DisposeAsync closes ClientManager, stops the host and deletes the root. Most tests log in
 * through LoginAsync, whose passwords follow the stub's user table (name plus "-pwd"). Sources are
 * made with MakePdf and MakeDocx, and results are told apart by page widths for PDFs and by page
 * breaks and text for Word files, since the stub echoes converted files unchanged. Step callbacks
 * are gathered in lists and checked with AssertEnds.
 */
using Core.ClientService.Client;
using Core.ClientService.DataContract;
using Core.Model;
using Core.Model.PdfConvert;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.AspNetCore.Builder;
using NetRpc.Grpc;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Stubs.Server;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;
using LanguageType = Core.Model.LanguageType;

namespace Core.ClientService.Client.Tests {
    /// <summary>
    /// Each job through ClientManager, against the stand-in server started for each test in this
    /// process on free loopback ports. ClientManager is static: the tests of one class run one at a time.
    /// </summary>
    public class ClientManagerTests : IAsyncLifetime {
        /// <summary>
        /// The test reads this service's FileLib and MemoryLib directly to see what the server
        /// kept.
        /// </summary>
        private readonly StubClientService _service = new();
        private readonly int _rpcPort = FreePort();
        private readonly int _webPort = FreePort();
        /// <summary>
        /// Every folder a test makes, including ClientManager's temporary folder, lies under this
        /// root, so DisposeAsync can remove them all with one recursive delete.
        /// </summary>
        private readonly string _root = Directory.CreateTempSubdirectory("client-tests").FullName;
        private WebApplication _app;

        /// <summary>
        /// Runs before each test, so every test has its own running host on its own ports.
        /// </summary>
        public async Task InitializeAsync() {
            _app = await StubServer.StartAsync(_rpcPort, _webPort, _service);
        }

        public async Task DisposeAsync() {
            // ClientManager is static, so it is closed before the host stops; the next test then
            // starts again from Init.
            ClientManager.Close();
            await _app.StopAsync();
            Directory.Delete(_root, true);
        }

        [Fact]
        public async Task Connect_RaisesConnected_AndThrowsWhereNothingListens() {
            // Counts Connected events: the one ConnectAsync inside LoginAsync should raise exactly
            // one.
            var connected = 0;
            ClientManager.Connected += (sender, e) => connected++;
            await LoginAsync("plain");

            Assert.Equal(1, connected);
            // FreePort returns a port it has just released, so nothing listens there and
            // ConnectAsync must fail.
            ClientManager.Init("127.0.0.1", FreePort(), NewDir());
            await Assert.ThrowsAnyAsync<Exception>(ClientManager.ConnectAsync);
            ClientManager.Close();
        }

        [Fact]
        public async Task Login_ByUserType() {
            // plain needs nothing but the password; hardware passes because ClientManager sends a
            // machine code, which the stub requires for the Hardware flag.
            Assert.Equal("plain", (await LoginAsync("plain")).UserName);
            Assert.Equal("hardware", (await LoginAsync("hardware")).UserName);
            // The dongle fails, and the machine code alone logs in.
            Assert.Equal("dongle-hardware", (await LoginAsync("dongle-hardware")).UserName);
            // The dongle alone: its failure ends the login.
            var dongle = await Assert.ThrowsAsync<InvalidOperationException>(() => LoginAsync("dongle"));
            // The message of the failed dongle step must name the dongle.
            Assert.Contains("dongle", dongle.Message);
            // The stub throws UnauthorizedAccessException on a wrong password, and the test
            // expects that same type to reach the caller.
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => ClientManager.LoginAsync("plain", "wrong", LoginApp.Client));
        }

        [Fact]
        public async Task AccountLoginedOnOtherPlace_IsRaised() {
            await LoginAsync("plain");
            var raised = false;
            ClientManager.AccountLoginedOnOtherPlace += (sender, e) => raised = true;

            // A second client, separate from ClientManager, logs the same user in on a new
            // session.
            using (var other = NetRpcManager.CreateClientProxy<IClientService>("127.0.0.1", _rpcPort, 60000, 60000)) {
                var userType = await other.Proxy.GetUserType("plain");
                // The stub finds the session by the "sid" header; without it, LoginAsync sees no
                // session and refuses.
                other.Context.DefaultHeader.CopyFrom(new Dictionary<string, object> { { "sid", userType.SessionId } });
                // This login marks every session of "plain" that is already logged in, including
                // ClientManager's, as logged in elsewhere.
                await other.Proxy.LoginAsync("plain", "plain-pwd", LoginApp.Client, DomainType.Normal, null, null, null);
            }

            // ClientManager's next call reaches the stub's GetSession, which throws for the marked
            // session; the event must have been raised as well.
            await Assert.ThrowsAsync<UserLoginedOnOtherPlaceException>(() => ClientManager.Proxy.HeartbeatAsync());
            Assert.True(raised);
        }

        [Fact]
        public async Task MergeTranslateFile_TranslatesPartsAndMerges() {
            await LoginAsync("plain");
            var tgtDir = NewDir();
            var steps = new List<StepInfo<CS_MergeTranslateStep>>();
            var parts = new List<string>();
            var count = 0;

            // Four pages split by 2: the stub counts (4 + 2 - 1) / 2 = 2 parts, pages 0 to 1 and 2
            // to 3.
            var merged = await ClientManager.MergeTranslateFileAsync(Guid.NewGuid(), false, MakeDocx("book.docx", 4), tgtDir, TgtFileTypeForPdfOrImage.Word, LanguageType.English, LanguageType.Chinese, splitPages: 2, cb: steps.Add, splitCount: c => count = c, splitFileTranslated: parts.Add);

            Assert.Equal(2, count);
            // Each part keeps the break inside its own two pages and loses the break that ends
            // them.
            Assert.Equal(new[] { "Page 1Page 2", "Page 3Page 4" }, parts.Select(p => ReadDocx(p).Text));
            // One break in each part plus the page break MergeWord puts between them gives 3
            // breaks, so 4 pages.
            Assert.Equal((4, "Page 1Page 2Page 3Page 4"), ReadDocx(merged));
            // The stub names the merged file after the source plus "_" and the target language.
            Assert.Equal(Path.Combine(tgtDir, "book_Chinese.docx"), merged);
            // A step for the part with Index 1 carries that part's own translate step as Inner.
            Assert.Contains(steps, s => s.Step == CS_MergeTranslateStep.TranslateSplitFile && s.Index == 1 && s.Inner is StepInfo<CS_TranslateStep>);
            AssertEnds(steps, CS_MergeTranslateStep.DonwloadMergedFile);

            // One part of another format: no merge.
            var txt = Path.Combine(NewDir(), "note.txt");
            File.WriteAllText(txt, "hello");
            // A .txt file counts as one page, so it forms a single part.
            var single = await ClientManager.MergeTranslateFileAsync(Guid.NewGuid(), false, txt, tgtDir, TgtFileTypeForPdfOrImage.Word, LanguageType.English, LanguageType.Chinese, splitPages: 2, splitCount: c => count = c);

            Assert.Equal(1, count);
            // With one part, the result is that part, named with the language and its 1-based
            // index, and holding the upload unchanged.
            Assert.Equal("note_Chinese_1.txt", Path.GetFileName(single));
            Assert.Equal("hello", File.ReadAllText(single));
        }

        [Fact]
        public async Task TranslateFileByFileLibId_NeverOverwrites() {
            await LoginAsync("plain");
            // Pre-translation stores the upload in the file library, so that exactly one id exists
            // for Single to read.
            await ClientManager.MergeTranslateFileAsync(Guid.NewGuid(), false, MakeDocx("library.docx", 1), NewDir(), TgtFileTypeForPdfOrImage.Word, LanguageType.English, LanguageType.Chinese);
            var id = _service.FileLib.Keys.Single();
            var tgtDir = NewDir();
            var steps = new List<StepInfo<CS_TranslateStep>>();

            // Both translations write the same name into the same folder.
            var first = await ClientManager.TranslateFileByFileLibId(Guid.NewGuid(), id, tgtDir, false, null, false, TranslateMode.Normal, steps.Add);
            var second = await ClientManager.TranslateFileByFileLibId(Guid.NewGuid(), id, tgtDir, false, null, false, TranslateMode.Normal);

            Assert.Equal(Path.Combine(tgtDir, "library_translated.docx"), first);
            // The second result gets "(1)" before the extension rather than replacing the first.
            Assert.Equal(Path.Combine(tgtDir, "library_translated(1).docx"), second);
            // The stub's translated file is the stored upload itself, so the text is unchanged.
            Assert.Equal("Page 1", ReadDocx(second).Text);
            AssertEnds(steps, CS_TranslateStep.CopyFile);
        }

        [Fact]
        public async Task ImportMemoryLib_KeepsTheUpload() {
            await LoginAsync("plain");
            var src = Path.Combine(NewDir(), "memory.tmx");
            File.WriteAllText(src, "<tmx/>");

            // Any id works here; the stub keys the upload by the id it is given.
            await ClientManager.ImportMemoryLibAsync(Guid.NewGuid(), 42, src);

            Assert.Equal("memory.tmx", _service.MemoryLib[42].Name);
            Assert.Equal(File.ReadAllBytes(src), _service.MemoryLib[42].Data);
        }

        [Fact]
        public async Task PdfConvert() {
            // One page of width 300; the stub answers the uploaded bytes, so the output must equal
            // the source.
            var src = MakePdf("scan.pdf", 300);
            var dir = await RunPdfJobAsync((tgtDir, cb) => ClientManager.PdfConvertAsync(Guid.NewGuid(), src, tgtDir, LanguageType.English, PdfConvertType.Word, PdfConvertMode.Normal, PdfFixSettings.None, 4096, cb));
            // PdfConvertType.Word is expected to give the .docx extension from the stub's
            // extension table.
            Assert.Equal(File.ReadAllBytes(src), File.ReadAllBytes(Path.Combine(dir, "scan.docx")));
        }

        [Fact]
        public async Task ToPdf() {
            var src = MakeDocx("letter.docx", 1);
            var dir = await RunPdfJobAsync((tgtDir, cb) => ClientManager.ToPdfAsync(Guid.NewGuid(), src, tgtDir, cb));
            // The stub only renames the upload to .pdf, so the test checks that the file exists
            // and nothing more.
            Assert.True(File.Exists(Path.Combine(dir, "letter.pdf")));
        }

        [Fact]
        public async Task PdfToImagePdf() {
            var src = MakePdf("text.pdf", 300);
            var dir = await RunPdfJobAsync((tgtDir, cb) => ClientManager.PdfToImagePdfAsync(Guid.NewGuid(), src, tgtDir, cb));
            // The stub echoes the PDF, so the single page of width 300 comes back.
            Assert.Equal(new double[] { 300 }, PdfWidths(Path.Combine(dir, "text_image.pdf")));
        }

        [Fact]
        public async Task ExtractPdfPages_InListOrder() {
            var src = MakePdf("three.pdf", 100, 200, 300);
            // Pages 3 then 1 give widths 300 then 100, which shows list order, not page order.
            var dir = await RunPdfJobAsync((tgtDir, cb) => ClientManager.ExtractPdfPagesAsync(Guid.NewGuid(), src, tgtDir, new List<int> { 3, 1 }, cb));
            Assert.Equal(new double[] { 300, 100 }, PdfWidths(Path.Combine(dir, "three_extract.pdf")));
        }

        [Fact]
        public async Task PdfRotate() {
            var src = MakePdf("turn.pdf", 100, 200);
            var dir = await RunPdfJobAsync((tgtDir, cb) => ClientManager.PdfRotateAsync(Guid.NewGuid(), src, tgtDir, new List<PdfPageRotate> { new PdfPageRotate { PageNum = 2, Angle = 90 } }, cb));
            // Only page 2 turns: (0 + 90) % 360 = 90, and page 1 stays at 0.
            Assert.Equal(new[] { 0, 90 }, OpenPdf(Path.Combine(dir, "turn_rotate.pdf")).Pages.Cast<PdfPage>().Select(p => p.Rotate));
        }

        [Fact]
        public async Task SplitPdf() {
            var src = MakePdf("parts.pdf", 100, 200, 300);
            // Each listed page becomes its own file, named with "_" and its page number.
            var dir = await RunPdfJobAsync((tgtDir, cb) => ClientManager.SplitPdfAsync(Guid.NewGuid(), src, tgtDir, new List<int> { 1, 3 }, cb));
            Assert.Equal(new double[] { 100 }, PdfWidths(Path.Combine(dir, "parts_1.pdf")));
            Assert.Equal(new double[] { 300 }, PdfWidths(Path.Combine(dir, "parts_3.pdf")));
        }

        [Fact]
        public async Task MergePdf_InListOrder() {
            var srcs = new List<string> { MakePdf("first.pdf", 500), MakePdf("second.pdf", 300, 400) };
            var dir = await RunPdfJobAsync((tgtDir, cb) => ClientManager.MergePdfAsync(Guid.NewGuid(), srcs, tgtDir, cb));
            // The first file's page comes first, then the second's two pages, and the output is
            // named after the first source.
            Assert.Equal(new double[] { 500, 300, 400 }, PdfWidths(Path.Combine(dir, "first_merge.pdf")));

            // A source that fails to open ends the job, and the sources already opened are closed.
            srcs.Add(Path.Combine(_root, "missing.pdf"));
            await Assert.ThrowsAsync<FileNotFoundException>(() => ClientManager.MergePdfAsync(Guid.NewGuid(), srcs, NewDir()));
            // Opening with FileShare.None throws if any handle on the first source is still open,
            // so this line checks that the failed job closed it.
            File.Open(srcs[0], FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
        }

        [Fact]
        public async Task EncryptAndDecryptPdf() {
            var src = MakePdf("secret.pdf", 100);
            var encrypted = Path.Combine(await RunPdfJobAsync((tgtDir, cb) => ClientManager.EncryptPdfAsync(Guid.NewGuid(), src, tgtDir, "open", "modify", cb)), "secret_encrypt.pdf");

            // Without the open password, PdfReader cannot read the file; with it, the one page is
            // there.
            Assert.ThrowsAny<Exception>(() => OpenPdf(encrypted));
            Assert.Equal(1, PdfReader.Open(encrypted, "open", PdfDocumentOpenMode.Import).PageCount);

            // The source is the encrypted file, so the output name gains "_decrypt" after
            // "_encrypt".
            var dir = await RunPdfJobAsync((tgtDir, cb) => ClientManager.DecryptPdfAsync(Guid.NewGuid(), encrypted, tgtDir, "open", "modify", cb));
            Assert.Equal(new double[] { 100 }, PdfWidths(Path.Combine(dir, "secret_encrypt_decrypt.pdf")));
            // The stub opens with the modify password, so a wrong one makes the job throw.
            await Assert.ThrowsAnyAsync<Exception>(() => ClientManager.DecryptPdfAsync(Guid.NewGuid(), encrypted, NewDir(), "open", "wrong"));
        }

        [Fact]
        public async Task MergeWord_InListOrder() {
            var srcs = new List<string> { MakeDocx("a.docx", 2), MakeDocx("b.docx", 1) };
            var dir = await RunPdfJobAsync((tgtDir, cb) => ClientManager.MergeWordAsync(Guid.NewGuid(), srcs, tgtDir, cb));
            // a has one break and b none; the break added between them makes 2 breaks, so 3 pages.
            Assert.Equal((3, "Page 1Page 2Page 1"), ReadDocx(Path.Combine(dir, "a_merge.docx")));

            // A source that fails to open ends the job, and the sources already opened are closed.
            srcs.Add(Path.Combine(_root, "missing.docx"));
            await Assert.ThrowsAsync<FileNotFoundException>(() => ClientManager.MergeWordAsync(Guid.NewGuid(), srcs, NewDir()));
            File.Open(srcs[0], FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
        }

        [Fact]
        public async Task SplitWord() {
            var src = MakeDocx("pages.docx", 3);
            // Page n becomes the range n - 1 up to n, so each output holds one page without
            // breaks.
            var dir = await RunPdfJobAsync((tgtDir, cb) => ClientManager.SplitWordAsync(Guid.NewGuid(), src, tgtDir, new List<int> { 1, 3 }, cb));
            Assert.Equal((1, "Page 1"), ReadDocx(Path.Combine(dir, "pages_1.docx")));
            Assert.Equal((1, "Page 3"), ReadDocx(Path.Combine(dir, "pages_3.docx")));
        }

        [Fact]
        public async Task GetWordPageCount() {
            await LoginAsync("plain");
            var steps = new List<StepInfo<CS_PdfConvertStep>>();
            // Three pages are made with two breaks, and the stub counts breaks plus one.
            Assert.Equal(3, await ClientManager.GetWordPageCountAsync(Guid.NewGuid(), MakeDocx("count.docx", 3), NewDir(), steps.Add));
            AssertEnds(steps, CS_PdfConvertStep.CopyFile);
        }

        [Fact]
        public async Task CreateChatUrl() {
            var baseAddress = "http://127.0.0.1:" + _webPort;
            // CreateChatUrl posts to the sign-in route on the web port; the token is a GUID in "N"
            // format, 32 hex digits, which \w+ matches.
            var url = await ClientManager.CreateChatUrl(baseAddress, "plain", "plain-pwd");

            Assert.Matches("^" + baseAddress + "/chat\\?token=\\w+$", url);
            // A wrong password gets 401 from the stub, and ClientManager surfaces it as
            // HttpRequestException.
            await Assert.ThrowsAsync<HttpRequestException>(() => ClientManager.CreateChatUrl(baseAddress, "plain", "wrong"));
        }

        private async Task<ClientLoginResult> LoginAsync(string user) {
            // Re-initialises ClientManager each time, because DisposeAsync and other tests may
            // have closed it or pointed it elsewhere.
            ClientManager.Init("127.0.0.1", _rpcPort, Path.Combine(_root, "temp"));
            await ClientManager.ConnectAsync();
            // Every stub user's password is its name plus "-pwd".
            return await ClientManager.LoginAsync(user, user + "-pwd", LoginApp.Client);
        }

        /// <summary>Runs a job into a new folder: its download and last step reach 100.</summary>
        private async Task<string> RunPdfJobAsync(Func<string, Action<StepInfo<CS_PdfConvertStep>>, Task> job) {
            await LoginAsync("plain");
            var tgtDir = NewDir();
            var steps = new List<StepInfo<CS_PdfConvertStep>>();

            await job(tgtDir, steps.Add);

            // The download step must reach 100 percent, and CopyFile must be the last step
            // reported.
            Assert.Contains(steps, s => s.Step == CS_PdfConvertStep.DonwloadConvertedFile && s.Percent == 100);
            AssertEnds(steps, CS_PdfConvertStep.CopyFile);
            return tgtDir;
        }

        private static int FreePort() {
            // Port 0 lets the OS pick a free port, which is read back and released for the host to
            // bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static void AssertEnds<T>(List<StepInfo<T>> steps, T last) {
            // Only the last reported step is checked, and it must be the given step at 100
            // percent.
            Assert.Equal(last, steps.Last().Step);
            Assert.Equal(100, steps.Last().Percent);
        }

        private string NewDir() {
            return Directory.CreateDirectory(Path.Combine(_root, Guid.NewGuid().ToString("N"))).FullName;
        }

        /// <summary>A PDF of blank pages of the given widths, so that pages can be told apart.</summary>
        private string MakePdf(string name, params double[] widths) {
            var path = Path.Combine(NewDir(), name);
            var doc = new PdfDocument();

            foreach (var width in widths) {
                // Each page gets its own width so that tests can tell pages apart after
                // extraction, merging or splitting.
                doc.AddPage().Width = PdfSharp.Drawing.XUnit.FromPoint(width);
            }

            doc.Save(path);
            return path;
        }

        private static PdfDocument OpenPdf(string path) {
            return PdfReader.Open(path, PdfDocumentOpenMode.Import);
        }

        private static double[] PdfWidths(string path) {
            return OpenPdf(path).Pages.Cast<PdfPage>().Select(p => p.Width.Point).ToArray();
        }

        /// <summary>A .docx whose pages hold "Page n", split by explicit page breaks.</summary>
        private string MakeDocx(string name, int pages) {
            var path = Path.Combine(NewDir(), name);

            using (var doc = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document)) {
                var body = new Body();

                for (var n = 1; n <= pages; ++n) {
                    if (n > 1) {
                        // A paragraph holding only a page break goes between pages, so n pages
                        // have n - 1 breaks.
                        body.Append(new Paragraph(new Run(new Break { Type = BreakValues.Page })));
                    }

                    body.Append(new Paragraph(new Run(new Text("Page " + n))));
                }

                doc.AddMainDocumentPart().Document = new Document(body);
            }

            return path;
        }

        /// <summary>The page count (explicit breaks plus one) and the text.</summary>
        private static (int Pages, string Text) ReadDocx(string path) {
            using (var doc = WordprocessingDocument.Open(path, false)) {
                var body = doc.MainDocumentPart.Document.Body;
                // InnerText joins the texts with no separator, which gives strings like "Page
                // 1Page 2".
                return (body.Descendants<Break>().Count(b => b.Type?.Value == BreakValues.Page) + 1, body.InnerText);
            }
        }
    }
}
