/*
 * Renders one table of a Sekkeisho document as an editable grid, building the Blazor render tree
 * by hand. The grid has the table's lines with quantity, unit amount and amount, a total, a
 * per-unit price for Daika tables, and variable tables for the shown table's module and the
 * document's module. Pointer-down handlers set a selection triple (current, row, column) through
 * SetCurrent, and toolbar actions act on it through Edit, which wraps each change in a document
 * transaction; the document's commit, cancel, undo and redo events then call Refresh to rebuild
 * the rows. Enter and Leave move between nested tables and keep the path that feeds the
 * breadcrumbs. Cell editing uses a contenteditable element driven by helpers.js: EditCell queues
 * the script call for after the next render, and the edit ends through EditCellCommit or
 * EditCellCancel, which script can call, or through EditCellCommitAsync on a later pointer-down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

using Evretix.Core;

namespace Evretix.Blazor.Shared
{
    /// <summary>
    /// Implements IAsyncDisposable as well as IDisposable so the imported JavaScript module can be
    /// released asynchronously; both disposal paths detach the component from the document.
    /// </summary>
    public class SekkeishoView : ComponentBase, IDisposable, IAsyncDisposable
    {
        /// <summary>
        /// Backing field for Document. Only the setter assigns it, so the event subscriptions
        /// always belong to the document held here.
        /// </summary>
        private Sekkeisho document;
        /// <summary>
        /// The table being shown. It starts as document.Root and is reassigned only by the Document
        /// setter, Enter, Leave and the restore in Committing. Every column accessor and render
        /// step reads it at call time, never from a stored copy.
        /// </summary>
        private Hyo hyo;
        /// <summary>
        /// Lines entered from the root down to hyo: path[i].Item is the table at depth i + 1, so
        /// when the path is not empty, its last entry's item is hyo. The breadcrumbs and Leave read
        /// it.
        /// </summary>
        private readonly List<Line> path = new();

        /// <summary>
        /// Column objects serve as identities in the selection and carry accessors for a cell's raw
        /// source text. A column with no SetValue (columnEnter, columnTotalAmount,
        /// columnVariableValue) can be selected but not edited or reset.
        /// </summary>
        private readonly Column columnHyoDescription;
        private readonly Column columnUnitQuantity;
        private readonly Column columnEnter;
        private readonly Column columnDescription;
        private readonly Column columnUnitAmount;
        private readonly Column columnQuantity;
        private readonly Column columnAmount;
        private readonly Column columnTotalAmount;
        private readonly Column columnHyoAmount;
        private readonly Column columnVariableName;
        private readonly Column columnVariableValue;
        private readonly Column columnVariableSource;

        /// <summary>
        /// Swapping the document moves the six event handlers from the old document to the new one,
        /// forgets the navigation path and rows, and shows the new root at row 0 with no column
        /// selected. Assigning the instance already held does nothing.
        /// </summary>
        [Parameter]
        public Sekkeisho Document
        {
            get => document;
            set
            {
                if (value == document)
                    return;

                // Any open edit is discarded, not written, because the row and column it points at
                // are reset below.
                EditCellCancel();

                if (document is not null)
                {
                    // Unsubscribing first keeps a replaced document from calling back into this
                    // view after the swap.
                    document.ModifiedChanged -= InvokeOnChange;
                    document.Committing -= Committing;
                    document.Committed -= Refresh;
                    document.Canceled -= Refresh;
                    document.Undone -= Refresh;
                    document.Redone -= Refresh;
                }
                document = value;
                // The path and rows describe the old document's tables, so they are dropped before
                // a new root is chosen.
                path.Clear();
                rows = null;
                if (document is not null)
                {
                    document.ModifiedChanged += InvokeOnChange;
                    document.Committing += Committing;
                    document.Committed += Refresh;
                    document.Canceled += Refresh;
                    document.Undone += Refresh;
                    document.Redone += Refresh;
                    // hyo must be set before UpdateRows, because UpdateRows formats hyo's lines.
                    hyo = document.Root;
                    UpdateRows();
                }
                row = 0;
                column = null;
                // Listeners learn of the switch through OnChange, which passes the table now
                // shown.
                InvokeOnChange();
            }
        }

        private bool showAllRows;

        [Parameter]
        public bool ShowAllRows
        {
            get => showAllRows;
            // Toggling the filter keeps the same line selected. The selected Line is remembered,
            // rows are rebuilt, and row becomes the number of visible lines that come before that
            // Line in hyo.Lines. If the Line is now hidden, the index lands on the next visible
            // line. A title, total or unit-price selection has no Row, so it falls back to row 0.
            set
            {
                if (value == showAllRows)
                    return;

                EditCellCancel();

                showAllRows = value;
                // Read before UpdateRows replaces rows. This local shadows the current field.
                var current = rows.ElementAtOrDefault(row);
                UpdateRows();
                // Example: lines A (quantity 0), B (2) and C (1) are all shown, and C is selected
                // at row 2. Hiding rows leaves only B visible before C, so row becomes 1, which is
                // C in the new rows [B, C].
                row = current is null ? 0 : hyo.Lines
                    .TakeWhile(x => x != current.Line)
                    .Count(IsVisible);
                InvokeOnChange();
            }
        }

        /// <summary>
        /// The visible lines of hyo with their formatted, padded numbers. Its indices are the main
        /// table's row values; rows.Count stands for the total row and rows.Count + 1 for a Daika's
        /// per-unit price row.
        /// </summary>
        private IReadOnlyList<Row> rows;

        /// <summary>
        /// When set, cells that RenderEditable draws outside editing also show the raw source text
        /// under the displayed value.
        /// </summary>
        [Parameter]
        public bool ShowSources { get; set; }

        /// <summary>
        /// Formatted total and per-unit price for the footer, padded by UpdateRows to the amount
        /// column's fraction width. unitAmount is null unless hyo is a Daika.
        /// </summary>
        private Aligned totalAmount;
        private Aligned unitAmount;

        /// <summary>
        /// Raised with the shown table whenever the view or the document changes, including on the
        /// document's ModifiedChanged event.
        /// </summary>
        [Parameter]
        public EventCallback<Hyo> OnChange { get; set; }

        [Inject]
        private IJSRuntime JS { get; set; }

        /// <summary>
        /// Created on first render and passed to the editCell script, giving the script a handle
        /// for calling this component's [JSInvokable] methods.
        /// </summary>
        private DotNetObjectReference<SekkeishoView> thisDNO;
        /// <summary>
        /// The helpers.js module, imported on first render and null before it. Reading and opening
        /// the contenteditable editor go through it.
        /// </summary>
        private IJSObjectReference helpers;

        /// <summary>
        /// Owner of the selection: hyo for the main table, a Module for a variable table, or null
        /// after a click outside both. It is compared by reference, so a nested module is selected
        /// independently of its parent.
        /// </summary>
        private object current;
        /// <summary>
        /// Selected row; its meaning depends on current. For hyo it indexes rows, where -1 is the
        /// title area, rows.Count the total and rows.Count + 1 the per-unit price. For a module it
        /// indexes Entries.
        /// </summary>
        private int row;
        /// <summary>
        /// Selected column. Null means no cell is selected, which disables the edit and reset
        /// buttons.
        /// </summary>
        private Column column;
        /// <summary>
        /// True while the selected cell is shown as a contenteditable editor. EditCellCommit clears
        /// it before it writes to the document.
        /// </summary>
        private bool editing;
        /// <summary>
        /// Set by the element-reference capture of whichever editor was rendered last. The queued
        /// editCell call and getInnerText read it.
        /// </summary>
        private ElementReference editElement;

        /// <summary>
        /// The accessors are built here rather than in field initializers because their lambdas use
        /// instance fields, which C# field initializers cannot reference. Each lambda reads hyo,
        /// rows or current when it is called, so the same Column keeps working after navigation or
        /// a rebuild.
        /// </summary>
        public SekkeishoView()
        {
            // Title-area columns ignore the row argument and always act on the shown table itself;
            // they are selected with row -1.
            columnHyoDescription = new()
            {
                GetValue = _ => hyo.Description.Used.Source,
                SetValue = (_, value) => hyo.Description.Custom.Source = value,
            };
            // The Daika cast relies on this column being selected from the unit-quantity span,
            // which is rendered only when hyo is a Daika.
            columnUnitQuantity = new()
            {
                GetValue = _ => ((Daika)hyo).UnitQuantity.Used.Source,
                SetValue = (_, value) => ((Daika)hyo).UnitQuantity.Custom.Source = value,
            };
            columnEnter = new();
            // Line columns index rows, the visible list, not hyo.Lines. The row number must
            // therefore come from the same UpdateRows pass that drew the cell.
            columnDescription = new()
            {
                GetValue = row => rows[row].Line.Description.Used.Source,
                SetValue = (row, value) => rows[row].Line.Description.Custom.Source = value,
            };
            columnUnitAmount = new()
            {
                GetValue = row => rows[row].Line.UnitAmount.Used.Source,
                SetValue = (row, value) => rows[row].Line.UnitAmount.Custom.Source = value,
            };
            columnQuantity = new()
            {
                GetValue = row => rows[row].Line.Quantity.Used.Source,
                SetValue = (row, value) => rows[row].Line.Quantity.Custom.Source = value,
            };
            columnAmount = new()
            {
                GetValue = row => rows[row].Line.Amount.Used.Source,
                SetValue = (row, value) => rows[row].Line.Amount.Custom.Source = value,
            };
            columnTotalAmount = new();
            columnHyoAmount = new()
            {
                GetValue = _ => hyo.Amount.Used.Source,
                SetValue = (_, value) => hyo.Amount.Custom.Source = value,
            };
            // Variable columns index the Entries of the Module held in current; they are selected
            // together with that Module as current.
            columnVariableName = new()
            {
                GetValue = row => ((Module)current).Entries[row].Name,
                SetValue = (row, value) => ((Module)current).Entries[row].Name = value,
            };
            columnVariableValue = new();
            // An entry whose value is not a Cell, such as a nested module, has no source text:
            // GetValue yields null and SetValue ignores the write.
            columnVariableSource = new()
            {
                GetValue = row => ((Module)current).Entries[row].Value is Cell cell ? cell.Source : null,
                SetValue = (row, value) =>
                {
                    if (((Module)current).Entries[row].Value is Cell cell)
                        cell.Source = value;
                },
            };
        }

        /// <summary>
        /// Sequence numbers are fixed per source position, as Blazor's diffing expects, so loop
        /// bodies reuse the same numbers on every pass. The layout is a title header with
        /// breadcrumbs and toolbar, a column header row, one row per entry in rows, a footer, and
        /// then the two module tables.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            {
                // A pointer-down that reaches this outer div, outside every table, commits any
                // open edit and clears the selection.
                builder.AddAttribute(1, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, () => SetCurrent(null, 0, null)));
                builder.OpenElement(2, "table");
                {
                    builder.AddAttribute(3, "class", "table table-bordered");
                    // Inside the table, a pointer-down commits any open edit, and propagation
                    // stops here. The outer div's clearing handler therefore never sees clicks on
                    // the table.
                    builder.AddAttribute(4, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, EditCellCommitAsync));
                    builder.AddEventStopPropagationAttribute(5, "onpointerdown", true);
                    builder.OpenElement(6, "thead");
                    {
                        builder.OpenElement(7, "tr");
                        {
                            builder.OpenElement(8, "th");
                            {
                                builder.AddAttribute(9, "colspan", "5");
                                builder.AddAttribute(10, "class", "sticky");
                                // Clicking bare header space clears the selection. The breadcrumb
                                // span and the title row below stop propagation, so their own
                                // clicks do not reach this handler.
                                builder.AddAttribute(11, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, () => SetCurrent(null, 0, null)));
                                builder.OpenElement(12, "div");
                                {
                                    builder.AddAttribute(13, "class", "container-fluid");
                                    builder.OpenElement(14, "span");
                                    {
                                        builder.AddAttribute(15, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, EditCellCommitAsync));
                                        builder.AddEventStopPropagationAttribute(16, "onpointerdown", true);
                                        // Breadcrumbs appear only inside a nested table: a link to
                                        // the root, then one link for each entered line except the
                                        // last, whose table is the one shown as the title.
                                        if (path.Count > 0)
                                        {
                                            builder.OpenElement(17, "span");
                                            {
                                                builder.AddAttribute(18, "class", "breadcrumb-item small");
                                                builder.OpenElement(19, "a");
                                                {
                                                    builder.AddAttribute(20, "href", " ");
                                                    // Leave(0) empties the path and returns to the root,
                                                    // selecting there the line that led out of it.
                                                    builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, (MouseEventArgs e) => Leave(0)));
                                                    builder.AddEventPreventDefaultAttribute(22, "onclick", true);
                                                    builder.AddContent(23, document.Root.Description.Used.Value);
                                                }
                                                builder.CloseElement();
                                            }
                                            builder.CloseElement();
                                            for (var i = 0; i < path.Count - 1; i++)
                                            {
                                                // Copied to a local because a C# for-loop variable
                                                // is shared by all iterations; capturing i directly
                                                // would make every link leave to the same level.
                                                var level = i + 1;
                                                builder.OpenElement(24, "span");
                                                {
                                                    builder.AddAttribute(25, "class", "breadcrumb-item small");
                                                    builder.OpenElement(26, "a");
                                                    {
                                                        builder.AddAttribute(27, "href", " ");
                                                        builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, (MouseEventArgs e) => Leave(level)));
                                                        builder.AddEventPreventDefaultAttribute(29, "onclick", true);
                                                        // The link that leaves to level i + 1 is labelled
                                                        // with path[i], the line whose table sits at that
                                                        // depth.
                                                        builder.AddContent(30, path[i].Description.Used.Value);
                                                    }
                                                    builder.CloseElement();
                                                }
                                                builder.CloseElement();
                                            }
                                        }
                                    }
                                    builder.CloseElement();
                                    builder.AddMarkupContent(31, "\r\n                    ");
                                    builder.OpenElement(32, "div");
                                    {
                                        builder.AddAttribute(33, "class", "row align-items-center");
                                        // Stops pointer-downs in the title row from reaching the
                                        // header's clear-selection handler and the table's commit
                                        // handler. The cells inside call SetCurrent themselves,
                                        // which commits first.
                                        builder.AddEventStopPropagationAttribute(34, "onpointerdown", true);
                                        builder.OpenElement(35, "div");
                                        {
                                            builder.AddAttribute(36, "class", "col text-center");
                                            builder.OpenElement(37, "div");
                                            {
                                                // Title fields use row -1, which never collides with
                                                // a line row or the footer rows.
                                                builder.AddAttribute(38, "data-current", DataCurrent(hyo, -1, columnHyoDescription));
                                                builder.AddAttribute(39, "class", "source " + CurrentClass(hyo, -1, columnHyoDescription));
                                                builder.AddAttribute(40, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, (PointerEventArgs e) => SetCurrent(hyo, -1, columnHyoDescription)));
                                                builder.AddContent(41, RenderEditable(hyo, -1, columnHyoDescription,
                                                    () => builder => { builder.OpenElement(0, "div"); { builder.AddContent(1, hyo.Description.Used.Value); } builder.CloseElement(); }));
                                            }
                                            builder.CloseElement();
                                        }
                                        builder.CloseElement();
                                        // Only a Daika shows a unit quantity beside the title; the
                                        // pattern variable daika feeds its display fragment.
                                        if (hyo is Daika daika)
                                        {
                                            builder.OpenElement(42, "div");
                                            {
                                                builder.AddAttribute(43, "class", "col-md-auto text-right");
                                                builder.OpenElement(44, "span");
                                                {
                                                    builder.AddAttribute(45, "data-current", DataCurrent(hyo, -1, columnUnitQuantity));
                                                    builder.AddAttribute(46, "class", "d-inline-flex flex-column " + CurrentClass(hyo, -1, columnUnitQuantity));
                                                    builder.AddAttribute(47, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, (PointerEventArgs e) => SetCurrent(hyo, -1, columnUnitQuantity)));
                                                    builder.AddContent(48, RenderEditable(hyo, -1, columnUnitQuantity,
                                                        () => builder => { builder.OpenElement(0, "div"); { builder.AddAttribute(1, "class", "source text-monospace text-right"); builder.AddContent(2, FormatDecimal(daika.UnitQuantity.Used.Value)); } builder.CloseElement(); }));
                                                }
                                                builder.CloseElement();
                                                builder.AddMarkupContent(49, "\r\n                                当り\r\n                            ");
                                            }
                                            builder.CloseElement();
                                        }
                                        // The table toolbar appears only while the shown table
                                        // owns the selection. Each handler is created with this
                                        // component as receiver, so the toolbar is redrawn after
                                        // every selection change.
                                        if (current == hyo)
                                        {
                                            builder.OpenElement(50, "div");
                                            {
                                                builder.AddAttribute(51, "class", "col-md-auto text-right");
                                                // A pointer-down on the toolbar commits any open
                                                // edit; the button's own action runs on the later
                                                // click.
                                                builder.AddAttribute(52, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, EditCellCommitAsync));
                                                builder.OpenElement(53, "div");
                                                {
                                                    builder.AddAttribute(54, "class", "d-inline-flex btn-toolbar align-items-center");
                                                    builder.AddAttribute(55, "role", "toolbar");
                                                    builder.OpenElement(56, "div");
                                                    {
                                                        builder.AddAttribute(57, "class", "btn-group mr-2");
                                                        builder.OpenElement(58, "button");
                                                        {
                                                            builder.AddAttribute(59, "class", "btn btn-primary");
                                                            builder.AddAttribute(60, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, (MouseEventArgs e) => InsertNewHyo()));
                                                            builder.AddMarkupContent(61, "<span title=\"新しい表を挿入\" aria-hidden=\"true\">表</span>");
                                                        }
                                                        builder.CloseElement();
                                                        builder.AddMarkupContent(62, "\r\n                                        ");
                                                        builder.OpenElement(63, "button");
                                                        {
                                                            builder.AddAttribute(64, "class", "btn btn-primary");
                                                            builder.AddAttribute(65, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, (MouseEventArgs e) => InsertNewDaika()));
                                                            builder.AddMarkupContent(66, "<span title=\"新しい代価表を挿入\" aria-hidden=\"true\">代</span>");
                                                        }
                                                        builder.CloseElement();
                                                        builder.AddMarkupContent(67, "\r\n                                        ");
                                                        builder.OpenElement(68, "button");
                                                        {
                                                            builder.AddAttribute(69, "class", "btn btn-primary");
                                                            builder.AddAttribute(70, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, (MouseEventArgs e) => InsertNewItem()));
                                                            builder.AddMarkupContent(71, "<span title=\"新しい項目を挿入\" aria-hidden=\"true\">項</span>");
                                                        }
                                                        builder.CloseElement();
                                                    }
                                                    builder.CloseElement();
                                                    builder.AddMarkupContent(72, "\r\n                                    ");
                                                    builder.OpenElement(73, "div");
                                                    {
                                                        builder.AddAttribute(74, "class", "btn-group mr-2");
                                                        builder.OpenElement(75, "button");
                                                        {
                                                            builder.AddAttribute(76, "class", "btn btn-primary");
                                                            // Move up needs a line above. With three rows, only
                                                            // rows 1 and 2 qualify; the title (-1) and the total
                                                            // row (3) do not.
                                                            builder.AddAttribute(77, "disabled", row <= 0 || row > rows.Count - 1);
                                                            builder.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, (MouseEventArgs e) => MoveUpLines()));
                                                            builder.AddMarkupContent(79, "<span class=\"oi oi-caret-top\" title=\"行を上へ移動\" aria-hidden=\"true\"></span>");
                                                        }
                                                        builder.CloseElement();
                                                        builder.AddMarkupContent(80, "\r\n                                        ");
                                                        builder.OpenElement(81, "button");
                                                        {
                                                            builder.AddAttribute(82, "class", "btn btn-primary");
                                                            // Move down needs a line below. With three rows,
                                                            // only rows 0 and 1 qualify.
                                                            builder.AddAttribute(83, "disabled", row < 0 || !(row < rows.Count - 1));
                                                            builder.AddAttribute(84, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, (MouseEventArgs e) => MoveDownLines()));
                                                            builder.AddMarkupContent(85, "<span class=\"oi oi-caret-bottom\" title=\"行を下へ移動\" aria-hidden=\"true\"></span>");
                                                        }
                                                        builder.CloseElement();
                                                    }
                                                    builder.CloseElement();
                                                    builder.AddMarkupContent(86, "\r\n                                    ");
                                                    builder.OpenElement(87, "div");
                                                    {
                                                        builder.AddAttribute(88, "class", "btn-group mr-2");
                                                        builder.OpenElement(89, "button");
                                                        {
                                                            builder.AddAttribute(90, "class", "btn btn-primary");
                                                            // Delete applies to any line row from 0 to
                                                            // rows.Count - 1, never to the title or footer rows.
                                                            builder.AddAttribute(91, "disabled", row < 0 || !(row < rows.Count));
                                                            builder.AddAttribute(92, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, (MouseEventArgs e) => DeleteLines()));
                                                            builder.AddMarkupContent(93, "<span class=\"oi oi-trash\" title=\"行を削除\" aria-hidden=\"true\"></span>");
                                                        }
                                                        builder.CloseElement();
                                                    }
                                                    builder.CloseElement();
                                                    builder.AddMarkupContent(94, "\r\n                                    ");
                                                    builder.OpenElement(95, "div");
                                                    {
                                                        builder.AddAttribute(96, "class", "btn-group");
                                                        builder.OpenElement(97, "button");
                                                        {
                                                            builder.AddAttribute(98, "class", "btn btn-primary");
                                                            // Editing needs a column with a setter and no edit
                                                            // already open. Reset needs only the setter, so it
                                                            // stays enabled during an edit.
                                                            builder.AddAttribute(99, "disabled", column?.SetValue is null || editing);
                                                            builder.AddAttribute(100, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, (MouseEventArgs e) => EditCell()));
                                                            builder.AddMarkupContent(101, "<span class=\"oi oi-pencil\" title=\"セルを編集\" aria-hidden=\"true\"></span>");
                                                        }
                                                        builder.CloseElement();
                                                        builder.AddMarkupContent(102, "\r\n                                        ");
                                                        builder.OpenElement(103, "button");
                                                        {
                                                            builder.AddAttribute(104, "class", "btn btn-primary");
                                                            builder.AddAttribute(105, "disabled", column?.SetValue is null);
                                                            builder.AddAttribute(106, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, (MouseEventArgs e) => ResetCell()));
                                                            builder.AddMarkupContent(107, "<span class=\"oi oi-circle-x\" title=\"セルをリセット\" aria-hidden=\"true\"></span>");
                                                        }
                                                        builder.CloseElement();
                                                    }
                                                    builder.CloseElement();
                                                }
                                                builder.CloseElement();
                                            }
                                            builder.CloseElement();
                                        }
                                    }
                                    builder.CloseElement();
                                }
                                builder.CloseElement();
                            }
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                        builder.AddMarkupContent(108, "\r\n        ");
                        builder.OpenElement(109, "tr");
                        {
                            builder.OpenElement(110, "td");
                            {
                                // Header cells select row 0 of their column. When hyo has no lines
                                // at all, with hidden lines still counted, they select no column,
                                // so nothing is editable.
                                builder.AddAttribute(111, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, (PointerEventArgs e) => SetCurrent(hyo, 0, hyo.Lines.Count > 0 ? columnEnter : null)));
                            }
                            builder.CloseElement();
                            builder.AddMarkupContent(112, "\r\n            ");
                            builder.OpenElement(113, "td");
                            {
                                builder.AddAttribute(114, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, (PointerEventArgs e) => SetCurrent(hyo, 0, hyo.Lines.Count > 0 ? columnDescription : null)));
                                builder.AddMarkupContent(115, "名称");
                            }
                            builder.CloseElement();
                            builder.AddMarkupContent(116, "\r\n            ");
                            builder.OpenElement(117, "td");
                            {
                                builder.AddAttribute(118, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, (PointerEventArgs e) => SetCurrent(hyo, 0, hyo.Lines.Count > 0 ? columnQuantity : null)));
                                builder.AddMarkupContent(119, "数量");
                            }
                            builder.CloseElement();
                            builder.AddMarkupContent(120, "\r\n            ");
                            builder.OpenElement(121, "td");
                            {
                                builder.AddAttribute(122, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, (PointerEventArgs e) => SetCurrent(hyo, 0, hyo.Lines.Count > 0 ? columnUnitAmount : null)));
                                builder.AddMarkupContent(123, "単価");
                            }
                            builder.CloseElement();
                            builder.AddMarkupContent(124, "\r\n            ");
                            builder.OpenElement(125, "td");
                            {
                                builder.AddAttribute(126, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, (PointerEventArgs e) => SetCurrent(hyo, 0, hyo.Lines.Count > 0 ? columnAmount : null)));
                                builder.AddMarkupContent(127, "金額");
                            }
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    // One table row per visible line. i is the row index that the selection, the
                    // accessors and the toolbar all share.
                    for (var i = 0; i < rows.Count; i++)
                    {
                        // ii is copied on each iteration for the handlers' closures. The direct
                        // uses of i run during rendering and need no copy.
                        var ii = i;
                        var item = rows[i];
                        var line = item.Line;
                        builder.OpenElement(128, "tr");
                        {
                            builder.AddAttribute(129, "key", line);
                            builder.OpenElement(130, "td");
                            {
                                builder.AddAttribute(131, "data-current", DataCurrent(hyo, i, columnEnter));
                                builder.AddAttribute(132, "class", CurrentClass(hyo, i, columnEnter));
                                builder.AddAttribute(133, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, (PointerEventArgs e) => SetCurrent(hyo, ii, columnEnter)));
                                // A line whose item is itself a table gets a > link that enters
                                // it. For other lines this cell stays empty but can still be
                                // selected.
                                if (line.Item is Hyo)
                                {
                                    builder.OpenElement(134, "a");
                                    {
                                        builder.AddAttribute(135, "href", " ");
                                        builder.AddAttribute(136, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, (MouseEventArgs e) => Enter(line)));
                                        builder.AddEventPreventDefaultAttribute(137, "onclick", true);
                                        builder.AddContent(138, ">");
                                    }
                                    builder.CloseElement();
                                }
                            }
                            builder.CloseElement();
                            builder.AddMarkupContent(139, "\r\n            ");
                            builder.OpenElement(140, "td");
                            {
                                builder.AddAttribute(141, "data-current", DataCurrent(hyo, i, columnDescription));
                                builder.AddAttribute(142, "class", "source " + CurrentClass(hyo, i, columnDescription));
                                builder.AddAttribute(143, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, (PointerEventArgs e) => SetCurrent(hyo, ii, columnDescription)));
                                builder.AddContent(144, RenderEditable(hyo, i, columnDescription,
                                    () => builder => { builder.OpenElement(0, "div"); { builder.AddContent(1, line.Description.Used.Value); } builder.CloseElement(); }));
                            }
                            builder.CloseElement();
                            builder.AddMarkupContent(145, "\r\n            ");
                            // RenderCell receives row and column as parameters, so each fragment
                            // captures its own values without a per-iteration copy.
                            builder.AddContent(146, RenderCell(item.Quantity, i, columnQuantity));
                            builder.AddMarkupContent(147, "\r\n            ");
                            builder.AddContent(148, RenderCell(item.UnitAmount, i, columnUnitAmount));
                            builder.AddMarkupContent(149, "\r\n            ");
                            builder.AddContent(150, RenderCell(item.Amount, i, columnAmount));
                        }
                        builder.CloseElement();
                    }
                    builder.OpenElement(151, "tfoot");
                    {
                        // The total row's index is rows.Count, one past the last line; the
                        // toolbar's range checks rely on this to tell it apart from the lines.
                        var totalRow = rows.Count;
                        builder.OpenElement(152, "tr");
                        {
                            // A click anywhere in the total row selects the total cell. That cell
                            // has no setter, so it can be selected but never edited.
                            builder.AddAttribute(153, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, (PointerEventArgs e) => SetCurrent(hyo, totalRow, columnTotalAmount)));
                            builder.AddMarkupContent(154, "<td></td>\r\n                ");
                            builder.AddMarkupContent(155, "<td colspan=\"3\">計</td>\r\n                ");
                            builder.OpenElement(156, "td");
                            {
                                builder.AddAttribute(157, "data-current", DataCurrent(hyo, totalRow, columnTotalAmount));
                                builder.AddAttribute(158, "class", "source text-monospace text-right " + CurrentClass(hyo, totalRow, columnTotalAmount));
                                builder.AddContent(159, totalAmount.Value);
                            }
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                        if (hyo is Daika)
                        {
                            // The per-unit price row follows the total at index rows.Count + 1 and
                            // is edited through columnHyoAmount.
                            var unitRow = rows.Count + 1;
                            builder.OpenElement(160, "tr");
                            {
                                builder.OpenElement(161, "td");
                                {
                                    builder.AddAttribute(162, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, (PointerEventArgs e) => SetCurrent(hyo, unitRow, columnHyoAmount)));
                                }
                                builder.CloseElement();
                                builder.AddMarkupContent(163, "\r\n                ");
                                builder.OpenElement(164, "td");
                                {
                                    builder.AddAttribute(165, "colspan", "3");
                                    builder.AddAttribute(166, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, (PointerEventArgs e) => SetCurrent(hyo, unitRow, columnHyoAmount)));
                                    builder.AddMarkupContent(167, "当り単価");
                                }
                                builder.CloseElement();
                                builder.AddMarkupContent(168, "\r\n                ");
                                builder.AddContent(169, RenderCell(unitAmount, unitRow, columnHyoAmount));
                            }
                            builder.CloseElement();
                        }
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(170, "\r\n");
                // Each module object is its own selection owner, so the shown table's module and
                // the document's module keep separate selections and toolbars.
                builder.AddContent(171, RenderModule(hyo.Module));
                builder.AddMarkupContent(172, "\r\n");
                builder.AddMarkupContent(173, "<h6 class=\"text-center\">設計書共通</h6>\r\n");
                builder.AddContent(174, RenderModule(document.Module));
            }
            builder.CloseElement();
        }

        /// <summary>
        /// Any open edit is committed before the selection moves, so the typed text goes to the
        /// cell it was typed in rather than the newly selected one. The component re-renders after
        /// the handler completes, because each callback is created with this component as receiver.
        /// </summary>
        private async Task SetCurrent(object current, int row, Column column)
        {
            await EditCellCommitAsync();
            this.current = current;
            this.row = row;
            this.column = column;
        }

        /// <summary>
        /// Draws a cell either as the open editor or as its display. The editor shows the raw
        /// source from column.GetValue and reports its element through editElement. Stopping
        /// pointer-down propagation keeps clicks inside the editor from committing or moving the
        /// selection. The display is built lazily through the display factory. With ShowSources
        /// set, the source text follows in small type, highlighted when selected and grey
        /// otherwise.
        /// </summary>
        private RenderFragment RenderEditable(object current, int row, Column column, Func<RenderFragment> display)
        {
            return builder =>
            {
                if (IsCurrent(current, row, column) && editing)
                {
                    builder.OpenElement(0, "div");
                    {
                        builder.AddAttribute(1, "class", "source");
                        builder.AddAttribute(2, "contenteditable");
                        builder.AddEventStopPropagationAttribute(3, "onpointerdown", true);
                        builder.AddElementReferenceCapture(4, __value => editElement = __value);
                        builder.AddContent(5, column.GetValue(row));
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(6, "\r\n");
                }
                else
                {
                    builder.AddContent(7, display());
                    if (ShowSources)
                    {
                        builder.OpenElement(8, "div");
                        {
                            // CurrentClass is null unless the cell is selected and not being
                            // edited, so every other source line falls back to text-secondary.
                            builder.AddAttribute(9, "class", "source small " + (CurrentClass(current, row, column) ?? "text-secondary"));
                            builder.AddContent(10, column.GetValue(row));
                        }
                        builder.CloseElement();
                    }
                }
            };
        }

        /// <summary>
        /// A decimal gets thousands separators in the current culture and at most three fraction
        /// digits, rounded, with no trailing zeros: 1234.5m gives 1,234.5 and 2.0m gives 2. Other
        /// values use ToString, and null stays null.
        /// </summary>
        public static string FormatDecimal(object value)
        {
            return value is decimal d ? d.ToString("#,0.###") : value?.ToString();
        }

        /// <summary>
        /// current and column are compared by reference. A cell counts as selected only when its
        /// owner, row and Column object all match the selection.
        /// </summary>
        private bool IsCurrent(object current, int row, Column column)
        {
            return current == this.current && row == this.row && column == this.column;
        }

        private string DataCurrent(object current, int row, Column column)
        {
            return IsCurrent(current, row, column) ? "true" : "false";
        }

        /// <summary>
        /// Highlight classes go only on the selected cell, and only while it is not being edited.
        /// Null adds no class; concatenated with a prefix, it just leaves a trailing space.
        /// </summary>
        private string CurrentClass(object current, int row, Column column)
        {
            return !IsCurrent(current, row, column) || editing ? null : "text-white bg-primary";
        }

        /// <summary>
        /// Splits a value so a column can be aligned on its decimal point. Integral holds the sign
        /// and the grouped whole part; Fractional holds the point and up to three digits.
        /// UpdateRows later pads Fractional with spaces to a shared width, which is why only
        /// Fractional is writable.
        /// </summary>
        private class Aligned
        {
            public readonly string Integral;
            public string Fractional;

            public Aligned(object value)
            {
                if (value is decimal d)
                {
                    // The sign is added by hand because the whole part is formatted from its
                    // absolute value. For -0.5, Truncate gives 0, which alone would format as 0
                    // and lose the sign; here Integral becomes -0 and Fractional becomes .5.
                    var integral = decimal.Truncate(d);
                    Integral = (d < 0 ? "-" : "") + Math.Abs(integral).ToString("#,0");
                    // A whole number has no fraction digits, so Fractional is empty. Digits past
                    // the third are rounded away by the format.
                    Fractional = Math.Abs(d - integral).ToString(".###");
                }
                else
                {
                    // A non-decimal value has no fraction part. Null gives a null Integral, which
                    // concatenates as empty in Value.
                    Integral = value?.ToString();
                    Fractional = string.Empty;
                }
            }

            public string Value => Integral + Fractional;
        }

        /// <summary>
        /// One visible line together with its three numbers formatted for the table.
        /// </summary>
        private class Row
        {
            public Line Line;
            public Aligned Quantity;
            public Aligned UnitAmount;
            public Aligned Amount;
        }

        /// <summary>
        /// Both delegates receive the selected row. Every column passed to RenderEditable has a
        /// GetValue; only SetValue may be missing.
        /// </summary>
        private class Column
        {
            public Func<int, string> GetValue;
            public Action<int, string> SetValue;
        }

        /// <summary>
        /// Draws one numeric cell of the main table: selection attributes and a handler for the
        /// given row and column, plus a right-aligned monospace display of the padded value so that
        /// decimal points line up.
        /// </summary>
        private RenderFragment RenderCell(Aligned value, int row, Column column)
        {
            return builder =>
            {
                builder.OpenElement(0, "td");
                {
                    builder.AddAttribute(1, "data-current", DataCurrent(hyo, row, column));
                    builder.AddAttribute(2, "class", CurrentClass(hyo, row, column));
                    builder.AddAttribute(3, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, (PointerEventArgs e) => SetCurrent(hyo, row, column)));
                    builder.AddContent(4, RenderEditable(hyo, row, column,
                        () => builder => { builder.OpenElement(0, "div"); { builder.AddAttribute(1, "class", "source text-monospace text-right"); builder.AddContent(2, value.Value); } builder.CloseElement(); }));
                }
                builder.CloseElement();
            };
        }

        /// <summary>
        /// Draws a module's entries as a three-column table of name, value and source, recursing
        /// into any entry whose value is itself a module. Pointer-downs stop at each table, so an
        /// outer table never handles clicks from an inner one, and a nested table's toolbar appears
        /// only while that nested module is current.
        /// </summary>
        private RenderFragment RenderModule(Module module)
        {
            return builder =>
            {
               builder.OpenElement(0, "table");
                {
                    builder.AddAttribute(1, "class", "table");
                    builder.AddAttribute(2, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, EditCellCommitAsync));
                    builder.AddEventStopPropagationAttribute(3, "onpointerdown", true);
                    builder.OpenElement(4, "thead");
                    {
                        builder.OpenElement(5, "tr");
                        {
                            builder.OpenElement(6, "th");
                            {
                                builder.AddAttribute(7, "class", "sticky align-middle");
                                // As in the main header, a module with no entries leaves no column
                                // selected.
                                builder.AddAttribute(8, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, (PointerEventArgs e) => SetCurrent(module, 0, module.Entries.Count > 0 ? columnVariableName : null)));
                                builder.AddContent(9, "変数");
                            }
                            builder.CloseElement();
                            builder.AddContent(10, "\r\n                    ");
                            builder.OpenElement(11, "th");
                            {
                                builder.AddAttribute(12, "class", "sticky align-middle");
                                builder.AddAttribute(13, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, (PointerEventArgs e) => SetCurrent(module, 0, module.Entries.Count > 0 ? columnVariableValue : null)));
                                builder.AddContent(14, "値");
                            }
                            builder.CloseElement();
                            builder.AddContent(15, "\r\n                    ");
                            builder.OpenElement(16, "th");
                            {
                                builder.AddAttribute(17, "class", "sticky");
                                builder.AddAttribute(18, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, (PointerEventArgs e) => SetCurrent(module, 0, module.Entries.Count > 0 ? columnVariableSource : null)));
                                builder.OpenElement(19, "div");
                                {
                                    builder.AddAttribute(20, "class", "container-fluid");
                                    builder.OpenElement(21, "div");
                                    {
                                        builder.AddAttribute(22, "class", "row align-items-center");
                                        builder.AddMarkupContent(23, "<div class=\"col\">式</div>");
                                        // The toolbar's range checks below read the shared row
                                        // field, which refers to this module's entries only
                                        // because current is this module.
                                        if (current == module)
                                        {
                                            builder.OpenElement(24, "div");
                                            {
                                                builder.AddAttribute(25, "class", "col-md-auto text-right");
                                                builder.AddAttribute(26, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, EditCellCommitAsync));
                                                builder.AddEventStopPropagationAttribute(27, "onpointerdown", true);
                                                builder.OpenElement(28, "div");
                                                {
                                                    builder.AddAttribute(29, "class", "d-inline-flex btn-toolbar align-items-center");
                                                    builder.AddAttribute(30, "role", "toolbar");
                                                    builder.OpenElement(31, "div");
                                                    {
                                                        builder.AddAttribute(32, "class", "btn-group mr-2");
                                                        builder.OpenElement(33, "button");
                                                        {
                                                            builder.AddAttribute(34, "class", "btn btn-primary");
                                                            builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, (MouseEventArgs e) => InsertNewCell()));
                                                            builder.AddMarkupContent(36, "<span title=\"新しい項目を挿入\" aria-hidden=\"true\">項</span>");
                                                        }
                                                        builder.CloseElement();
                                                        builder.AddContent(37, "\r\n                                                ");
                                                        builder.OpenElement(38, "button");
                                                        {
                                                            builder.AddAttribute(39, "class", "btn btn-primary");
                                                            builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, (MouseEventArgs e) => InsertNewModule()));
                                                            builder.AddMarkupContent(41, "<span title=\"新しい表を挿入\" aria-hidden=\"true\">表</span>");
                                                        }
                                                        builder.CloseElement();
                                                    }
                                                    builder.CloseElement();
                                                    builder.AddContent(42, "\r\n                                            ");
                                                    builder.OpenElement(43, "div");
                                                    {
                                                        builder.AddAttribute(44, "class", "btn-group mr-2");
                                                        builder.OpenElement(45, "button");
                                                        {
                                                            builder.AddAttribute(46, "class", "btn btn-primary");
                                                            // Up needs an entry above, down needs one below, and
                                                            // delete needs any entry. With three entries, up
                                                            // works on 1 and 2, down on 0 and 1, and delete on 0
                                                            // through 2.
                                                            builder.AddAttribute(47, "disabled", row <= 0);
                                                            builder.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, (MouseEventArgs e) => MoveUpVariables()));
                                                            builder.AddMarkupContent(49, "<span class=\"oi oi-caret-top\" title=\"変数を上へ移動\" aria-hidden=\"true\"></span>");
                                                        }
                                                        builder.CloseElement();
                                                        builder.AddContent(50, "\r\n                                                ");
                                                        builder.OpenElement(51, "button");
                                                        {
                                                            builder.AddAttribute(52, "class", "btn btn-primary");
                                                            builder.AddAttribute(53, "disabled", row >= module.Entries.Count - 1);
                                                            builder.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, (MouseEventArgs e) => MoveDownVariables()));
                                                            builder.AddMarkupContent(55, "<span class=\"oi oi-caret-bottom\" title=\"変数を下へ移動\" aria-hidden=\"true\"></span>");
                                                        }
                                                        builder.CloseElement();
                                                    }
                                                    builder.CloseElement();
                                                    builder.AddContent(56, "\r\n                                            ");
                                                    builder.OpenElement(57, "div");
                                                    {
                                                        builder.AddAttribute(58, "class", "btn-group mr-2");
                                                        builder.OpenElement(59, "button");
                                                        {
                                                            builder.AddAttribute(60, "class", "btn btn-primary");
                                                            builder.AddAttribute(61, "disabled", row >= module.Entries.Count);
                                                            builder.AddAttribute(62, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, (MouseEventArgs e) => DeleteVariables()));
                                                            builder.AddMarkupContent(63, "<span class=\"oi oi-trash\" title=\"変数を削除\" aria-hidden=\"true\"></span>");
                                                        }
                                                        builder.CloseElement();
                                                    }
                                                    builder.CloseElement();
                                                    builder.AddContent(64, "\r\n                                            ");
                                                    builder.OpenElement(65, "div");
                                                    {
                                                        builder.AddAttribute(66, "class", "btn-group");
                                                        builder.OpenElement(67, "button");
                                                        {
                                                            builder.AddAttribute(68, "class", "btn btn-primary");
                                                            builder.AddAttribute(69, "disabled", column?.SetValue is null || editing);
                                                            builder.AddAttribute(70, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, (MouseEventArgs e) => EditCell()));
                                                            builder.AddMarkupContent(71, "<span class=\"oi oi-pencil\" title=\"セルを編集\" aria-hidden=\"true\"></span>");
                                                        }
                                                        builder.CloseElement();
                                                        builder.AddContent(72, "\r\n                                                ");
                                                        builder.OpenElement(73, "button");
                                                        {
                                                            builder.AddAttribute(74, "class", "btn btn-primary");
                                                            builder.AddAttribute(75, "disabled", column?.SetValue is null);
                                                            builder.AddAttribute(76, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, (MouseEventArgs e) => ResetCell()));
                                                            builder.AddMarkupContent(77, "<span class=\"oi oi-circle-x\" title=\"セルをリセット\" aria-hidden=\"true\"></span>");
                                                        }
                                                        builder.CloseElement();
                                                    }
                                                    builder.CloseElement();
                                                }
                                                builder.CloseElement();
                                            }
                                            builder.CloseElement();
                                        }
                                    }
                                    builder.CloseElement();
                                }
                                builder.CloseElement();
                            }
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.AddContent(78, "\r\n            ");
                    builder.OpenElement(79, "tbody");
                    {
                        for (var i = 0; i < module.Entries.Count; i++)
                        {
                            var ii = i;
                            var item = module.Entries[i];
                            builder.OpenElement(80, "tr");
                            {
                                builder.AddAttribute(81, "key", item);
                                builder.OpenElement(82, "td");
                                {
                                    builder.AddAttribute(83, "data-current", DataCurrent(module, i, columnVariableName));
                                    builder.AddAttribute(84, "class", CurrentClass(module, i, columnVariableName));
                                    builder.AddAttribute(85, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, (PointerEventArgs e) => SetCurrent(module, ii, columnVariableName)));
                                    // The name cell draws its own editor instead of going through
                                    // RenderEditable, so it never shows the source line that
                                    // ShowSources adds.
                                    if (IsCurrent(module, i, columnVariableName) && editing)
                                    {
                                        builder.OpenElement(86, "div");
                                        {
                                            builder.AddAttribute(87, "class", "source");
                                            builder.AddAttribute(88, "contenteditable");
                                            builder.AddEventStopPropagationAttribute(89, "onpointerdown", true);
                                            builder.AddElementReferenceCapture(90, __value => editElement = __value);
                                            builder.AddContent(91, columnVariableName.GetValue(i));
                                        }
                                        builder.CloseElement();
                                    }
                                    else
                                    {
                                        builder.AddContent(92, item.Name);
                                    }
                                }
                                builder.CloseElement();
                                // A nested module spans the value and source columns and is drawn
                                // by a recursive RenderModule call.
                                if (item.Value is Module moduleItem)
                                {
                                    builder.OpenElement(93, "td");
                                    {
                                        builder.AddAttribute(94, "colspan", "2");
                                        builder.AddContent(95, RenderModule(moduleItem));
                                    }
                                    builder.CloseElement();
                                }
                                else
                                {
                                    builder.OpenElement(96, "td");
                                    {
                                        builder.AddAttribute(97, "data-current", DataCurrent(module, i, columnVariableValue));
                                        builder.AddAttribute(98, "class", "source " + CurrentClass(module, i, columnVariableValue));
                                        builder.AddAttribute(99, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, (PointerEventArgs e) => SetCurrent(module, ii, columnVariableValue)));
                                        // A function value shows the fixed label 関数 instead of the
                                        // delegate's type name. Value cells have no setter and are
                                        // never edited.
                                        builder.AddContent(100, item.Value.Value is Func<IReadOnlyList<object>, object> ? "関数" : item.Value.Value);
                                    }
                                    builder.CloseElement();
                                    builder.AddContent(101, "\r\n                            ");
                                    builder.OpenElement(102, "td");
                                    {
                                        builder.AddAttribute(103, "data-current", DataCurrent(module, i, columnVariableSource));
                                        builder.AddAttribute(104, "class", "source " + CurrentClass(module, i, columnVariableSource));
                                        builder.AddAttribute(105, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, (PointerEventArgs e) => SetCurrent(module, ii, columnVariableSource)));
                                        if (IsCurrent(module, i, columnVariableSource) && editing)
                                        {
                                            builder.OpenElement(106, "div");
                                            {
                                                builder.AddAttribute(107, "class", "source");
                                                builder.AddAttribute(108, "contenteditable");
                                                builder.AddEventStopPropagationAttribute(109, "onpointerdown", true);
                                                builder.AddElementReferenceCapture(110, __value => editElement = __value);
                                                builder.AddContent(111, columnVariableSource.GetValue(i));
                                            }
                                            builder.CloseElement();
                                        }
                                        else
                                        {
                                            // Only Cell entries have source text; other entries
                                            // show nothing here.
                                            builder.AddContent(112, item.Value is Cell cell ? cell.Source : null);
                                        }
                                    }
                                    builder.CloseElement();
                                }
                            }
                            builder.CloseElement();
                        }
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();
            };
        }

        /// <summary>
        /// A property, so each use sees the current showAllRows. While filtering, a line is visible
        /// only if its used quantity is a decimal above zero; a null, zero, negative or non-decimal
        /// quantity hides it.
        /// </summary>
        private Func<Line, bool> IsVisible => showAllRows ? (_ => true) : x => x.Quantity.Used.Value is decimal y && y > 0;

        /// <summary>
        /// Rebuilds rows and the footer values for hyo, then pads the fraction strings so each
        /// numeric column shares one fraction width.
        /// </summary>
        private void UpdateRows()
        {
            totalAmount = new(hyo.TotalAmount);
            unitAmount = hyo is Daika daika ? new(daika.Amount.Used.Value) : null;
            var quantityFraction = 0;
            var itemAmountFraction = 0;
            // The amount column also holds the total and the per-unit price, so its fraction width
            // starts from the wider of those two.
            var amountFraction = Math.Max(totalAmount.Fractional.Length, unitAmount?.Fractional.Length ?? 0);
            // Select runs lazily and updates the width counters as a side effect. ToList forces it
            // here, so the widths are final before the padding loop below.
            rows = hyo.Lines
                .Where(IsVisible)
                .Select(x =>
                {
                    var row = new Row
                    {
                        Line = x,
                        Quantity = new(x.Quantity.Used.Value),
                        UnitAmount = new(x.UnitAmount.Used.Value),
                        Amount = new(x.Amount.Used.Value),
                    };
                    if (row.Quantity.Fractional.Length > quantityFraction)
                        quantityFraction = row.Quantity.Fractional.Length;
                    if (row.UnitAmount.Fractional.Length > itemAmountFraction)
                        itemAmountFraction = row.UnitAmount.Fractional.Length;
                    if (row.Amount.Fractional.Length > amountFraction)
                        amountFraction = row.Amount.Fractional.Length;
                    return row;
                })
                .ToList();
            foreach (var row in rows)
            {
                // Example: amounts 1,200.5, 30 and 0.25 with a total of 1,230.75 have fractions
                // .5, empty, .25 and .75, so the width is 3. 30 gains three spaces and .5 gains
                // one, so in right-aligned monospace every point falls in the same column.
                row.Quantity.Fractional = row.Quantity.Fractional.PadRight(quantityFraction, ' ');
                row.UnitAmount.Fractional = row.UnitAmount.Fractional.PadRight(itemAmountFraction, ' ');
                row.Amount.Fractional = row.Amount.Fractional.PadRight(amountFraction, ' ');
            }
            totalAmount.Fractional = totalAmount.Fractional.PadRight(amountFraction, ' ');
            if (unitAmount is not null)
                unitAmount.Fractional = unitAmount.Fractional.PadRight(amountFraction, ' ');
        }

        /// <summary>
        /// Declared async void so it can handle the document's ModifiedChanged event directly as
        /// well as be called plainly. Callers do not wait for OnChange to finish.
        /// </summary>
        private async void InvokeOnChange()
        {
            await OnChange.InvokeAsync(hyo);
        }

        /// <summary>
        /// Runs after the document commits, cancels, undoes or redoes: any open edit is dropped,
        /// rows are rebuilt from the changed lines, and listeners are told. The StateHasChanged
        /// inside EditCellCancel is what re-renders the component when the change did not come
        /// through an event handler.
        /// </summary>
        private void Refresh()
        {
            EditCellCancel();
            UpdateRows();
            InvokeOnChange();
        }

        /// <summary>
        /// JS interop is set up after the first render: the object reference and the helpers.js
        /// module. Queued work runs after each render because the elements it targets exist only
        /// once they are rendered.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                thisDNO = DotNetObjectReference.Create(this);
                helpers = await JS.InvokeAsync<IJSObjectReference>("import", "./helpers.js");
            }
            // The loop drains the queue in order, including any work queued while an earlier item
            // was awaited.
            while (afterRenderAsyncs.Count > 0)
                await afterRenderAsyncs.Dequeue()();
        }

        /// <summary>
        /// Assigning null goes through the Document setter, which unsubscribes every document event
        /// so the document no longer calls into this component.
        /// </summary>
        public void Dispose()
        {
            Document = null;
            thisDNO.Dispose();
        }

        ValueTask IAsyncDisposable.DisposeAsync()
        {
            // The renderer calls only this disposal when a component has both.
            Dispose();
            // The JavaScript module is released after the synchronous cleanup.
            return helpers.DisposeAsync();
        }

        /// <summary>
        /// Descends into the table held by line. The line is pushed onto path so Leave can return
        /// to it, rows are rebuilt for the child, and the selection moves to the child's row 0; the
        /// column stays as it was.
        /// </summary>
        private void Enter(Line line)
        {
            hyo = (Hyo)line.Item;
            path.Add(line);
            UpdateRows();
            current = hyo;
            row = 0;
            InvokeOnChange();
        }

        /// <summary>
        /// Enters the line at index row of hyo.Lines.
        /// </summary>
        private void Enter()
        {
            Enter(hyo.Lines[row]);
        }

        /// <summary>
        /// Returns to the table at depth level, where 0 is the root. line is read before the path
        /// is cut: it is the line in the returned-to table that was entered, and it becomes the
        /// selection in the enter column. Example: with path [A, B, C], Leave(1) keeps [A], shows
        /// A's table and selects B's visible row there.
        /// </summary>
        private void Leave(int level)
        {
            var line = path.ElementAtOrDefault(level);
            path.RemoveRange(level, path.Count - level);
            // path[--level] is path[level - 1], the last entry that remains after the cut.
            hyo = level > 0 ? (Hyo)path[--level].Item : document.Root;
            UpdateRows();
            current = hyo;
            // Counting only the visible lines before it turns the line's position in hyo.Lines
            // into an index in rows.
            row = hyo.Lines.TakeWhile(x => x != line).Count(IsVisible);
            column = columnEnter;
            InvokeOnChange();
        }

        /// <summary>
        /// Goes up one level, to the parent of the shown table.
        /// </summary>
        private void Leave()
        {
            Leave(path.Count - 1);
        }

        /// <summary>
        /// When the document starts a commit, the view state is captured: a copy of path, since the
        /// list itself keeps changing, and the (hyo, current, row, column) tuple. Do is registered
        /// with document.Record. When run, Do records itself again, restores that state, rebuilds
        /// the rows and notifies listeners.
        /// </summary>
        private void Committing()
        {
            var path = this.path.ToList();
            var old = (hyo, current, row, column);
            document.Record(Do);
            void Do()
            {
                document.Record(Do);
                this.path.Clear();
                // Written through this.path because the local path, which holds the snapshot,
                // shadows the field.
                this.path.AddRange(path);
                (hyo, current, row, column) = old;
                UpdateRows();
                InvokeOnChange();
            }
        }

        /// <summary>
        /// Runs one change as a document transaction labelled with message: Begin, the action, then
        /// Commit. If the action or Commit throws, the transaction is canceled and the exception
        /// goes no further.
        /// </summary>
        private void Edit(Action action, string message)
        {
            document.Begin();
            try
            {
                action();
                document.Commit(message);
            }
            catch
            {
                document.Cancel();
            }
        }

        /// <summary>
        /// Work to run after the next render, drained in order by OnAfterRenderAsync.
        /// </summary>
        private Queue<Func<ValueTask>> afterRenderAsyncs = new();

        /// <summary>
        /// Turns on editing for the selected cell. The render that follows draws the
        /// contenteditable editor and captures it into editElement. Only then does the queued
        /// editCell call run, reading editElement at that point, so it receives the new element.
        /// </summary>
        private void EditCell()
        {
            editing = true;
            afterRenderAsyncs.Enqueue(() => helpers.InvokeVoidAsync("editCell", thisDNO, editElement));
        }

        /// <summary>
        /// Writes text to the selected cell through its column's setter as one transaction. editing
        /// is cleared first so the next render shows the display instead of the editor. Script can
        /// call this through thisDNO.
        /// </summary>
        [JSInvokable]
        public void EditCellCommit(string text)
        {
            editing = false;
            Edit(() => column.SetValue(row, text), "セルを編集");
        }

        /// <summary>
        /// Commits from .NET by fetching the editor's current text from the page, and does nothing
        /// when no edit is open.
        /// </summary>
        private async Task EditCellCommitAsync()
        {
            if (!editing)
                return;

            var text = await helpers.InvokeAsync<string>("getInnerText", editElement);
            // Checked again because the edit can end while the text is being fetched, for example
            // through a script call to EditCellCommit or EditCellCancel. Without this check, the
            // text could be written twice or written after a cancel.
            if (editing)
                EditCellCommit(text);
        }

        /// <summary>
        /// Leaves edit mode without writing anything. StateHasChanged is needed because calls from
        /// script do not re-render a component by themselves.
        /// </summary>
        [JSInvokable]
        public void EditCellCancel()
        {
            editing = false;
            StateHasChanged();
        }

        /// <summary>
        /// Writes null through the selected column's setter as one transaction; for line and table
        /// columns this sets Custom.Source to null.
        /// </summary>
        private void ResetCell()
        {
            Edit(() => column.SetValue(row, null), "セルをリセット");
        }

        /// <summary>
        /// Adds a line before the selected one in a single transaction, lets action fill it, gives
        /// it a quantity source of 1 and selects its description. action runs inside the
        /// transaction, so a throw there cancels the whole insert.
        /// </summary>
        private void InsertNewLine(string name, Action<Line> action)
        {
            Edit(() =>
            {
                // The new line goes just before the selected one, converted from rows to
                // hyo.Lines; a header selection (row -1) inserts at the top, the total row at the
                // end.
                var line = hyo.AddLine(row < 0 ? 0 : hyo.Lines.TakeWhile(x => x != rows.ElementAtOrDefault(row)?.Line).Count());
                action(line);
                line.Quantity.Custom.Source = "1";
                // row becomes the number of visible lines before the new line, which is the new
                // line's index once rows are rebuilt.
                row = hyo.Lines
                    .TakeWhile(x => x != line)
                    .Count(IsVisible);
                column = columnDescription;
            }, "新しい" + name + "を挿入");
        }

        /// <summary>
        /// The three inserters differ only in what they put on the new line: a child table, a child
        /// Daika, or a plain item whose unit amount is 0.
        /// </summary>
        private void InsertNewHyo() => InsertNewLine("表", x => x.Item = new Hyo(document) { Description = { Custom = { Source = "新しい表" } } });
        private void InsertNewDaika() => InsertNewLine("代価表", x => x.Item = new Daika(document) { Description = { Master = { Source = "新しい代価表" } } });
        private void InsertNewItem() => InsertNewLine("項目", x => { x.Description.Custom.Source = "新しい項目"; x.UnitAmount.Custom.Source = "0"; });

        /// <summary>
        /// Moves the selected line by changing its position in hyo.Lines, which includes hidden
        /// lines, so a step may pass only a hidden line and leave the visible order unchanged. The
        /// target comes from the line's current index: at index 3, up passes 2 and down passes 5.
        /// The selection then follows the line.
        /// </summary>
        private void MoveLines(int delta, string direction)
        {
            Edit(() =>
            {
                var line = rows[row].Line;
                hyo.MoveLine(line, hyo.Lines.TakeWhile(x => x != line).Count() + delta);
                row = hyo.Lines.TakeWhile(x => x != line).Count(IsVisible);
            }, "行を" + direction + "へ移動");
        }

        private void MoveUpLines() => MoveLines(-1, "上");
        private void MoveDownLines() => MoveLines(+2, "下");

        /// <summary>
        /// Removes the selected line in a single transaction. row is kept, so after the rebuild the
        /// selection lands on the line that followed.
        /// </summary>
        private void DeleteLines()
        {
            Edit(() =>
            {
                rows[row].Line.Remove();
                // After the last line is deleted, the selection moves to the total row, which now
                // sits at the same index; rows still holds the deleted line here.
                if (row >= rows.Count - 1)
                    column = columnTotalAmount;
            }, "行を削除");
        }

        /// <summary>
        /// Adds an entry to the selected module under the first free name, places it at the
        /// selected index and selects its name cell. The loop tries name0, name1 and so on until
        /// Find returns null; with name0 and name1 taken it picks name2. The is-not-null test is
        /// always true and only lets the assignment sit in the condition.
        /// </summary>
        private void InsertNewVariable(string name, Func<string, Module.Entry> action)
        {
            Edit(() =>
            {
                string newName;
                var i = 0;
                while ((newName = $"name{i++}") is not null && ((Module)current).Find(newName) is not null)
                    continue;
                action(newName).Index = row;
                column = columnVariableName;
            }, name + "を追加");
        }

        private void InsertNewCell() => InsertNewVariable("変数", name => ((Module)current).AddCell(name, null, string.Empty));
        private void InsertNewModule() => InsertNewVariable("表", name => ((Module)current).AddModule(name));

        /// <summary>
        /// Moves the selected entry by writing its Index, then reads Index back so the selection
        /// follows the entry. Unlike the line moves, both directions step by one.
        /// </summary>
        private void MoveVariables(int delta, string direction)
        {
            Edit(() =>
            {
                var entry = ((Module)current).Entries[row];
                entry.Index += delta;
                row = entry.Index;
            }, "変数を" + direction + "へ移動");
        }

        private void MoveUpVariables() => MoveVariables(-1, "上");
        private void MoveDownVariables() => MoveVariables(+1, "下");

        /// <summary>
        /// Removes the selected entry and keeps row. The selection moves to the entry that
        /// followed, or, after the last one, to the index past the end, where delete and move-down
        /// are disabled.
        /// </summary>
        private void DeleteVariables()
        {
            Edit(() => ((Module)current).Entries[row].Remove(), "変数を削除");
        }
    }
}
