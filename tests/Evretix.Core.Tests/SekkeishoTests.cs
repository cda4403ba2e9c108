/*
 * Exercises the Sekkeisho model directly: formulas and their results, description templates and
 * sums, nested tables and daika, errors and cycles, undo/redo/cancel, the saved point, variables,
 * lines, merging and save/load round trips. Each change runs inside Begin with Commit (through
 * Edit) or Cancel, and results are read from Used after the change ends. NewSekkeisho rebuilds the
 * page's starting document, so formulas can call its rounding functions. Reload passes a document
 * through SaveAsync and LoadAsync.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Evretix.Core;
using Xunit;

namespace Evretix.Core.Tests
{
    public class SekkeishoTests
    {
        /// <summary>
        /// The document the page's NewSekkeisho sets up.
        /// </summary>
        internal static Sekkeisho NewSekkeisho()
        {
            // withDisplace divides value by d, applies f and multiplies back. The 丸め functions
            // pass d = 10^-at, so 切り上げ(1234, -2) is ceil(12.34) × 100 = 1300. Setup runs in one
            // transaction followed by Reset, and the result starts unmodified.
            var document = new Sekkeisho();
            document.Begin();
            document.Module.AddCell("withDisplace", "(value, d, f) -> f(value / d) * d");
            var round = (Module)document.Module.AddModule("丸め").Value.Value;
            round.AddCell("四捨五入", "(value, at) -> withDisplace(value, 10^-at, round)");
            round.AddCell("切り上げ", "(value, at) -> withDisplace(value, 10^-at, ceil)");
            round.AddCell("有効桁切り捨て", "(value, at) -> atValidDigits(value, at, truncate)");
            document.Root.Description.Master.Source = "本工事費内訳書";
            document.Commit();
            document.Reset();
            return document;
        }

        /// <summary>
        /// Wraps action in one transaction committed with the message "edit", so each call adds one
        /// undo entry.
        /// </summary>
        internal static void Edit(Sekkeisho document, Action action)
        {
            document.Begin();
            action();
            document.Commit("edit");
        }

        /// <summary>
        /// int.MaxValue as the position appends the line at the end of hyo.
        /// </summary>
        internal static Line AddLine(Hyo hyo, string description, string unitAmount, string quantity)
        {
            var line = hyo.AddLine(int.MaxValue);
            line.Description.Master.Source = description;
            line.UnitAmount.Master.Source = unitAmount;
            line.Quantity.Master.Source = quantity;
            return line;
        }

        /// <summary>
        /// SaveAsync leaves the stream at its end, so it is rewound before LoadAsync reads it.
        /// </summary>
        internal static async Task<Sekkeisho> Reload(Sekkeisho document)
        {
            using var stream = new MemoryStream();
            await document.SaveAsync(stream);
            stream.Position = 0;
            return await Sekkeisho.LoadAsync(stream);
        }

        /// <summary>
        /// Traced: ^ is right-associative, so 2 ^ 3 ^ 2 = 2^9 = 512. The nested ternary picks 1
        /// &lt; 2, then 2 &gt;= 3 is false and 1 &lt;&gt; 1 is false, giving 30. true == false is
        /// false, giving 2. ceil(1.2) + floor(-1.2) + truncate(-1.7) = 2 - 2 - 1. atValidDigits
        /// keeps 3 significant digits rounding up, giving 124000.
        /// </summary>
        [Theory]
        [InlineData("1 + 2 * 3 - 4 / 2", "5")]
        [InlineData("2 ^ 3 ^ 2 + .5", "512.5")]
        [InlineData("1 < 2 ? 2 >= 3 ? 10 : 1 <> 1 ? 20 : 30 : 40", "30")]
        [InlineData("(1 == 1) == (2 <= 1) ? 1 : 2", "2")]
        [InlineData("((x, y) -> x * y)(6, 7)", "42")]
        [InlineData("((x) -> (y) -> x - y)(10)(4)", "6")]
        [InlineData("ceil(1.2) + floor(-1.2) + truncate(-1.7)", "-1")]
        [InlineData("atValidDigits(123456, 3, ceil)", "124000")]
        [InlineData("丸め.切り上げ(1234, -2) + 丸め.有効桁切り捨て(98765, 2)", "99300")]
        [InlineData("丸め.四捨五入(2.5, 0) * 10 + 丸め.四捨五入(-2.5, 0) + 丸め.四捨五入(0.125, 2)", "27.13")]
        public void FormulasGiveTheLineAmountAndTheTotal(string formula, string expected)
        {
            // Traced: 切り上げ(1234, -2) = 1300 and 有効桁切り捨て(98765, 2) = 98000, summing to 99300. 四捨五入
            // rounds halves away from zero: 3 × 10 + (-3) + 0.13 = 27.13. The line has no unit
            // amount, and its custom amount source sets both the root total and the root's own
            // Amount.
            var document = NewSekkeisho();
            Edit(document, () => AddLine(document.Root, "項目", null, "1").Amount.Custom.Source = formula);
            var line = document.Root.Lines[0];

            var value = decimal.Parse(expected, CultureInfo.InvariantCulture);
            Assert.Equal(value, line.Amount.Used.Value);
            Assert.Equal(value, document.Root.TotalAmount);
            Assert.Equal(value, document.Root.Amount.Used.Value);
        }

        [Fact]
        public void TemplatesSumsAndAtNamesReadTheTree()
        {
            var document = NewSekkeisho();
            Hyo inner = null;
            Line parent = null;
            Edit(document, () =>
            {
                inner = new Hyo(document);
                // The braces in a description are evaluated, so "内訳{1 + 1}" reads 内訳2 on the
                // parent line.
                inner.Description.Master.Source = "内訳{1 + 1}";
                AddLine(inner, "材料 a", "100", "3");
                AddLine(inner, "労務 b", "20", "2");
                // 金額集計("^材料") sums the amounts of lines whose description matches ^材料, here only
                // 材料 a's 300, so the line is 30. The inner total is 300 + 40 + 30 = 370, and the
                // parent is 370 × 2 = 740.
                AddLine(inner, "集計", null, "1").Amount.Master.Source = "金額集計(\"^材料\") / 10";
                parent = document.Root.AddLine(0);
                parent.Item = inner;
                parent.Quantity.Master.Source = "2";
            });

            Assert.Equal("内訳2", parent.Description.Used.Value);
            Assert.Equal(370m, inner.TotalAmount);
            Assert.Equal(370m, parent.UnitAmount.Used.Value);
            Assert.Equal(740m, parent.Amount.Used.Value);
            Assert.Equal(740m, document.Root.Amount.Used.Value);
        }

        [Fact]
        public void ErrorsAndSelfReferencesBecomeTheValue()
        {
            var document = NewSekkeisho();
            Line error = null, self = null;
            Edit(document, () =>
            {
                error = AddLine(document.Root, "ゼロ除算", "1", "1");
                error.Amount.Custom.Source = "1 / 0";
                self = AddLine(document.Root, "循環", "1", "1");
                self.Amount.Custom.Source = "@A + 1";
            });

            // A division by zero and a self-reference both come back as Exception values in
            // Used.Value instead of being thrown. The cycle's innermost cause is 循環参照, and the
            // total of lines that include an error is itself an exception.
            Assert.IsAssignableFrom<Exception>(error.Amount.Used.Value);
            var e = Assert.IsAssignableFrom<Exception>(self.Amount.Used.Value);
            while (e.InnerException != null)
                e = e.InnerException;
            Assert.Equal("循環参照", e.Message);
            Assert.IsAssignableFrom<Exception>(document.Root.TotalAmount);
        }

        [Fact]
        public void UndoRedoAndCancelRestoreValues()
        {
            var document = NewSekkeisho();
            Line line = null;
            Edit(document, () => line = AddLine(document.Root, "項目", "100", "2"));
            Edit(document, () => line.Quantity.Custom.Source = "3");

            // Undo restores quantity 2 (100 × 2 = 200), and redo brings back 3 (300).
            document.Undo();
            Assert.Equal(200m, line.Amount.Used.Value);
            Assert.Equal(200m, document.Root.TotalAmount);
            document.Redo();
            Assert.Equal(300m, line.Amount.Used.Value);
            Assert.Equal(300m, document.Root.TotalAmount);

            document.Begin();
            line.Quantity.Custom.Source = "5";
            // Cancel drops the uncommitted edit: the source stays "3" and no undo entry is added,
            // so there are still two.
            document.Cancel();
            Assert.Equal("3", line.Quantity.Used.Source);
            Assert.Equal(2, document.UndoEntries.Count);

            // Two undos remove the line, leaving an empty root whose total is 0.
            document.Undo();
            document.Undo();
            Assert.Empty(document.Root.Lines);
            Assert.Equal(0m, document.Root.TotalAmount);
        }

        [Fact]
        public void ModifiedFollowsTheSavedPoint()
        {
            var document = NewSekkeisho();
            Assert.False(document.Modified);
            Line line = null;
            Edit(document, () => line = AddLine(document.Root, "項目", "100", "2"));
            Assert.True(document.Modified);
            // Modified compares the undo position with the point MarkSaved recorded. Undoing back
            // to that point clears it, one more undo sets it, and redo clears it again.
            document.MarkSaved();
            Assert.False(document.Modified);

            Edit(document, () => line.Quantity.Custom.Source = "3");
            Assert.True(document.Modified);
            document.Undo();
            Assert.False(document.Modified);
            document.Undo();
            Assert.True(document.Modified);
            document.Redo();
            Assert.False(document.Modified);

            // A commit below the saved point discards the branch that held it.
            document.Undo();
            Edit(document, () => line.Quantity.Custom.Source = "4");
            Assert.True(document.Modified);
        }

        [Fact]
        public void VariablesAddRenameMoveAndRemove()
        {
            var document = NewSekkeisho();
            Module.Entry x = null, y = null;
            Line line = null;
            Edit(document, () =>
            {
                x = document.Root.Module.AddCell("x", "2");
                y = document.Module.AddCell("y", "10");
                line = AddLine(document.Root, "項目", "x * y", "1");
            });
            // x = 2 in the root table and y = 10 in the document give 2 × 10 = 20; changing y to
            // 100 gives 200.
            Assert.Equal(20m, line.Amount.Used.Value);

            Edit(document, () => ((Cell)y.Value).Source = "100");
            Assert.Equal(200m, line.Amount.Used.Value);

            // After the rename the formula's x no longer resolves, so the amount becomes an
            // exception.
            Edit(document, () => x.Name = "a");
            Assert.Same(x, document.Root.Module.Find("a"));
            Assert.IsAssignableFrom<Exception>(line.Amount.Used.Value);

            document.Begin();
            // withDisplace already names an entry of the document module, so the rename throws,
            // and the cancelled transaction leaves y and its lookup as before.
            Assert.Throws<ArgumentException>(() => y.Name = "withDisplace");
            document.Cancel();
            Assert.Equal("y", y.Name);
            Assert.Same(y, document.Module.Find("y"));

            // Index reorders an entry within its module: 0 puts y first and 2 puts it last.
            Edit(document, () => y.Index = 0);
            Assert.Equal(new[] { "y", "withDisplace", "丸め" }, document.Module.Entries.Select(e => e.Name));
            Edit(document, () => y.Index = 2);
            Assert.Equal(new[] { "withDisplace", "丸め", "y" }, document.Module.Entries.Select(e => e.Name));

            Edit(document, () => x.Remove());
            Assert.Empty(document.Root.Module.Entries);
            Assert.Null(document.Root.Module.Find("a"));

            // A table variable whose removal is undone feeds its lines again.
            Module.Entry table = null;
            Edit(document, () =>
            {
                table = document.Root.Module.AddModule("t");
                ((Module)table.Value).AddCell("v", "1");
                line.UnitAmount.Custom.Source = "t.v";
            });
            // After undoing the removal, t.v gives 1 again, and changing v to 5 reaches the line.
            // This shows the restored entry is still linked to its dependents.
            Edit(document, () => table.Remove());
            document.Undo();
            Assert.Equal(1m, line.Amount.Used.Value);
            Edit(document, () => ((Cell)((Module)table.Value).Find("v").Value).Source = "5");
            Assert.Equal(5m, line.Amount.Used.Value);
        }

        [Fact]
        public void LinesAddMoveAndRemove()
        {
            var document = NewSekkeisho();
            var root = document.Root;
            Line a = null, b = null, c = null;
            Edit(document, () =>
            {
                a = AddLine(root, "a", "1", "1");
                b = AddLine(root, "b", "2", "1");
                c = root.AddLine(0);
                c.Item = new Hyo(document);
                c.Quantity.Master.Source = "1";
                AddLine((Hyo)c.Item, "c", "4", "1");
            });
            // c was added at position 0, so it comes first. The total is c's nested 4 + 1 + 2 = 7.
            Assert.Equal(new[] { c, a, b }, root.Lines);
            Assert.Equal(7m, root.TotalAmount);

            // Position 3 after two other lines puts c last.
            Edit(document, () => root.MoveLine(c, 3));
            Assert.Equal(new[] { a, b, c }, root.Lines);

            document.Begin();
            // Moving c into its own nested table throws, and c stays under root.
            Assert.Throws<InvalidOperationException>(() => ((Hyo)c.Item).MoveLine(c, 0));
            document.Cancel();
            Assert.Same(root, c.Parent);

            // Removing b (2) leaves 1 + 4 = 5.
            Edit(document, () => b.Remove());
            Assert.Equal(new[] { a, c }, root.Lines);
            Assert.Equal(5m, root.TotalAmount);
        }

        [Fact]
        public void NestedTablesFeedTheirParents()
        {
            var document = NewSekkeisho();
            Hyo hyo = null;
            Daika daika = null;
            Line inner = null, hyoLine = null, daikaLine = null;
            Edit(document, () =>
            {
                hyo = new Hyo(document);
                inner = AddLine(hyo, "材料", "100", "1");
                hyoLine = document.Root.AddLine(0);
                hyoLine.Item = hyo;
                hyoLine.Quantity.Master.Source = "2";

                daika = new Daika(document);
                AddLine(daika, "労務", "300", "1");
                daikaLine = document.Root.AddLine(1);
                daikaLine.Item = daika;
                daikaLine.Quantity.Master.Source = "2";
            });
            // The hyo line is 100 × 2 = 200. The daika amount is its total 300 over the default
            // unit quantity.
            Assert.Equal(200m, hyoLine.Amount.Used.Value);
            Assert.Equal(300m, daika.Amount.Used.Value);

            Edit(document, () => inner.Quantity.Custom.Source = "5");
            Assert.Equal(1000m, hyoLine.Amount.Used.Value);

            Edit(document, () => daika.UnitQuantity.Custom.Source = "3");
            Assert.Equal(100m, daika.Amount.Used.Value);
            Assert.Equal(200m, daikaLine.Amount.Used.Value);
            Assert.Equal(1200m, document.Root.TotalAmount);
        }

        [Fact]
        public void NumbersParseTheSameInEveryCulture()
        {
            var culture = CultureInfo.CurrentCulture;
            // de-DE uses a comma as its decimal separator, so this shows sources are parsed with a
            // fixed culture. The culture is restored in finally so other tests are not affected.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var document = NewSekkeisho();
                Line line = null;
                Edit(document, () => line = AddLine(document.Root, "項目", "1.5", "2"));
                Assert.Equal(3m, line.Amount.Used.Value);

                // The f suffix makes the literals double, so the result is 3d, not 3m.
                Edit(document, () => line.Amount.Custom.Source = "1.5f * 2f");
                Assert.Equal(3d, line.Amount.Used.Value);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void MergingADaikaChangesItsVariablesLikeAnEdit()
        {
            var master = NewSekkeisho();
            Daika other = null;
            Edit(master, () =>
            {
                other = new Daika(master);
                other.Module.AddCell("x", "2");
            });
            var document = NewSekkeisho();
            Daika daika = null;
            Line line = null;
            Edit(document, () =>
            {
                daika = new Daika(document);
                daika.Module.AddCell("x", "1");
                line = AddLine(daika, "労務", "100", "x");
                document.Root.AddLine(0).Item = daika;
            });
            var x = (Cell)daika.Module.Find("x").Value;

            // Merging takes other's x source "2", so the line becomes 100 × 2 = 200. Undo brings
            // back "1" and 100, showing the merge is recorded in the enclosing edit like any
            // change.
            Edit(document, () => daika.Merge(other));
            Assert.Equal("2", x.Source);
            Assert.Equal(2m, x.Value);
            Assert.Equal(200m, line.Amount.Used.Value);

            document.Undo();
            Assert.Equal("1", x.Source);
            Assert.Equal(1m, x.Value);
            Assert.Equal(100m, line.Amount.Used.Value);
        }

        [Fact]
        public async Task LinesAddedAfterALoadMergeAgain()
        {
            var master = NewSekkeisho();
            Edit(master, () =>
            {
                var other = new Daika(master);
                AddLine(other, "労務", "100", "1");
                master.Root.AddLine(0).Item = other;
            });
            // Each Reload passes the master through save and load; 燃料 is added between the two
            // loads.
            master = await Reload(master);
            Edit(master, () => AddLine((Daika)master.Root.Lines[0].Item, "燃料", "10", "1"));
            master = await Reload(master);
            var document = NewSekkeisho();
            Daika daika = null;
            Edit(document, () => document.Root.AddLine(0).Item = daika = new Daika(document));

            // Merging the same master daika twice leaves one 労務 and one 燃料, total 100 + 10 = 110.
            Edit(document, () => daika.Merge(master.Root.Lines[0].Item));
            Edit(document, () => daika.Merge(master.Root.Lines[0].Item));
            Assert.Equal(new[] { "労務", "燃料" }, daika.Lines.Select(x => x.Description.Used.Value));
            Assert.Equal(110m, daika.TotalAmount);
        }

        /// <summary>
        /// Flattens a table into one string: its type, description, amount, variables with their
        /// sources, and each line, recursing into nested tables. Two trees can then be compared
        /// with one Assert.Equal. Each variable is cast to Cell, so the helper suits tables whose
        /// variables are all cells.
        /// </summary>
        private static string Describe(Hyo hyo) =>
            $"{hyo.GetType().Name} {hyo.Description.Used.Value} {hyo.Amount.Used.Value} [{string.Join(", ", hyo.Module.Entries.Select(e => e.Name + "=" + ((Cell)e.Value).Source))}]" +
            string.Concat(hyo.Lines.Select(x => $" ({x.Description.Used.Value} {x.Quantity.Used.Source} {x.Amount.Used.Value}{(x.Item is Hyo item ? " " + Describe(item) : "")})"));

        [Fact]
        public async Task SaveThenLoadGivesTheSameTree()
        {
            var document = NewSekkeisho();
            Daika daika = null;
            Edit(document, () =>
            {
                daika = new Daika(document);
                daika.Description.Master.Source = "代価{x}";
                daika.Module.AddCell("x", "2", "3");
                AddLine(daika, "労務", "300", "x");
                daika.UnitQuantity.Custom.Source = "10";
                var line = document.Root.AddLine(0);
                line.Item = daika;
                line.Quantity.Master.Source = "4";
                AddLine(document.Root, "材料", "50", "2").Description.Custom.Source = "材料 b";
            });

            var loaded = await Reload(document);

            Assert.Equal(460m, loaded.Root.TotalAmount);
            Assert.Equal(Describe(document.Root), Describe(loaded.Root));
            Assert.Equal(document.Module.Entries.Select(e => e.Name), loaded.Module.Entries.Select(e => e.Name));
            // A loaded document starts unmodified.
            Assert.False(loaded.Modified);

            var loadedDaika = (Daika)loaded.Root.Lines[0].Item;
            // The loaded daika still recalculates: 300 × 3 / 5 = 180, × 4 = 720, + 100 = 820.
            Edit(loaded, () => loadedDaika.UnitQuantity.Custom.Source = "5");
            Assert.Equal(820m, loaded.Root.TotalAmount);
        }
    }
}
