/*
 * Renders SekkeishoView inside the Page component and drives it as a user would: pointer-down
 * selects a cell or header, toolbar buttons found by exact title act on the selection, and cell
 * edits end with EditCellCommit. Documents are built with NewDocument and AddLine, which
 * IndexTests also uses. Each test checks the rendered line table (rows, cells by column, the
 * footer total) against the Sekkeisho model, including its undo entries and the table the view
 * reported through OnChange.
 */
using System;
using System.Linq;
using AngleSharp.Dom;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Evretix.Blazor.Shared;
using Evretix.Core;
using Xunit;

namespace Evretix.Blazor.Tests
{
    public class SekkeishoViewTests : BunitContext
    {
        /// <summary>
        /// Joins SekkeishoView the way Index does: its OnChange re-renders the page.
        /// </summary>
        public class Page : ComponentBase
        {
            [Parameter] public Sekkeisho Document { get; set; }
            [Parameter] public bool ShowAllRows { get; set; }
            [Parameter] public bool ShowSources { get; set; }
            /// <summary>
            /// Set from OnChange, so it holds the table the view last reported: the nested table
            /// after following its link, and the root after the breadcrumb.
            /// </summary>
            public Hyo Hyo { get; private set; }

            protected override void BuildRenderTree(RenderTreeBuilder builder)
            {
                builder.OpenComponent<SekkeishoView>(0);
                builder.AddAttribute(1, "Document", Document);
                builder.AddAttribute(2, "ShowAllRows", ShowAllRows);
                builder.AddAttribute(3, "ShowSources", ShowSources);
                builder.AddAttribute(4, "OnChange", EventCallback.Factory.Create<Hyo>(this, x => Hyo = x));
                builder.CloseComponent();
            }
        }

        private readonly BunitJSModuleInterop helpers;

        public SekkeishoViewTests()
        {
            // Loose mode lets the editCell and other helper calls succeed with default results;
            // EditingACellRecomputesTheAmountAndTheTotal only checks that editCell was invoked.
            helpers = JSInterop.SetupModule("./helpers.js");
            helpers.Mode = JSRuntimeMode.Loose;
        }

        /// <summary>
        /// The edits in build run inside one Begin/Commit, and Reset then leaves no undo entry for
        /// them. InsertsTablesAndItems relies on this when it counts exactly three entries after
        /// three inserts.
        /// </summary>
        internal static Sekkeisho NewDocument(Action<Sekkeisho> build)
        {
            var document = new Sekkeisho();
            document.Begin();
            document.Root.Description.Master.Source = "本工事費内訳書";
            build(document);
            document.Commit();
            document.Reset();
            return document;
        }

        internal static Line AddLine(Hyo hyo, string description, string unitAmount, string quantity)
        {
            var line = hyo.AddLine(int.MaxValue);
            line.Description.Master.Source = description;
            line.UnitAmount.Master.Source = unitAmount;
            line.Quantity.Master.Source = quantity;
            return line;
        }

        /// <summary>
        /// Amounts 100, 20 and 3, with a total of 123.
        /// </summary>
        private static Sekkeisho ThreeLines() => NewDocument(document =>
        {
            AddLine(document.Root, "a", "100", "1");
            AddLine(document.Root, "b", "20", "1");
            AddLine(document.Root, "c", "3", "1");
        });

        private IRenderedComponent<Page> RenderView(Sekkeisho document, bool showAllRows = false, bool showSources = false) =>
            Render<Page>(p => p
                .Add(x => x.Document, document)
                .Add(x => x.ShowAllRows, showAllRows)
                .Add(x => x.ShowSources, showSources));

        /// <summary>
        /// Only the body rows of the bordered line table. A line of quantity zero has no row unless
        /// ShowAllRows is set.
        /// </summary>
        private static System.Collections.Generic.IReadOnlyList<IElement> Rows(IRenderedComponent<Page> cut) => cut.FindAll("table.table-bordered > tbody > tr");

        /// <summary>
        /// Columns as the tests use them: 1 is the description, 2 the quantity, 3 the unit amount
        /// and 4 the amount.
        /// </summary>
        private static IElement LineCell(IRenderedComponent<Page> cut, int row, int column) => Rows(cut)[row].Children[column];

