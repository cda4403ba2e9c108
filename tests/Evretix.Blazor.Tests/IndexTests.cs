/*
 * Drives the Index page through bUnit with loose JS interop: the helpers.js module and the module
 * invoked as GAPI answer calls with default values unless a test sets a result. An HttpClient
 * built over the Drive handler receives the page's HTTP requests. Each test sets the GAPI results
 * a step needs (parseState, downloadUri, pickFolder and so on) before rendering or clicking. It
 * then checks the rendered markup, the Sekkeisho held by the SekkeishoView inside the page, and
 * the requests that Drive recorded. Documents come from SekkeishoViewTests.NewDocument and are
 * turned into bytes and back with Bytes and Load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AngleSharp.Dom;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.DependencyInjection;
using Evretix.Blazor.Shared;
using Evretix.Core;
using Xunit;
using Index = Evretix.Blazor.Pages.Index;

namespace Evretix.Blazor.Tests
{
    public class IndexTests : BunitContext
    {
        /// <summary>
        /// Answers the page's Drive requests and keeps what they carried.
        /// </summary>
        private class Drive : HttpMessageHandler
        {
            /// <summary>
            /// Holds one entry per request, in the order sent. Metadata is the first part's text
            /// only when the content is multipart with more than one part. Body is the last part's
            /// bytes, or null when the request has no content.
            /// </summary>
            public readonly List<(HttpMethod Method, string Uri, string Authorization, string Metadata, byte[] Body)> Requests = new();
            /// <summary>
            /// Answers 200 with no content until a test replaces it. The replacements used here
            /// build a new response with new content on each call.
            /// </summary>
            public Func<HttpRequestMessage, HttpResponseMessage> Respond = _ => new HttpResponseMessage(HttpStatusCode.OK);

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                // A MultipartContent is split into its parts so that a create request's JSON
                // metadata and file bytes can be checked separately. Any other content, including
                // none, counts as a single part.
                var parts = request.Content is MultipartContent multipart ? multipart.ToList() : new List<HttpContent> { request.Content };
                Requests.Add((request.Method, request.RequestUri.ToString(), request.Headers.Authorization?.ToString(),
                    parts.Count > 1 ? await parts[0].ReadAsStringAsync() : null,
                    parts[^1] is null ? null : await parts[^1].ReadAsByteArrayAsync()));
                // The request is recorded before Respond runs, so it is kept even if Respond
                // throws.
                return Respond(request);
            }
        }

        private readonly BunitJSModuleInterop helpers;
        private readonly BunitJSModuleInterop gapi;
        private readonly Drive drive = new();

        public IndexTests()
        {
            // In loose mode, an interop call with no setup returns the type's default instead of
            // failing the test. For example, parseState gives null unless a test sets it.
            JSInterop.Mode = JSRuntimeMode.Loose;
            helpers = JSInterop.SetupModule("./helpers.js");
            helpers.Mode = JSRuntimeMode.Loose;
            // GAPI is matched by the invocation identifier "GAPI" rather than by a path passed to
            // import.
            gapi = JSInterop.SetupModule(x => x.Identifier == "GAPI");
            gapi.Mode = JSRuntimeMode.Loose;
            // Every Drive request the page makes should carry this token;
            // OpensTheFileNamedInTheState checks it as "Bearer token".
            gapi.Setup<string>("getAccessToken").SetResult("token");
            // A singleton, so the page gets a client over the same handler whose Requests and
            // Respond the test uses.
            Services.AddSingleton(new HttpClient(drive));
        }

        /// <summary>
        /// Serializes synchronously to memory, so a document can be served as response content or
        /// uploaded as a file.
        /// </summary>
        private static byte[] Bytes(Sekkeisho document)
        {
            using var stream = new MemoryStream();
            document.SaveAsync(stream).GetAwaiter().GetResult();
            return stream.ToArray();
        }

        /// <summary>
        /// Blocks on the load so it can be used from the synchronous tests. The new stream starts
        /// at position 0, so no rewind is needed.
        /// </summary>
        private static Sekkeisho Load(byte[] bytes) => Sekkeisho.LoadAsync(new MemoryStream(bytes)).AsTask().GetAwaiter().GetResult();

        /// <summary>
        /// One line of unit amount 100 and quantity 3, so the page shows a total of 100 × 3 = 300.
        /// </summary>
        private static Sekkeisho OneLine() => SekkeishoViewTests.NewDocument(document => SekkeishoViewTests.AddLine(document.Root, "a", "100", "3"));

        /// <summary>
        /// The title is matched with its closing quote left off, so this is a prefix match. "元に戻す"
        /// finds the button titled "元に戻す(新しい項目を挿入)". Single() still requires exactly one button
        /// with that prefix.
        /// </summary>
        private static IElement Button(IRenderedComponent<Index> cut, string title) =>
            cut.FindAll("button").Single(x => x.InnerHtml.Contains($"title=\"{title}"));

        /// <summary>
        /// The shown file name, taken from the form-control div inside the input group.
        /// </summary>
        private static string Name(IRenderedComponent<Index> cut) => cut.Find("div.input-group div.form-control").TextContent;

        /// <summary>
        /// The first div.ml-auto, which holds the page's total amount.
        /// </summary>
        private static string Total(IRenderedComponent<Index> cut) => cut.Find("div.ml-auto").TextContent;

        private static Sekkeisho Document(IRenderedComponent<Index> cut) => cut.FindComponent<SekkeishoView>().Instance.Document;

        /// <summary>
        /// Pointer-down on the line table's header selects it before the insert.
        /// SekkeishoViewTests.InsertsTablesAndItems shows that with the header selected, each new
        /// line goes to the top.
        /// </summary>
        private static void InsertItem(IRenderedComponent<Index> cut)
        {
            cut.Find("th div.col.text-center > div").PointerDown();
            Button(cut, "新しい項目を挿入").Click();
        }

        /// <summary>
        /// With parseState answering ["open", id], the page opens that file while rendering. It
        /// shows the name from getName and downloads the bytes from downloadUri through HttpClient.
        /// Respond must therefore be set before Render.
        /// </summary>
        private IRenderedComponent<Index> RenderOpened(string id, Sekkeisho document)
        {
            gapi.Setup<string[]>("parseState").SetResult(new[] { "open", id });
            gapi.Setup<string>("downloadUri", id).SetResult("https://drive.test/files/" + id);
            gapi.Setup<string>("getName", id).SetResult("見積");
            drive.Respond = _ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Bytes(document)) };
            return Render<Index>();
        }

        [Fact]
        public void StartsWithANewDocument()
        {
            // parseState has no setup here, so it returns null and the page starts a new document.
            // This is the same document SekkeishoTests.NewSekkeisho builds: root described
            // 本工事費内訳書, module entries withDisplace and 丸め, nothing modified. Undo has no entry and
            // rename has no Drive file yet, so both buttons are disabled.
            var cut = Render<Index>();

            var document = Document(cut);
            Assert.Equal("新しい設計書", Name(cut));
            Assert.Equal("本工事費内訳書", document.Root.Description.Used.Value);
            Assert.Equal(new[] { "withDisplace", "丸め" }, document.Module.Entries.Select(x => x.Name));
            Assert.Equal(new[] { "四捨五入", "切り上げ", "有効桁切り捨て" }, ((Module)document.Module.Find("丸め").Value).Entries.Select(x => x.Name));
            Assert.False(document.Modified);
            Assert.True(Button(cut, "元に戻す").HasAttribute("disabled"));
            Assert.True(Button(cut, "名前を変更する").HasAttribute("disabled"));
        }

        [Fact]
        public async Task TheNewDocumentButtonStartsAgain()
        {
            var cut = Render<Index>();
            // The sample button has no title, so it is matched by its exact text.
            cut.FindAll("button").Single(x => x.TextContent == "サンプル").Click();
            Assert.NotEmpty(Document(cut).Root.Lines);

            // Matched by the title prefix "新しい設計書". It replaces the sample, leaving an empty root
            // table under the default name.
            Button(cut, "新しい設計書").Click();

            Assert.Empty(Document(cut).Root.Lines);
            Assert.Equal("新しい設計書", Name(cut));

            // The page left behind no longer answers navigation, and its view lets go of the document.
            var view = cut.FindComponent<SekkeishoView>().Instance;
            // The parseState count is read after disposal, so the assertion below shows only calls
            // made during the navigation.
            await DisposeComponentsAsync();
            var queries = gapi.Invocations["parseState"].Count;
            // NavigateTo raises a location change. An unchanged count means the disposed page made
            // no parseState call for it.
            Services.GetRequiredService<NavigationManager>().NavigateTo("");
            Assert.Equal(queries, gapi.Invocations["parseState"].Count);
            Assert.Null(view.Document);
        }

        [Fact]
        public void OpensTheFileNamedInTheState()
        {
            var cut = RenderOpened("abc", OneLine());

            Assert.Equal("見積", Name(cut));
            Assert.Equal("300", Total(cut));
            // Opening makes exactly one request: a GET of the download URI carrying
            // getAccessToken's token.
            var request = Assert.Single(drive.Requests);
            Assert.Equal((HttpMethod.Get, "https://drive.test/files/abc", "Bearer token"), (request.Method, request.Uri, request.Authorization));
        }

        [Fact]
        public void SavesANewDocumentThenUpdatesIt()
        {
            // A null state names no file, so the first save must create one.
            gapi.Setup<string[]>("parseState").SetResult(null);
            var cut = Render<Index>();
            // Inserting a line commits a change, which the page marks as 変更あり.
            InsertItem(cut);
            Assert.Contains("変更あり", cut.Markup);

            // Every result the save needs is set before the click: the picked folder, the
            // multipart create URI, the state string for new1 and the media update URI. parseState
            // switches to ["open", "new1"] for the URL the page navigates to after saving.
            gapi.Setup<string>("pickFolder").SetResult("folder1");
            gapi.Setup<string>("createUri").SetResult("https://drive.test/upload/files?uploadType=multipart");
            gapi.Setup<string>("buildState", "new1").SetResult("?state=new1");
            gapi.Setup<string>("updateUri", "new1").SetResult("https://drive.test/upload/files/new1?uploadType=media");
            gapi.Setup<string[]>("parseState").SetResult(new[] { "open", "new1" });
            // The create response carries the new file id, new1, which the buildState and
            // updateUri setups above expect.
            drive.Respond = _ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{\"id\":\"new1\"}") };
            Button(cut, "設計書を保存する").Click();

            // The first save is one multipart POST. Its metadata names the file as the shown name
            // plus ".sekkeisho" and puts it in folder1, and its body holds the one inserted line.
            // After it the page is unmodified, the URL ends with the new state, and rename is
            // enabled because the document now has a file id.
            var create = Assert.Single(drive.Requests);
            Assert.Equal((HttpMethod.Post, "https://drive.test/upload/files?uploadType=multipart"), (create.Method, create.Uri));
            var metadata = JsonDocument.Parse(create.Metadata).RootElement;
            Assert.Equal("新しい設計書.sekkeisho", metadata.GetProperty("name").GetString());
            Assert.Equal("folder1", metadata.GetProperty("parents")[0].GetString());
            Assert.Single(Load(create.Body).Root.Lines);
            Assert.DoesNotContain("変更あり", cut.Markup);
            Assert.EndsWith("?state=new1", Services.GetRequiredService<NavigationManager>().Uri);
            Assert.False(Button(cut, "名前を変更する").HasAttribute("disabled"));

            InsertItem(cut);
            Button(cut, "設計書を保存する").Click();

            // The second save PATCHes the media URI for new1 instead of creating a file again, and
            // its body has both inserted lines.
            var update = drive.Requests[1];
            Assert.Equal((HttpMethod.Patch, "https://drive.test/upload/files/new1?uploadType=media"), (update.Method, update.Uri));
            Assert.Equal(2, Load(update.Body).Root.Lines.Count);
            Assert.DoesNotContain("変更あり", cut.Markup);
        }

        [Fact]
        public void RenamesTheFile()
        {
            var cut = RenderOpened("abc", OneLine());
            // rename gets the file id and the current name, and the string it returns becomes the
            // shown name.
            gapi.Setup<string>("rename", "abc", "見積").SetResult("見積 第2版");

            Button(cut, "名前を変更する").Click();

            Assert.Equal("見積 第2版", Name(cut));
        }

        [Fact]
        public void UndoesAndRedoes()
        {
            var cut = Render<Index>();
            InsertItem(cut);

            // The undo and redo titles carry the message of the entry they act on in parentheses.
            // Both the model and the rendered rows are checked, so the view is shown to re-render.
            Button(cut, "元に戻す(新しい項目を挿入)").Click();
            Assert.Empty(Document(cut).Root.Lines);
            Assert.Empty(cut.FindAll("table.table-bordered > tbody > tr"));

            Button(cut, "やり直し(新しい項目を挿入)").Click();
            Assert.Single(Document(cut).Root.Lines);
            Assert.Single(cut.FindAll("table.table-bordered > tbody > tr"));
        }

        [Fact]
        public void UploadsAndDownloads()
        {
            var cut = Render<Index>();

            // The upload button only asks helpers.invokeInput to open the file picker. The test
            // then hands a file straight to the InputFile component, and the total 300 shows it
            // was loaded.
            Button(cut, "アップロード").Click();
            helpers.VerifyInvoke("invokeInput");
            cut.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromBinary(Bytes(OneLine()), "a.sekkeisho"));
            Assert.Equal("300", Total(cut));

            Button(cut, "ダウンロード").Click();
            // invokeAnchor gets a data URI as its second argument and the file name as its third.
            // The name is new.sekkeisho even though the upload was named a.sekkeisho. Decoding the
            // base64 after the comma and loading it gives back the total 300.
            var arguments = helpers.VerifyInvoke("invokeAnchor").Arguments;
            Assert.Equal("new.sekkeisho", arguments[2]);
            var href = (string)arguments[1];
            Assert.StartsWith("data:application/octet-stream;base64,", href);
            Assert.Equal(300m, Load(Convert.FromBase64String(href.Split(',')[1])).Root.TotalAmount);
        }

        [Fact]
        public void TheSampleHasItsTotal()
        {
            var cut = Render<Index>();

            cut.FindAll("button").Single(x => x.TextContent == "サンプル").Click();

            Assert.Equal(4, cut.FindAll("table.table-bordered > tbody > tr").Count);
            // The sample has four visible body rows, and its total is shown with thousands
            // separators.
            Assert.Equal("80,315,000", Total(cut));
        }

        [Fact]
        public void MergesAWorkRateIntoADaika()
        {
            // The master's root has one daika with the variable 労務 = 2 and one line 運転手 of unit
            // amount 24200 and quantity 労務.
            var master = SekkeishoViewTests.NewDocument(document =>
            {
                var daika = new Daika(document);
                daika.Description.Master.Source = "バックホウ運転";
                daika.Module.AddCell("労務", "2");
                SekkeishoViewTests.AddLine(daika, "運転手", "24200", "労務");
                document.Root.AddLine(0).Item = daika;
            });
            var cut = Render<Index>();
            // Inserts an empty daika at the top of the new document, then follows its link into
            // it.
            cut.Find("th div.col.text-center > div").PointerDown();
            Button(cut, "新しい代価表を挿入").Click();
            cut.Find("tbody a").Click();

            // pickFile chooses the master, and the download answers with the master's bytes.
            gapi.Setup<string>("pickFile").SetResult("master");
            gapi.Setup<string>("downloadUri", "master").SetResult("https://drive.test/files/master");
            drive.Respond = _ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Bytes(master)) };
            // After 歩掛読込 the open daika has the master's description and line, and an amount of
            // 24200 × 2 = 48400. The whole merge is one undo entry named 歩掛を読み込み.
            Button(cut, "歩掛読込").Click();

            var daika = (Daika)Document(cut).Root.Lines[0].Item;
            Assert.Equal("バックホウ運転", daika.Description.Used.Value);
            Assert.Equal("運転手", cut.Find("table.table-bordered > tbody > tr > td:nth-child(2)").TextContent);
            Assert.Equal(48400m, daika.Amount.Used.Value);
            Assert.Equal("歩掛を読み込み", Document(cut).UndoEntries[^1].Message);
        }
    }
}
