/*
 * Drives a single-page editor for a Sekkeisho document kept in remote storage reached through the
 * JavaScript object held in gapi. Every load goes through the URL: opening or saving a new file
 * navigates to a state built by gapi, and the LocationChanged handler then runs QueryAsync, which
 * either loads the file named by that state or builds a fresh document. Saving and opening send
 * bearer-authorised HTTP requests with the injected HttpClient. Long operations run inside Wait,
 * which toggles the shared waiting flag that the render uses to show a focused spinner. The
 * document, id and name fields together describe what is open and decide whether a save updates or
 * creates a file.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Evretix.Blazor.Shared;
using Evretix.Core;
using static Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers;

namespace Evretix.Blazor.Pages
{
    /// <summary>
    /// Page component served at the root route; it renders the toolbar and a SekkeishoView only
    /// once a document has been built or loaded.
    /// </summary>
    [Route("/")]
    public class Index : ComponentBase, IDisposable, IAsyncDisposable
    {
        [Inject] private IJSRuntime JS { get; set; }
        [Inject] private HttpClient Http { get; set; }
        [Inject] private NavigationManager Navigation { get; set; }

        /// <summary>
        /// Current document; null until the first QueryAsync finishes, and replaced wholesale by
        /// QueryAsync, NewSekkeisho and file upload.
        /// </summary>
        Sekkeisho document;
        /// <summary>
        /// True while a Wait call is running; BuildRenderTree shows the spinner overlay and
        /// OnAfterRenderAsync focuses it.
        /// </summary>
        bool waiting;
        ElementReference waitingElement;
        /// <summary>
        /// Captured from the hidden container div in the render and passed to the invokeInput
        /// helper by Upload.
        /// </summary>
        ElementReference uploadInput;
        ElementReference downloadAnchor;
        /// <summary>
        /// JavaScript module imported from helpers.js in OnInitializedAsync; Upload and Download
        /// call it.
        /// </summary>
        IJSObjectReference helpers;

        /// <summary>
        /// Object returned by the global GAPI function; all storage picking, URIs, tokens, state
        /// parsing and renaming go through it.
        /// </summary>
        IJSObjectReference gapi;

        /// <summary>
        /// Bound two-way to the ShowAllRows checkbox and passed straight into SekkeishoView.
        /// </summary>
        bool showAllRows;
        bool showSources;

        /// <summary>
        /// Last Hyo reported by SekkeishoView through OnChange; when it is a Daika the merge button
        /// appears, and MergeDaikaAsync merges into it.
        /// </summary>
        Hyo hyo;

        /// <summary>
        /// Remote file id of the open document, or null for an unsaved one; null disables renaming
        /// and makes SaveAsync create a file instead of updating one.
        /// </summary>
        string id;
        /// <summary>
        /// Display name shown in the toolbar; also used for the created file name, with
        /// ".sekkeisho" appended.
        /// </summary>
        string name;

        /// <summary>
        /// Builds the toolbar (file, name, undo/redo, merge, transfer, sample, view toggles, root
        /// total), the SekkeishoView and the hidden transfer elements, then the spinner overlay
        /// when waiting is set.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            // Nothing but the spinner is drawn until a document exists, so the first render during
            // OnInitializedAsync shows only the spinner.
            if (document != null)
            {
                __builder.OpenElement(0, "div");
                __builder.AddAttribute(1, "class", "sticky btn-toolbar my-2 align-items-center");
                __builder.AddAttribute(2, "role", "toolbar");
                __builder.AddAttribute(3, "b-u3xg272vmc");

                // new sekkeisho
                __builder.OpenElement(4, "div");
                __builder.AddAttribute(5, "class", "btn-group mr-2");
                __builder.AddAttribute(6, "b-u3xg272vmc");
                __builder.OpenElement(7, "button");
                __builder.AddAttribute(8, "class", "btn btn-primary");
                // Navigating to the empty relative URI raises LocationChanged; QueryAsync then
                // runs and, unless parseState returns an "open" state, builds a fresh document
                // with a null id.
                __builder.AddAttribute<MouseEventArgs>(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, delegate()
                {
                    Navigation.NavigateTo("", forceLoad: false);
                }));
                __builder.AddAttribute(10, "b-u3xg272vmc");
                __builder.AddMarkupContent(11, "<span class=\"oi oi-file\" title=\"新しい設計書\" aria-hidden=\"true\" b-u3xg272vmc></span>");
                __builder.CloseElement();
                __builder.AddMarkupContent(12, "\r\n            ");

                // open sekkeisho
                __builder.OpenElement(13, "button");
                __builder.AddAttribute(14, "class", "btn btn-primary");
                // Binds the parameterless OpenAsync overload, which picks a file and navigates
                // rather than loading directly.
                __builder.AddAttribute<MouseEventArgs>(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenAsync));
                __builder.AddAttribute(16, "b-u3xg272vmc");
                __builder.AddMarkupContent(17, "<span class=\"oi oi-cloud-download\" title=\"設計書を開く\" aria-hidden=\"true\" b-u3xg272vmc></span>");
                __builder.CloseElement();
                __builder.AddMarkupContent(18, "\r\n            ");

                // save sekkeisho
                __builder.OpenElement(19, "button");
                __builder.AddAttribute(20, "class", "btn btn-primary");
                __builder.AddAttribute<MouseEventArgs>(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
                __builder.AddAttribute(22, "b-u3xg272vmc");
                __builder.AddMarkupContent(23, "<span class=\"oi oi-cloud-upload\" title=\"設計書を保存する\" aria-hidden=\"true\" b-u3xg272vmc></span>");
                // Modified is cleared by MarkSaved after a successful SaveAsync; Download does not
                // clear it.
                if (document.Modified)
                {
                    __builder.AddMarkupContent(24, "<span class=\"badge badge-light ml-2\" b-u3xg272vmc>変更あり</span>");
                }
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(25, "\r\n        ");

                // sekkeisho name
                __builder.OpenElement(26, "div");
                __builder.AddAttribute(27, "class", "input-group mr-2");
                __builder.AddAttribute(28, "b-u3xg272vmc");
                __builder.OpenElement(29, "div");
                __builder.AddAttribute(30, "class", "form-control");
                __builder.AddAttribute(31, "b-u3xg272vmc");
                __builder.AddContent(32, name);
                __builder.CloseElement();
                __builder.AddMarkupContent(33, "\r\n            ");
                __builder.OpenElement(34, "div");
                __builder.AddAttribute(35, "class", "input-group-append");
                __builder.AddAttribute(36, "b-u3xg272vmc");
                __builder.OpenElement(37, "button");
                __builder.AddAttribute(38, "class", "btn btn-outline-secondary");
                // A document that has never been saved has no id, so there is nothing remote to
                // rename.
                __builder.AddAttribute(39, "disabled", id == null);
                __builder.AddAttribute<MouseEventArgs>(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RenameAsync));
                __builder.AddAttribute(41, "b-u3xg272vmc");
                __builder.AddMarkupContent(42, "<span class=\"oi oi-pencil\" title=\"名前を変更する\" aria-hidden=\"true\" b-u3xg272vmc></span>");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(43, "\r\n        ");
                __builder.OpenElement(44, "div");
                __builder.AddAttribute(45, "class", "btn-group mr-2");
                __builder.AddAttribute(46, "b-u3xg272vmc");

                // undo
                __builder.OpenElement(47, "button");
                __builder.AddAttribute(48, "class", "btn btn-primary");
                // Undo is disabled at zero entries, which also guards the index used in the title
                // below.
                __builder.AddAttribute(49, "disabled", document.UndoEntries.Count <= 0);
                __builder.AddAttribute<MouseEventArgs>(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, delegate()
                {
                    document.Undo();
                }));
                __builder.AddAttribute(51, "b-u3xg272vmc");
                __builder.OpenElement(52, "span");
                __builder.AddAttribute(53, "class", "oi oi-action-undo");
                // The tooltip appends the Message of the last undo entry, so after a merge it
                // reads 元に戻す(歩掛を読み込み).
                __builder.AddAttribute(54, "title", "元に戻す" + ((document.UndoEntries.Count > 0) ? ("(" + document.UndoEntries[document.UndoEntries.Count - 1].Message + ")") : ""));
                __builder.AddAttribute(55, "aria-hidden", "true");
                __builder.AddAttribute(56, "b-u3xg272vmc");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(57, "\r\n            ");

                // redo
                __builder.OpenElement(58, "button");
                __builder.AddAttribute(59, "class", "btn btn-primary");
                __builder.AddAttribute(60, "disabled", document.RedoEntries.Count <= 0);
                __builder.AddAttribute<MouseEventArgs>(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, delegate()
                {
                    document.Redo();
                }));
                __builder.AddAttribute(62, "b-u3xg272vmc");
                __builder.OpenElement(63, "span");
                __builder.AddAttribute(64, "class", "oi oi-action-redo");
                __builder.AddAttribute(65, "title", "やり直し" + ((document.RedoEntries.Count > 0) ? ("(" + document.RedoEntries[document.RedoEntries.Count - 1].Message + ")") : ""));
                __builder.AddAttribute(66, "aria-hidden", "true");
                __builder.AddAttribute(67, "b-u3xg272vmc");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();

                // daika only buttons
                if (this.hyo is Daika)
                {
                    __builder.OpenElement(68, "div");
                    __builder.AddAttribute(69, "class", "btn-group mr-2");
                    __builder.AddAttribute(70, "b-u3xg272vmc");

                    // merge daika file button
                    __builder.OpenElement(71, "button");
                    __builder.AddAttribute(72, "class", "btn btn-primary");
                    __builder.AddAttribute<MouseEventArgs>(73, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, MergeDaikaAsync));
                    __builder.AddAttribute(74, "b-u3xg272vmc");
                    __builder.AddMarkupContent(75, "<span class=\"oi oi-spreadsheet\" title=\"歩掛読込\" aria-hidden=\"true\" b-u3xg272vmc></span>");
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.OpenElement(76, "div");
                __builder.AddAttribute(77, "class", "btn-group mr-2");
                __builder.AddAttribute(78, "b-u3xg272vmc");

                // upload button
                __builder.OpenElement(79, "button");
                __builder.AddAttribute(80, "class", "btn btn-primary");
                __builder.AddAttribute<MouseEventArgs>(81, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Upload));
                __builder.AddAttribute(82, "b-u3xg272vmc");
                __builder.AddMarkupContent(83, "<span class=\"oi oi-data-transfer-upload\" title=\"アップロード\" aria-hidden=\"true\" b-u3xg272vmc></span>");
                __builder.CloseElement();
                __builder.AddMarkupContent(84, "\r\n            ");

                // download button
                __builder.OpenElement(85, "button");
                __builder.AddAttribute(86, "class", "btn btn-primary");
                __builder.AddAttribute<MouseEventArgs>(87, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Download));
                __builder.AddAttribute(88, "b-u3xg272vmc");
                __builder.AddMarkupContent(89, "<span class=\"oi oi-data-transfer-download\" title=\"ダウンロード\" aria-hidden=\"true\" b-u3xg272vmc></span>");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(90, "\r\n        ");
                __builder.OpenElement(91, "div");
                __builder.AddAttribute(92, "class", "btn-group mr-2");
                __builder.AddAttribute(93, "b-u3xg272vmc");

                // sample sekkeisho button
                __builder.OpenElement(94, "button");
                __builder.AddAttribute(95, "class", "btn btn-primary");
                __builder.AddAttribute<MouseEventArgs>(96, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SampleSekkeisho));
                __builder.AddAttribute(97, "b-u3xg272vmc");
                __builder.AddMarkupContent(98, "サンプル");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(99, "\r\n        ");

                // show all rows
                __builder.OpenElement(100, "div");
                __builder.AddAttribute(101, "class", "form-check mr-2");
                __builder.AddAttribute(102, "b-u3xg272vmc");

                // show all rows checkbox
                __builder.OpenElement(103, "input");
                __builder.AddAttribute(104, "class", "form-check-input");
                __builder.AddAttribute(105, "type", "checkbox");
                __builder.AddAttribute(106, "id", "ShowAllRows");
                __builder.AddAttribute(107, "checked", BindConverter.FormatValue(showAllRows));
                // CreateBinder writes the checkbox state back into showAllRows on change, and
                // SetUpdatesAttributeName ties that to the checked attribute.
                __builder.AddAttribute<ChangeEventArgs>(108, "onchange", EventCallback.Factory.CreateBinder(this, __value => showAllRows = __value, showAllRows));
                __builder.SetUpdatesAttributeName("checked");
                __builder.AddAttribute(109, "b-u3xg272vmc");
                __builder.CloseElement();
                __builder.AddMarkupContent(110, "\r\n            ");
                __builder.AddMarkupContent(111, "<label class=\"form-check-label\" for=\"ShowAllRows\" b-u3xg272vmc>全行表示</label>");
                __builder.CloseElement();
                __builder.AddMarkupContent(112, "\r\n        ");

                // show sources
                __builder.OpenElement(113, "div");
                __builder.AddAttribute(114, "class", "form-check mr-2");
                __builder.AddAttribute(115, "b-u3xg272vmc");

                // show sources checkbox
                __builder.OpenElement(116, "input");
                __builder.AddAttribute(117, "class", "form-check-input");
                __builder.AddAttribute(118, "type", "checkbox");
                __builder.AddAttribute(119, "id", "ShowSources");
                __builder.AddAttribute(120, "checked", BindConverter.FormatValue(showSources));
                __builder.AddAttribute<ChangeEventArgs>(121, "onchange", EventCallback.Factory.CreateBinder(this, __value => showSources = __value, showSources));
                __builder.SetUpdatesAttributeName("checked");
                __builder.AddAttribute(122, "b-u3xg272vmc");
                __builder.CloseElement();
                __builder.AddMarkupContent(123, "\r\n            ");
                __builder.AddMarkupContent(124, "<label class=\"form-check-label\" for=\"ShowSources\" b-u3xg272vmc>式表示</label>");
                __builder.CloseElement();
                __builder.AddMarkupContent(125, "\r\n        ");
                __builder.OpenElement(126, "div");
                __builder.AddAttribute(127, "class", "ml-auto text-monospace text-right");
                __builder.AddAttribute(128, "b-u3xg272vmc");
                // Root total shown with the same formatting SekkeishoView uses.
                __builder.AddContent(129, SekkeishoView.FormatDecimal(document.Root.Amount.Used.Value));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(130, "\r\n    ");
                __builder.OpenComponent<SekkeishoView>(131);
                __builder.AddAttribute(132, "Document", TypeCheck<Sekkeisho>(document));
                __builder.AddAttribute(133, "ShowAllRows", TypeCheck<System.Boolean>(showAllRows));
                __builder.AddAttribute(134, "ShowSources", TypeCheck<System.Boolean>(showSources));
                // Each change reported by the view replaces hyo, which re-renders and may show or
                // hide the merge button.
                __builder.AddAttribute<Hyo>(135, "OnChange", TypeCheck<EventCallback<Hyo>>(EventCallback.Factory.Create<Hyo>(this, delegate(Hyo hyo)
                {
                    this.hyo = hyo;
                })));
                __builder.CloseComponent();
                __builder.AddMarkupContent(136, "\r\n    ");

                // file upload inputs (hidden)
                __builder.OpenElement(137, "div");
                // Kept in the page but hidden; Upload and Download reach these elements only
                // through the captured references.
                __builder.AddAttribute(138, "style", "display: none;");
                __builder.AddAttribute(139, "b-u3xg272vmc");
                __builder.AddElementReferenceCapture(140, delegate(ElementReference __value)
                {
                    uploadInput = __value;
                });
                __builder.OpenComponent<InputFile>(141);
                // A file chosen in this input is loaded by OnInputFileChange inside Wait.
                __builder.AddAttribute<InputFileChangeEventArgs>(142, "OnChange", TypeCheck<EventCallback<InputFileChangeEventArgs>>(EventCallback.Factory.Create<InputFileChangeEventArgs>(this, OnInputFileChange)));
                __builder.CloseComponent();
                __builder.AddMarkupContent(143, "\r\n        ");
                __builder.OpenElement(144, "a");
                __builder.AddAttribute(145, "href", " ");
                __builder.AddAttribute(146, "download");
                __builder.AddAttribute(147, "b-u3xg272vmc");
                __builder.AddElementReferenceCapture(148, delegate(ElementReference __value)
                {
                    downloadAnchor = __value;
                });
                __builder.CloseElement();
                __builder.CloseElement();
            }
            // Drawn after the toolbar so the fixed-top overlay sits over the page; tabindex -1
            // lets OnAfterRenderAsync focus it.
            if (waiting)
            {
                __builder.OpenElement(149, "div");
                __builder.AddAttribute(150, "tabindex", "-1");
                __builder.AddAttribute(151, "class", "fixed-top h-50 d-flex justify-content-center align-items-center");
                __builder.AddAttribute(152, "b-u3xg272vmc");
                __builder.AddElementReferenceCapture(153, delegate(ElementReference __value)
                {
                    waitingElement = __value;
                });
                __builder.AddMarkupContent(154, "<div class=\"spinner-border\" role=\"status\" b-u3xg272vmc><span class=\"sr-only\" b-u3xg272vmc>Loading...</span></div>");
                __builder.CloseElement();
            }
        }

        /// <summary>
        /// Runs action with the spinner shown, re-rendering before and after; the finally block
        /// hides the spinner even when action throws. The flag is a single bool, so overlapping
        /// calls hide it as soon as the first one ends.
        /// </summary>
        async Task Wait (Func<Task> action)
        {
            waiting = true;
            StateHasChanged();
            try
            {
                await action();
            }
            finally
            {
                waiting = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Reads the current state through gapi and either loads the named file or starts a new
        /// document, all under the spinner.
        /// </summary>
        Task QueryAsync()
        {
            return Wait(async () =>
            {
                var state = await gapi.InvokeAsync<string[]>("parseState");

                // A null state array falls through to the new-document branch because state?[0] is
                // then null.
                if (state?[0] == "open")
                {
                    // Skips reloading when the state names the file already open; after SaveAsync
                    // creates a file it sets id before navigating, so this navigation does not
                    // reload the document it just saved.
                    if (state[1] != id)
                        await OpenAsync(state[1], async stream =>
                        {
                            // The document is replaced before id and name are updated, and only
                            // after the download succeeded, since OpenAsync throws on a failed
                            // response before calling this action.
                            document = await Sekkeisho.LoadAsync(stream);
                            id = state[1];
                            name = await gapi.InvokeAsync<string>("getName", id);
                        });
                }
                else
                {
                    // Clearing id makes the next save create a file and disables rename.
                    NewSekkeisho();
                    id = null;
                    name = "新しい設計書";
                }
            });
        }

        /// <summary>
        /// Runs on every navigation, including those made by OpenAsync, SaveAsync and the
        /// new-document button.
        /// </summary>
        async void LocationChanged(object sender, LocationChangedEventArgs e)
        {
            await QueryAsync();
        }

        public void Dispose()
        {
            // Stops later navigations from running QueryAsync on this component after it is gone.
            Navigation.LocationChanged -= LocationChanged;
        }

        async ValueTask IAsyncDisposable.DisposeAsync()
        {
            // The renderer calls only this disposal when a component has both.
            Dispose();
            // Both JavaScript references are released after the event handler is removed.
            await helpers.DisposeAsync();
            await gapi.DisposeAsync();
        }

        protected override async Task OnInitializedAsync()
        {
            // Standard dynamic module import through IJSRuntime, returning a reference to
            // helpers.js.
            helpers = await JS.InvokeAsync<IJSObjectReference>("import", "./helpers.js");
            gapi = await JS.InvokeAsync<IJSObjectReference>("GAPI");

            // Subscribed only after helpers and gapi are assigned, so a navigation cannot start
            // QueryAsync before gapi exists.
            Navigation.LocationChanged += LocationChanged;

            // Builds or loads the first document; until it completes, document stays null and only
            // the spinner renders.
            await QueryAsync();
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // waitingElement is captured during the render that set waiting, so it is available
            // here for focusing.
            if (waiting)
                await waitingElement.FocusAsync();
        }

        void NewSekkeisho()
        {
            // Begin and Commit bracket the initial edits, and Reset follows the commit.
            document = new Sekkeisho();
            document.Begin();
            // withDisplace scales value by d, applies f, and scales back; for example with d = 10,
            // f = ceil and value 1234 it gives ceil(123.4) * 10 = 1240.
            document.Module.AddCell("withDisplace", "(value, d, f) -> f(value / d) * d");

            // AddModule's result is unwrapped twice and cast to Module so cells can be added to
            // the nested 丸め module.
            var round = (Module)document.Module.AddModule("丸め").Value.Value;
            // Passing 10^-at as d means at = 2 works at hundredths and at = -1 at tens;
            // 四捨五入(1.2345, 2) traces to round(123.45) * 0.01 = 1.23.
            round.AddCell("四捨五入", "(value, at) -> withDisplace(value, 10^-at, round)");
            round.AddCell("切り上げ", "(value, at) -> withDisplace(value, 10^-at, ceil)");
            round.AddCell("有効桁切り捨て", "(value, at) -> atValidDigits(value, at, truncate)");

            // The root line gets its description before the commit that starts the undo history.
            document.Root.Description.Master.Source = "本工事費内訳書";
            document.Commit();
            document.Reset();
        }

        /// <summary>
        /// Downloads the file with the given id using a bearer token from gapi and hands the
        /// response stream to action. EnsureSuccessStatusCode throws on a non-success status, so
        /// action runs only with a successful body; the stream is disposed when action's task
        /// completes, so action must finish reading before returning.
        /// </summary>
        private async Task OpenAsync (string id, Func<Stream, Task> action)
        {
            var request = new HttpRequestMessage();
            // HttpRequestMessage defaults to GET, so only the URI and authorisation are set.
            request.RequestUri = new Uri(await gapi.InvokeAsync<string>("downloadUri", id));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await gapi.InvokeAsync<string>("getAccessToken"));

            using var response = await Http.SendAsync(request);
            response.EnsureSuccessStatusCode();

            using var stream = await response.Content.ReadAsStreamAsync();
            await action(stream);
        }

        /// <summary>
        /// Lets the user pick a file and navigates to a state built from its id; the load itself
        /// happens in QueryAsync through LocationChanged.
        /// </summary>
        private async Task OpenAsync()
        {
            var id = await gapi.InvokeAsync<string>("pickFile");
            // A null id from the picker means nothing was chosen, and the page is left as it is.
            if (id != null)
                Navigation.NavigateTo(await gapi.InvokeAsync<string>("buildState", id));
        }

        /// <summary>
        /// Target for reading the JSON response of a create request; only id is used.
        /// </summary>
        class File
        {
            public string id { get; set; }
        }

        /// <summary>
        /// Updates the open file with PATCH when id is set, otherwise creates a new file with POST
        /// in a chosen folder and then navigates to it.
        /// </summary>
        async Task SaveAsync()
        {
            // Shared request path: serialises the document, sends it with a bearer token and, only
            // on success, marks the document saved and runs postAsync, all under the spinner.
            async Task PostAsync(HttpMethod method, string uri, Func<Stream, HttpContent> content, Func<HttpResponseMessage, Task> postAsync)
            {
                await Wait(async () =>
                {
                    using var stream = new MemoryStream();
                    await document.SaveAsync(stream);
                    // SaveAsync leaves the position at the end; rewinding lets the content read
                    // the whole serialised document.
                    stream.Position = 0;

                    var request = new HttpRequestMessage();
                    request.Method = method;
                    request.RequestUri = new Uri(uri);

                    request.Headers.Authorization = new AuthenticationHeaderValue
                    (
                        "Bearer", await gapi.InvokeAsync<string>("getAccessToken")
                    );

                    request.Content = content(stream);

                    using var response = await Http.SendAsync(request);
                    response.EnsureSuccessStatusCode();

                    // Reached only after a success status, so a failed save leaves the Modified
                    // badge showing.
                    document.MarkSaved();
                    await postAsync(response);
                });
            }

            // Folder picking and parseState below run outside Wait, so no spinner covers the
            // picker.
            if (id != null)
            {
                await PostAsync(HttpMethod.Patch, await gapi.InvokeAsync<string>("updateUri", id), stream => new StreamContent(stream), _ =>
                {
                    return Task.CompletedTask;
                });
            }
            else
            {
                var state = await gapi.InvokeAsync<string[]>("parseState");
                // A "create" state supplies the folder id in its second element; otherwise the
                // user picks a folder.
                var folderId = state?[0] == "create"
                    ? state[1]
                    : await gapi.InvokeAsync<string>("pickFolder");

                // A null folder means the pick was cancelled, and nothing is sent.
                if (folderId == null)
                    return;

                await PostAsync(HttpMethod.Post, await gapi.InvokeAsync<string>("createUri"), stream =>
                {
                    // multipart/related body: the first part is the JSON metadata with name and
                    // parent folder, the second the document bytes.
                    var content = new MultipartContent("related");
                    content.Add(JsonContent.Create(new { name = name + ".sekkeisho", parents = new[] { folderId } }));
                    content.Add(new StreamContent(stream));
                    return content;
                }, async response =>
                {
                    // id is set before navigating so QueryAsync sees the same id and skips
                    // reloading.
                    id = (await response.Content.ReadFromJsonAsync<File>()).id;
                    Navigation.NavigateTo(await gapi.InvokeAsync<string>("buildState", id));
                });
            }
        }

        /// <summary>
        /// Asks gapi to rename the open file, starting from the current name; a null result keeps
        /// the name unchanged.
        /// </summary>
        async Task RenameAsync()
        {
            var result = await gapi.InvokeAsync<string>("rename", id, name);
            if (result == null)
                return;

            name = result;
            StateHasChanged();
        }

        /// <summary>
        /// Replaces the document with an uploaded file, reading at most 512000 bytes;
        /// OpenReadStream's stream throws when the file is larger.
        /// </summary>
        Task OnInputFileChange(InputFileChangeEventArgs e)
        {
            return Wait(async () =>
            {
                using var stream = e.File.OpenReadStream(512000);
                document = await Sekkeisho.LoadAsync(stream);
            });
        }

        async Task Upload()
        {
            // Passes the hidden container reference to the invokeInput helper; the chosen file
            // then arrives at OnInputFileChange.
            await helpers.InvokeVoidAsync("invokeInput", uploadInput);
        }

        /// <summary>
        /// Serialises the whole document in memory and hands it to invokeAnchor as a base64 data
        /// URI, fixed file name new.sekkeisho; base64 grows the size by about 4/3, so 3000 bytes
        /// become 4000 characters.
        /// </summary>
        async Task Download()
        {
            using (var stream = new MemoryStream())
            {
                await document.SaveAsync(stream);
                await helpers.InvokeVoidAsync("invokeAnchor", downloadAnchor, "data:application/octet-stream;base64," + Convert.ToBase64String(stream.ToArray()), "new.sekkeisho");
            }
        }

        /// <summary>
        /// Picks a file, loads it as a Sekkeisho and merges the Daika in the first root line into
        /// the current hyo as one undoable step.
        /// </summary>
        async Task MergeDaikaAsync()
        {
            var daikaId = await gapi.InvokeAsync<string>("pickFile");

            // A cancelled pick returns null and skips the download.
            if (daikaId != null)
            {
                await Wait(() => OpenAsync(daikaId, async stream =>
                {
                    // Only a file whose first root line holds a Daika is merged; any other file is
                    // loaded and dropped without a change.
                    if((await Sekkeisho.LoadAsync(stream)).Root.Lines[0].Item is Daika daika)
                    {
                        // Begin starts the edit that is either committed with a message or
                        // cancelled below.
                        document.Begin();
                        try
                        {
                            ((Daika)hyo).Merge(daika);
                            // The message becomes the undo tooltip text.
                            document.Commit("歩掛を読み込み");
                        }
                        catch
                        {
                            // Any merge failure rolls the edit back and is not rethrown, so the
                            // spinner simply closes.
                            document.Cancel();
                        }
                    }
                }));
            }
        }

        /// <summary>
        /// Rebuilds the page as a sample: a new document with two machine items, four pile items
        /// that use them, and root lines for each, all in one edit after the one NewSekkeisho
        /// commits.
        /// </summary>
        void SampleSekkeisho()
        {
            // Adds a named cell to the given Hyo's module; the item formulas below refer to these
            // names.
            void 変数 (Hyo hyo, string name, string source)
            {
                hyo.Module.AddCell(name, source);
            }

            Line 行(Hyo hyo, string description, string amount, string quantity)
            {
                // Every line is added with int.MaxValue as the position argument.
                var row = hyo.AddLine(int.MaxValue);
                row.Description.Master.Source = description;
                row.UnitAmount.Master.Source = amount;
                row.Quantity.Master.Source = quantity;
                return row;
            }

            // Adds a line that refers to an existing item rather than its own amount source.
            Line 工種 (Hyo hyo, Item item, string quantity)
            {
                var row = hyo.AddLine(int.MaxValue);
                row.Item = item;
                row.Quantity.Master.Source = quantity;
                return row;
            }

            // Starts from NewSekkeisho so the 丸め functions used in the formulas exist.
            NewSekkeisho();

            document.Begin();

            // Each machine item is built once and the same instance is referenced from every pile
            // item and from the root.
            Daika バックホウ = バックホウ運転(1, 45, 1.28M);
            Daika バックホウ運転 (decimal 労務, decimal 燃料, decimal 賃料)
            {
                var daika = new Daika(document);
                daika.Description.Master.Source = "バックホウ({型})運転\n{規格}";
                // The doubled quotes in the verbatim string keep quote marks in the cell source,
                // unlike the bare numbers given to 労務, 燃料 and 賃料.
                変数(daika, "型", @"""クローラ型""");
                変数(daika, "規格", @"""[標準型・ガ(1次)]山積0.5m3(平積0.4m3)""");
                変数(daika, "労務", $"{労務}");
                変数(daika, "燃料", $"{燃料}");
                変数(daika, "賃料", $"{賃料}");
                行(daika, "運転手 (特殊)", "24200", "労務");
                行(daika, "燃料費 軽油", "111"  , "燃料");
                行(daika, "機械賃料 ({型})\n{規格}", "6110", "賃料");
                // Traced: if 金額集計 over the pattern, which matches every description except exactly
                // 諸雑費, gives 1234, then 切り上げ at -1 gives 1240 and this line's amount is 1240 -
                // 1234 = 6.
                行(daika, "諸雑費"        , null    , "1").Amount.Master.Source = @"丸め.切り上げ(
    金額集計(""^(?!諸雑費$)""), -1
) - 金額集計(""^(?!諸雑費$)"")";
                return daika;
            }

            // Called before its declaration, as C# allows for local functions.
            Daika クローラクレーン = クローラクレーン運転(52, 1);
            Daika クローラクレーン運転 (decimal 燃料, decimal 賃料)
            {
                var daika = new Daika(document);
                daika.Description.Master.Source = "クローラクレーン運転\n{規格}";
                変数(daika, "規格", @"""油圧駆動式ウインチ・ラチスジブ型40t吊""");
                変数(daika, "燃料", $"{燃料}");
                変数(daika, "賃料", $"{賃料}");
                行(daika, "燃料費 軽油"         , "111"  , "燃料");
                行(daika, "機械賃料\n{規格}"    , "56500", "賃料");
                行(daika, "諸雑費"              , null   , "1").Amount.Master.Source = @"丸め.切り上げ(
    金額集計(""^(?!諸雑費$)""), -1
) - 金額集計(""^(?!諸雑費$)"")";
                return daika;
            }

            // Builds one pile item from method, N, diameter D, length L and L1.
            Daika 現場打杭工 (string 工法, decimal N, decimal D, decimal L, decimal L1)
            {
                var daika = new Daika(document);
                daika.Description.Master.Source = "現場打杭工" +
                    " {工法 == A工法 ? \"A工法\" : \"B工法\"}, Φ{D}mm, 杭長{L}m";
                // The cell holds the name A工法 or B工法, which are cells with values 0 and 1, so 工法
                // == A工法 compares those values.
                変数(daika, "工法", 工法);
                変数(daika, "N", $"{N}");
                変数(daika, "D", $"{D}");
                変数(daika, "L", $"{L}");
                変数(daika, "L1", $"{L1}");
                変数(daika, "n1", "1");
                変数(daika, "n2", "1");
                変数(daika, "n3", "2");
                変数(daika, "n4", "工法 == A工法 ? 2 : 1");
                // Table lookup by L1 band and D band; for L1 = 20 and D = 1016 the L1 <= 20 branch
                // and D <= 1100 give 0.69, and for D = 1500 it gives 0.93; D under 800, above 2000
                // or L1 outside 0 to 70 yields error.
                変数(daika, "d1", @"L1 <= 0 ? error :
L1 <= 10 ?
    D < 800 ? error :
    D <= 1100 ? 0.51 :
    D <= 1400 ? 0.55 :
    D <= 1700 ? 0.59 :
    D <= 2000 ? 0.63 :
    error :
L1 <= 20 ?
    D < 800 ? error :
    D <= 1100 ? 0.69 :
    D <= 1400 ? 0.81 :
    D <= 1700 ? 0.93 :
    D <= 2000 ? 1.05 :
    error :
L1 <= 30 ?
    D < 800 ? error :
    D <= 1100 ? 0.87 :
    D <= 1400 ? 1.07 :
    D <= 1700 ? 1.27 :
    D <= 2000 ? 1.47 :
    error :
L1 <= 40 ?
    D < 800 ? error :
    D <= 1100 ? 1.05 :
    D <= 1400 ? 1.33 :
    D <= 1700 ? 1.61 :
    D <= 2000 ? 1.90 :
    error :
L1 <= 50 ?
    D < 800 ? error :
    D <= 1100 ? 1.23 :
    D <= 1400 ? 1.59 :
    D <= 1700 ? 1.96 :
    D <= 2000 ? 2.32 :
    error :
L1 <= 60 ?
    D < 800 ? error :
    D <= 1100 ? 1.41 :
    D <= 1400 ? 1.85 :
    D <= 1700 ? 2.30 :
    D <= 2000 ? 2.74 :
    error :
L1 <= 70 ?
    D < 800 ? error :
    D <= 1100 ? 1.59 :
    D <= 1400 ? 2.11 :
    D <= 1700 ? 2.64 :
    D <= 2000 ? 3.16 :
    error :
error");
                // For A工法 γ is 1; for B工法 it is 1.70 when D <= 1400, else 1.47, so the B, D = 1500
                // item uses 1.47.
                変数(daika, "γ", "工法 == A工法 ? 1 : D <= 1400 ? 1.70 : 1.47");
                変数(daika, "d", "d1 * N * γ");
                変数(daika, "δ", "D <= 1400 ? 0.70 : 0.80");
                変数(daika, "ε1", "0.99");
                // Zero for B工法, which makes the second crane line's quantity 0 there; for A with D
                // = 1016 it is 0.99, with D = 1500 it is 0.68.
                変数(daika, "ε2", "工法 == A工法 ? D <= 1400 ? 0.99 : 0.68 : 0");
                変数(daika, "π", "3.14");
                変数(daika, "K", "0.12");
                変数(daika, "A工法", "0");
                変数(daika, "B工法", "1");
                行(daika, "土木一般世話役 *", "24700", "γ * d1 * n1");
                行(daika, "特殊作業員 *"    , "24600", "γ * d1 * n2");
                行(daika, "とび工 *"        , "27300", "γ * d1 * n3");
                行(daika, "普通作業員 *"    , "21500", "γ * d1 * n4");
                // Rounded to 3 decimals; for A, D = 1016, L1 = 20: 1.51 * 1 * 0.69 = 1.0419 gives
                // 1.042.
                行(daika, "油圧式鋼管圧入引抜機 *"            , "33500", "丸め.四捨五入(1.51 * γ * d1, 3)");
                行(daika, "リバースサーキュレーションドリル *", "44000", "丸め.四捨五入(1.51 * γ * δ * d1, 3)");
                // The trailing " *" appended to these descriptions lines up with the " \\*$"
                // pattern in this item's 諸雑費 formula.
                工種(daika, クローラクレーン, "丸め.四捨五入(γ * ε1 * d1, 3)").Description.Master.Source += " *";
                工種(daika, クローラクレーン, "丸め.四捨五入(γ * ε2 * d1, 3)").Description.Master.Source += " *";
                工種(daika, バックホウ      , "丸め.四捨五入(1.09 * γ * δ * d1, 3)").Description.Master.Source += " *";
                // For D = 1016 and L = 18: 0.785 * 1.032256 * 18 * 1.12 ≈ 16.336, rounded at 1 to
                // 16.3.
                行(daika, "コンクリート", "16200", "丸め.四捨五入(π / 4 * (D / 1000)^2 * L * (1 + K), 1)");
                行(daika, "鉄筋工", "54 + 69 * 1.03", "1500");
                // Quantity 31 and the @Q term feed a truncation to 4 valid digits, from which the
                // same non-諸雑費 total is subtracted, as in the machine items.
                行(daika, "諸雑費", null, "31").Amount.Master.Source = @"丸め.有効桁切り捨て(
    金額集計(""^(?!諸雑費$)"") +
    金額集計("" \\*$"") * @Q / 100,
    4
) - 金額集計(""^(?!諸雑費$)"")";
                return daika;
            }

            // Four pile variants, both methods at D = 1016 and 1500, with quantities 10, 20, 15
            // and 25.
            工種(document.Root, 現場打杭工("A工法", 30,  1016, 18, 20), "10");
            工種(document.Root, 現場打杭工("A工法", 30,  1500, 18, 20), "20");
            工種(document.Root, 現場打杭工("B工法", 30,  1016, 18, 20), "15");
            工種(document.Root, 現場打杭工("B工法", 30,  1500, 18, 20), "25");
            // The machine items appear at the root with quantity 0.
            工種(document.Root, バックホウ, "0");
            工種(document.Root, クローラクレーン, "0");

            // Commits the whole sample as one edit and then calls Reset, as NewSekkeisho does.
            document.Commit();
            document.Reset();
        }
    }
}