        private static string Total(IRenderedComponent<Page> cut) => cut.Find("tfoot > tr > td:last-child").TextContent.Trim();

        /// <summary>
        /// Unlike the IndexTests helper, this one includes the closing quote, so the title must
        /// match exactly.
        /// </summary>
        private static IElement Button(IRenderedComponent<Page> cut, string title) =>
            cut.FindAll("button").Single(x => x.InnerHtml.Contains($"title=\"{title}\""));

        /// <summary>
        /// Pointer-down on the line table's header, which makes inserts go to the top.
        /// </summary>
        private static void SelectHeader(IRenderedComponent<Page> cut) => cut.Find("th div.col.text-center > div").PointerDown();

        private static void Edit(IRenderedComponent<Page> cut, IElement cell, string text)
        {
            cell.PointerDown();
            Button(cut, "セルを編集").Click();
            // EditCellCommit is called on the renderer's dispatcher through InvokeAsync, because
            // it changes component state outside a DOM event that bUnit triggers.
            cut.InvokeAsync(() => cut.FindComponent<SekkeishoView>().Instance.EditCellCommit(text));
        }

        [Fact]
        public void EditingACellRecomputesTheAmountAndTheTotal()
        {
            var cut = RenderView(ThreeLines());

            // Quantity 3 on the first line gives 100 × 3 = 300, and the total becomes 300 + 20 + 3
            // = 323.
            Edit(cut, LineCell(cut, 0, 2), "3");

            helpers.VerifyInvoke("editCell");
            Assert.Equal("300", LineCell(cut, 0, 4).TextContent.Trim());
            Assert.Equal("323", Total(cut));
        }

        [Fact]
        public void ResettingACellBringsBackItsDefault()
        {
            var document = ThreeLines();
            var cut = RenderView(document);
            // Overriding the first amount with 7 gives a total of 7 + 20 + 3 = 30.
            Edit(cut, LineCell(cut, 0, 4), "7");
            Assert.Equal("30", Total(cut));

            LineCell(cut, 0, 4).PointerDown();
            // Reset clears the custom source, so the amount falls back to 100 × 1 and the total
            // returns to 123.
            Button(cut, "セルをリセット").Click();

            Assert.Null(document.Root.Lines[0].Amount.Custom.Source);
            Assert.Equal("123", Total(cut));
        }

        [Fact]
        public void InsertsTablesAndItems()
        {
            var document = NewDocument(_ => { });
            var cut = RenderView(document);

            // With the header selected, each insert lands at the top. The model and the rows
            // therefore list the inserts in reverse click order: a plain item with no Item, then
            // the daika, then the table. Each insert is its own undo entry.
            SelectHeader(cut);
            Button(cut, "新しい表を挿入").Click();
            Button(cut, "新しい代価表を挿入").Click();
            Button(cut, "新しい項目を挿入").Click();

            var lines = document.Root.Lines;
            Assert.Null(lines[0].Item);
            Assert.IsType<Daika>(lines[1].Item);
            Assert.IsType<Hyo>(lines[2].Item);
            Assert.Equal(new[] { "新しい項目", "新しい代価表", "新しい表" }, Rows(cut).Select(x => x.Children[1].TextContent.Trim()));
            Assert.Equal(3, document.UndoEntries.Count);
        }

        [Fact]
        public void InsertsBeforeTheSelectedLineWhenLinesAreHidden()
        {
            // The zero-quantity line has no row, so row 1 is b. Inserting there puts the new line
            // before b in the model, after the hidden line, and the new line becomes current at
            // row 1.
            var document = NewDocument(document =>
            {
                AddLine(document.Root, "a", "1", "1");
                AddLine(document.Root, "zero", "1", "0");
                AddLine(document.Root, "b", "1", "1");
            });
            var cut = RenderView(document);

            LineCell(cut, 1, 1).PointerDown();
            Button(cut, "新しい項目を挿入").Click();
            Assert.Equal("a zero 新しい項目 b", string.Join(" ", document.Root.Lines.Select(x => x.Description.Used.Value)));
            Assert.Equal("true", LineCell(cut, 1, 1).GetAttribute("data-current"));

            // With the footer row selected, an insert appends at the end.
            cut.Find("tfoot > tr").PointerDown();
            Button(cut, "新しい項目を挿入").Click();
            Assert.Equal("新しい項目", document.Root.Lines[^1].Description.Used.Value);
        }

