/*
 * xUnit tests drive a LookupWin through Host as a user would, with each body run on the single UI
 * thread by Ui.Run. A picker or message box is answered by a timer registered with Ui.OnNextForm
 * or Ui.OnNextMessage before the action that opens it. Parallelization is disabled because every
 * test shares that thread and Application.OpenForms. The tests cover resolving from either box,
 * the button, the ways to confirm the picker, member reflection, error boxes, cancelling
 * superseded searches and picker columns.
 */
using SOLLATRA.Toolkit.Controls;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SOLLATRA.Toolkit.Tests
{
    public class LookupWinTests
    {
        private static readonly Item Sextavado = new Item { Id = 1, Descricao = "Parafuso sextavado", Preco = 0.50m };
        private static readonly Item Fenda = new Item { Id = 2, Descricao = "Parafuso de fenda", Preco = 0.45m };
        private static readonly Item Arruela = new Item { Id = 3, Descricao = "Arruela lisa" };

        private const string Picker = "Selecionar registro";

        [Fact]
        public void Code_box_resolves_on_Enter_and_on_Leave() => Ui.Run(() =>
        {
            using var host = new Host(Sextavado, Fenda, Arruela);

            // The padded " 3 " is expected to be searched as "3", as the query list checked at the
            // end shows, and a single match fills both boxes without a picker.
            host.Enter(host.Code, " 3 ");
            Assert.Equal(("3", "Arruela lisa"), (host.Code.Text, host.Desc.Text));
            Assert.Same(Arruela, host.Lookup.SelectedItem);

            // A query with no match clears both boxes and the selection.
            host.Enter(host.Code, "99");
            Assert.Equal(("", ""), (host.Code.Text, host.Desc.Text));
            Assert.Null(host.Lookup.SelectedItem);

            var rows = 0;
            // "parafuso" matches Sextavado and Fenda, so the picker opens with two rows and is
            // cancelled.
            Ui.OnNextForm(Picker, f => { rows = Ui.Grid(f).Rows.Count; Ui.Click(f, "Cancelar"); });
            host.Enter(host.Code, "parafuso");
            Assert.Equal(2, rows);

            host.Leave(host.Code, "2");
            Assert.Equal("Parafuso de fenda", host.Desc.Text);
            // With ResolveOnCodeLeave off, leaving with "1" sends no query, so the list below
            // stops at "2".
            host.Lookup.ResolveOnCodeLeave = false;
            host.Leave(host.Code, "1");
            Assert.Equal(new[] { "3", "99", "parafuso", "2" }, host.Queries);
        });

        [Fact]
        public void Description_box_resolves_on_Enter_and_on_Leave_only_when_set() => Ui.Run(() =>
        {
            using var host = new Host(Sextavado, Fenda, Arruela);

            host.Enter(host.Desc, "arruela");
            Assert.Equal(("3", "Arruela lisa"), (host.Code.Text, host.Desc.Text));

            // Leaving the description box does not search by default, so only the "arruela" query
            // was recorded.
            host.Leave(host.Desc, "sextavado");
            Assert.Single(host.Queries);
            host.Lookup.ResolveOnDescriptionLeave = true;
            host.Leave(host.Desc, "sextavado");
            Assert.Equal(("1", "Parafuso sextavado"), (host.Code.Text, host.Desc.Text));
        });

        [Fact]
        public void Button_searches_the_description_and_always_opens_the_picker() => Ui.Run(() =>
        {
            using var host = new Host(Sextavado, Fenda, Arruela);
            // The code box holds "1", but the button searches the trimmed description "lisa" and
            // opens the picker even for one match.
            host.Code.Text = "1";
            host.Desc.Text = " lisa ";

            Ui.OnNextForm(Picker, f => Ui.Click(f, "OK"));
            host.ClickButton();
            Assert.Equal("lisa", host.Queries[0]);
            Assert.Same(Arruela, host.Lookup.SelectedItem);

            host.Desc.Text = "nada";
            // With no match, the button shows a "Busca" message and keeps the earlier selection
            // instead of clearing it.
            var message = Ui.OnNextMessage("Busca");
            host.ClickButton();
            Assert.Equal("Nenhum registro encontrado.", message());
            Assert.Same(Arruela, host.Lookup.SelectedItem);
        });

        [Fact]
        public void Picker_returns_the_current_rows_own_object_or_leaves_the_lookup_on_Cancelar() => Ui.Run(() =>
        {
            // The first three are the confirm routes (OK, double-click, Enter on the grid);
            // Cancelar must leave the lookup unchanged.
            var confirms = new Action<DataGridView>[]
            {
                grid => Ui.Click(grid.FindForm(), "OK"),
                grid => Ui.Raise(grid, "OnCellDoubleClick", new DataGridViewCellEventArgs(0, 0)),
                grid => Ui.Raise(grid, "OnKeyDown", new KeyEventArgs(Keys.Enter)),
                grid => Ui.Click(grid.FindForm(), "Cancelar"),
            };
            using var host = new Host(Sextavado, Fenda);
            var picked = new List<object?>();
            foreach (var confirm in confirms)
            {
                // Sorted by Id descending, the first row is Fenda although Fenda is second in the list.
                Ui.OnNextForm(Picker, f =>
                {
                    var grid = Ui.Grid(f);
                    // Sorting makes the current row's index differ from the item's position in the
                    // result list, so picking by index would return Sextavado.
                    grid.Sort(grid.Columns[0], ListSortDirection.Descending);
                    grid.CurrentCell = grid.Rows[0].Cells[0];
                    confirm(grid);
                });
                // Resetting to Sextavado each round makes the Cancelar result distinguishable from
                // a pick.
                host.Lookup.SetSelectedItem(Sextavado);
                host.Enter(host.Desc, "parafuso");
                picked.Add(host.Lookup.SelectedItem);
            }
            Assert.Equal(new object[] { Fenda, Fenda, Fenda, Sextavado }, picked);
            // After Cancelar, the code box shows Sextavado's "1" while the description keeps the
            // typed "parafuso".
            Assert.Equal(("1", "parafuso"), (host.Code.Text, host.Desc.Text));
        });

        public class Record
        {
            public string Codigo = "C-7";
            public string nome = "campo";
            public string Nome => "propriedade";
            public string? Vazio => null;
        }

        [Fact]
        public void SetSelectedItem_fills_the_boxes_through_the_members_and_always_raises_the_event() => Ui.Run(() =>
        {
            using var host = new Host();
            var record = new Record();
            // A field or a property in any case, a property before a field of the same name; a
            // missing or blank member, or a null value, gives "".
            var cases = new[] { ("codigo", "NOME", "C-7", "propriedade"), ("Falta", "Vazio", "", ""), (" ", "", "", "") };
            // In the first case, "codigo" finds the field Codigo, and "NOME" picks the property
            // Nome over the field nome.
            foreach (var (code, desc, shownCode, shownDesc) in cases)
            {
                host.Lookup.CodeMember = code;
                host.Lookup.DescriptionMember = desc;
                host.Lookup.SetSelectedItem(record);
                Assert.Equal((shownCode, shownDesc), (host.Lookup.SelectedCode, host.Lookup.SelectedDescription));
            }

            host.Lookup.SetSelectedItem(null);
            Assert.Equal(("", ""), (host.Code.Text, host.Desc.Text));
            Assert.Null(host.Lookup.SelectedItem);
            // Four events come from three calls with the same object plus the null call.
            Assert.Equal(4, host.Changes);
        });

        [Fact]
        public void A_failing_search_is_reported_in_an_error_box() => Ui.Run(() =>
        {
            using var host = new Host((q, token) => Task.Run(new Func<IList<object>>(() => throw new InvalidOperationException("arquivo ausente"))));

            // The Enter path reports the failure under "Ocorreu um erro" and the button path under
            // "Erro na seleção", each showing the exception's message.
            var lookupError = Ui.OnNextMessage("Ocorreu um erro");
            host.Enter(host.Code, "1");
            Assert.Equal("arquivo ausente", lookupError());

            var pickerError = Ui.OnNextMessage("Erro na seleção");
            host.ClickButton();
            Assert.Equal("arquivo ausente", pickerError());
        });

        [Fact]
        public void A_later_search_cancels_the_one_in_flight_and_its_late_result_is_dropped() => Ui.Run(() =>
        {
            // Each search's completion source and token are kept so the test decides when, and in
            // what order, results arrive.
            var pending = new List<(TaskCompletionSource<IList<object>> result, CancellationToken token)>();
            using var host = new Host((q, token) =>
            {
                var result = new TaskCompletionSource<IList<object>>();
                pending.Add((result, token));
                return result.Task;
            });

            host.Code.Text = "1";
            // The event is raised directly, not through Host.Enter, because Enter pumps until the
            // wait cursor clears, which cannot happen while these tasks are unfinished.
            Ui.Raise(host.Code, "OnKeyDown", new KeyEventArgs(Keys.Enter));
            host.Code.Text = "2";
            Ui.Raise(host.Code, "OnKeyDown", new KeyEventArgs(Keys.Enter));
            Assert.True(pending[0].token.IsCancellationRequested);

            pending[1].result.SetResult(new List<object> { Fenda });
            Ui.Drain();
            // The first search's result arrives after the second's and must be dropped; Changes
            // stays at 1.
            pending[0].result.SetResult(new List<object> { Sextavado });
            Ui.Drain();
            Assert.Same(Fenda, host.Lookup.SelectedItem);
            Assert.Equal(("2", "Parafuso de fenda", 1), (host.Code.Text, host.Desc.Text, host.Changes));

            Ui.Raise(host.Code, "OnKeyDown", new KeyEventArgs(Keys.Enter));
            // A null result is expected to be treated like no match.
            pending[2].result.SetResult(null!);
            Ui.Drain();
            Assert.Equal(("", ""), (host.Code.Text, host.Desc.Text));
            Assert.Null(host.Lookup.SelectedItem);
        });

        [Fact]
        public void Picker_columns_come_from_the_members_or_the_Columns_setting() => Ui.Run(() =>
        {
            using var host = new Host(Sextavado, Arruela);
            var shown = new List<string>();
            // Each column is recorded as property, header, width or "auto", and row 1's text; "s"
            // matches both items, and row 1 is Arruela.
            void Open()
            {
                Ui.OnNextForm(Picker, f =>
                {
                    var grid = Ui.Grid(f);
                    foreach (DataGridViewColumn c in grid.Columns)
                    {
                        var width = c.AutoSizeMode == DataGridViewAutoSizeColumnMode.None ? c.Width.ToString() : "auto";
                        shown.Add($"{c.DataPropertyName}|{c.HeaderText}|{width}|{grid.Rows[1].Cells[c.Index].FormattedValue}");
                    }
                    Ui.Click(f, "Cancelar");
                });
                host.Enter(host.Code, "s");
            }

            // With Columns empty, only Id and Descricao columns appear, titled by name and
            // auto-sized, with no Preco column.
            Open();
            host.Lookup.Columns.Add(new LookupColumn { Property = "Id", Header = "Código", Width = 80 });
            // A blank header falls back to the property name, and width 0 means auto-size.
            host.Lookup.Columns.Add(new LookupColumn { Property = "Descricao", Header = " ", Width = 0 });
            host.Lookup.Columns.Add(new LookupColumn { Property = "Preco" });
            Open();
            // Arruela's Preco is null and shows as an empty cell.
            Assert.Equal(new[]
            {
                "Id|Id|auto|3", "Descricao|Descricao|auto|Arruela lisa",
                "Id|Código|80|3", "Descricao|Descricao|auto|Arruela lisa", "Preco|Preco|auto|",
            }, shown);
        });
    }
}