        [Fact]
        public void MovesALineUpAndDown()
        {
            var document = ThreeLines();
            var cut = RenderView(document);

            // Selecting b and moving it up gives b a c, and the selection follows it to row 0. Two
            // moves down give a b c and then a c b, leaving the selection on row 2.
            LineCell(cut, 1, 1).PointerDown();
            Button(cut, "行を上へ移動").Click();
            Assert.Equal("b a c", string.Join(" ", document.Root.Lines.Select(x => x.Description.Used.Value)));
            Assert.Equal("true", LineCell(cut, 0, 1).GetAttribute("data-current"));

            Button(cut, "行を下へ移動").Click();
            Button(cut, "行を下へ移動").Click();
            Assert.Equal("a c b", string.Join(" ", document.Root.Lines.Select(x => x.Description.Used.Value)));
            Assert.Equal("true", LineCell(cut, 2, 1).GetAttribute("data-current"));
        }

        [Fact]
        public void DeletesALine()
        {
            var document = ThreeLines();
            var cut = RenderView(document);

            // Removing a (100) leaves b first and a total of 20 + 3 = 23.
            LineCell(cut, 0, 1).PointerDown();
            Button(cut, "行を削除").Click();

            Assert.Equal(2, Rows(cut).Count);
            Assert.Equal("b", LineCell(cut, 0, 1).TextContent.Trim());
            Assert.Equal("23", Total(cut));
        }

        [Fact]
        public void DeletingTheLastLineSelectsTheTotal()
        {
            var cut = RenderView(ThreeLines());

            // With no line left below, the selection moves to the footer total, where editing is
            // disabled.
            LineCell(cut, 2, 1).PointerDown();
            Button(cut, "行を削除").Click();

            Assert.Equal("true", cut.Find("tfoot td[data-current]").GetAttribute("data-current"));
            Assert.True(Button(cut, "セルを編集").HasAttribute("disabled"));
        }

        [Fact]
        public void ShowsTheSignOfValuesBetweenMinusOneAndZero()
        {
            // A value between -1 and 0 keeps its minus sign in both the amount cell and the total.
            var cut = RenderView(NewDocument(document => AddLine(document.Root, "値引", "-0.5", "1")));

            Assert.Equal("-0.5", LineCell(cut, 0, 4).TextContent.Trim());
            Assert.Equal("-0.5", Total(cut));
        }

        [Fact]
        public void EntersANestedTableAndLeavesItByTheBreadcrumb()
        {
            Hyo inner = null;
            var document = NewDocument(document =>
            {
                inner = new Hyo(document);
                inner.Description.Master.Source = "内訳";
                AddLine(inner, "材料", "40", "1");
                // The line's unit amount "@I.@A" and description "{@I.@D}" read the amount and
                // description of its Item.
                var line = AddLine(document.Root, null, "@I.@A", "2");
                line.Description.Master.Source = "{@I.@D}";
                line.Item = inner;
            });
            var cut = RenderView(document);

            // Following the link shows the inner table, whose total is 40. Back at the root, the
            // line shows 内訳 and 40 × 2 = 80.
            cut.Find("tbody a").Click();
            Assert.Same(inner, cut.Instance.Hyo);
            Assert.Equal("材料", LineCell(cut, 0, 1).TextContent.Trim());
            Assert.Equal("40", Total(cut));

            cut.Find("span.breadcrumb-item a").Click();
            Assert.Same(document.Root, cut.Instance.Hyo);
            Assert.Equal("内訳", LineCell(cut, 0, 1).TextContent.Trim());
            Assert.Equal("80", Total(cut));
        }

        [Fact]
        public void ShowAllRowsShowsLinesOfQuantityZero()
        {
            var cut = RenderView(NewDocument(document =>
            {
                AddLine(document.Root, "a", "100", "1");
                AddLine(document.Root, "zero", "100", "0");
            }));
            // The quantity-zero line has no row until ShowAllRows is set. Render changes only that
            // parameter and keeps the document.
            Assert.Single(Rows(cut));

            cut.Render(p => p.Add(x => x.ShowAllRows, true));

            Assert.Equal("zero", LineCell(cut, 1, 1).TextContent.Trim());
        }

        [Fact]
        public void ShowSourcesShowsTheFormulas()
        {
            // Without ShowSources no div.small is rendered. With it, the unit amount cell shows
            // its source "100" and the amount cell shows the default formula "@U * @Q", unit
            // amount times quantity.
            Assert.Empty(RenderView(ThreeLines()).FindAll("div.small"));

            var cut = RenderView(ThreeLines(), showSources: true);

            Assert.Equal("100", LineCell(cut, 0, 3).QuerySelector("div.small").TextContent);
            Assert.Equal("@U * @Q", LineCell(cut, 0, 4).QuerySelector("div.small").TextContent);
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        public void EditsVariablesOfATableAndOfTheDocument(int table)
        {
            var document = NewDocument(document =>
            {
                document.Root.Module.AddCell("x", "1");
                document.Module.AddCell("y", "1");
                AddLine(document.Root, "a", "rate", "1");
            });
            // Case 0 edits the root table's variables and case 1 the document's; table picks the
            // matching non-bordered variables table.
            var module = new[] { document.Root.Module, document.Module }[table];
            var cut = RenderView(document);
            IElement Variable(int row, int column) => cut.FindAll("div > table.table:not(.table-bordered) > tbody")[table].Children[row].Children[column];

            // The variables tables are the non-bordered ones. table * 3 picks the first header
            // cell of the chosen table, since the Variable columns 0, 1 and 2 are name, value and
            // source.
            cut.FindAll("div > table.table:not(.table-bordered) th")[table * 3].PointerDown();
            Button(cut, "新しい項目を挿入").Click();
            // The inserted variable goes first and gets the default name name0.
            Assert.Equal("name0", module.Entries[0].Name);

            // Renamed to rate and given the source 6 * 7, it shows the value 42. The line's unit
            // amount "rate" times quantity 1 makes the total 42.
            Edit(cut, Variable(0, 0), "rate");
            Edit(cut, Variable(0, 2), "6 * 7");
            Assert.Equal("42", Variable(0, 1).TextContent.Trim());
            Assert.Equal("42", Total(cut));

            Variable(0, 0).PointerDown();
            // Moving down puts rate after the variable set up in the document. Deleting it leaves
            // only that variable, and rate is no longer found.
            Button(cut, "変数を下へ移動").Click();
            Assert.Equal("rate", module.Entries[1].Name);

            Button(cut, "変数を削除").Click();
            Assert.Single(module.Entries);
            Assert.Null(module.Find("rate"));
        }

        [Fact]
        public void EditsTheUnitQuantityAndTheUnitAmountOfADaika()
        {
            Daika daika = null;
            var document = NewDocument(document =>
            {
                daika = new Daika(document);
                AddLine(daika, "労務", "300", "1");
                var line = AddLine(document.Root, "代価", "@I.@A", "2");
                line.Item = daika;
            });
            var cut = RenderView(document);
            cut.Find("tbody a").Click();

            // The current span in the daika's header is its unit quantity. Setting it to 3 gives a
            // daika amount of 300 / 3 = 100, shown in the second footer row.
            Edit(cut, cut.Find("th span[data-current]"), "3");
            Assert.Equal("100", cut.FindAll("tfoot > tr")[1].Children[2].TextContent.Trim());
            Assert.Equal(100m, daika.Amount.Used.Value);

            Edit(cut, cut.FindAll("tfoot > tr")[1].Children[2], "150");
            Assert.Equal("150", cut.FindAll("tfoot > tr")[1].Children[2].TextContent.Trim());
            Assert.Equal(300m, document.Root.TotalAmount);
        }
    }
}
