/*
 * Provides a Windows Forms lookup input made of a code box, a description box and a button, which
 * pass a query to a caller-supplied async search and show what it returns. Pressing Enter in
 * either box, or leaving a box when its flag is set, runs ResolveAsync. That method fills the
 * boxes directly for a single hit, clears them when nothing is found, and opens SelectionForm when
 * there are several. The button goes straight to the picker. Both paths share one cancellation
 * source, so a newer search cancels the pending one. Every chosen item passes through
 * SetSelectedItem, which reads the code and description members by reflection and raises
 * SelectedItemChanged.
 */
using SOLLATRA.LibCore.Messages;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SOLLATRA.Toolkit.Controls
{
    /// <summary>
    /// Shown in the designer toolbox. The lookup settings appear under the Lookup category, while
    /// the search delegate and the selection state are kept out of the property grid.
    /// </summary>
    [DesignTimeVisible(true), ToolboxItem(true)]
    public class LookupWin : UserControl
    {
        private readonly TextBox _txtCodigo = new TextBox { BorderStyle = BorderStyle.FixedSingle, Width = 90, TabIndex = 0 };
        private readonly TextBox _txtDescricao = new TextBox { BorderStyle = BorderStyle.FixedSingle, Anchor = AnchorStyles.Left | AnchorStyles.Right, TabIndex = 1 };
        private readonly Button _btnBuscar = new Button { Text = "...", Width = 32, Height = 22, TabIndex = 2 };
        /// <summary>
        /// Source for the search in flight. Each new search replaces it, so CancelPending can
        /// cancel the previous one; it is set to null after cancelling.
        /// </summary>
        private CancellationTokenSource? _cts;

        /// <summary>
        /// Receives the trimmed query text and a cancellation token, and a null result counts as an
        /// empty list. While this is unset, resolve and picker requests return without doing
        /// anything. It is not serialized into designer code.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Func<string, CancellationToken, Task<IList<object>>>? SearchAsync { get; set; }

        /// <summary>
        /// Matched case-insensitively against a public instance property or field of each result. A
        /// name that matches neither leaves the code box empty.
        /// </summary>
        [Category("Lookup"), Description("Nome da propriedade usada como Código (ex.: Id)")]
        public string CodeMember { get; set; } = "Id";

        [Category("Lookup"), Description("Nome da propriedade usada como Descrição (ex.: Nome)")]
        public string DescriptionMember { get; set; } = "Descricao";

        /// <summary>
        /// When true, leaving the code box runs the same resolve as pressing Enter there. The
        /// description box does not resolve on leave by default.
        /// </summary>
        [Category("Lookup")]
        public bool ResolveOnCodeLeave { get; set; } = true;

        [Category("Lookup")]
        public bool ResolveOnDescriptionLeave { get; set; } = false;

        /// <summary>
        /// Columns for the picker; when the list is empty, the picker shows only CodeMember and
        /// DescriptionMember. Content serialization lets the designer persist each entry.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content), Category("Lookup")]
        public BindingList<LookupColumn> Columns { get; } = new BindingList<LookupColumn>();

        [Browsable(false)]
        public object? SelectedItem { get; private set; }

        /// <summary>
        /// Read from the text box, so it returns whatever was typed even if no search has set
        /// SelectedItem.
        /// </summary>
        [Browsable(false)]
        public string SelectedCode => _txtCodigo.Text;

        [Browsable(false)]
        public string SelectedDescription => _txtDescricao.Text;

        [Category("Lookup"), Description("Disparado quando o item selecionado muda (após escolha ou busca bem-sucedida).")]
        public event EventHandler? SelectedItemChanged;

        public LookupWin()
        {
            Height = 24;
            // The minimum width of 180 leaves room for the 90-pixel code box, its 6-pixel margin
            // and the 32-pixel button, with some width left for the description box.
            MinimumSize = new Size(180, 24);

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                Padding = new Padding(0),
                Margin = new Padding(0)
            };

            // The outer columns size to their controls, and the 100 percent middle column takes
            // all remaining width, so only the description box stretches on resize.
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            _txtCodigo.Margin = new Padding(0, 0, 6, 0);
            _txtDescricao.Margin = new Padding(0, 0, 6, 0);
            _btnBuscar.Margin = new Padding(0);

            layout.Controls.Add(_txtCodigo, 0, 0);
            layout.Controls.Add(_txtDescricao, 1, 0);
            layout.Controls.Add(_btnBuscar, 2, 0);
            Controls.Add(layout);

            // The button searches by description text and always goes through the picker, even for
            // a single hit. Enter, by contrast, accepts a single result directly.
            _btnBuscar.Click += async (_, __) => await OpenPickerAsync(_txtDescricao.Text.Trim());

            _txtCodigo.KeyDown += async (_, e) =>
            {
                // SuppressKeyPress keeps the Enter keystroke from being processed further by the
                // text box.
                if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await ResolveAsync(_txtCodigo.Text.Trim()); }
            };
            _txtDescricao.KeyDown += async (_, e) =>
            {
                if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await ResolveAsync(_txtDescricao.Text.Trim()); }
            };

            // The flags are checked on each Leave event, so changing them at runtime takes effect
            // at once.
            _txtCodigo.Leave += async (_, __) => { if (ResolveOnCodeLeave) await ResolveAsync(_txtCodigo.Text.Trim()); };
            _txtDescricao.Leave += async (_, __) => { if (ResolveOnDescriptionLeave) await ResolveAsync(_txtDescricao.Text.Trim()); };
        }

        /// <summary>
        /// Public way to set or clear the selection, and also the only place the selection changes
        /// after a search or pick. Null empties both boxes. The event fires even when the item is
        /// unchanged.
        /// </summary>
        public void SetSelectedItem(object? item)
        {
            SelectedItem = item;

            if (item == null)
            {
                _txtCodigo.Text = "";
                _txtDescricao.Text = "";
            }
            else
            {
                _txtCodigo.Text = GetMemberString(item, CodeMember);
                _txtDescricao.Text = GetMemberString(item, DescriptionMember);
            }

            SelectedItemChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// For example, a query of "12" with one match selects it at once, and one with zero
        /// matches clears the selection. Two or more matches open the picker with the list already
        /// fetched, so the search does not run a second time.
        /// </summary>
        private async Task ResolveAsync(string query)
        {
            if (SearchAsync == null) return;
            // Cancels any pending search first, so only the latest request can apply its result.
            CancelPending();
            // Stored in _cts so a later call can cancel it. It is disposed when this method
            // finishes.
            using var cts = _cts = new CancellationTokenSource();
            var token = cts.Token;

            try
            {
                UseWaitCursor = true;

                var results = await SearchAsync(query, token) ?? Array.Empty<object>();
                // A result that arrives after this search was superseded is dropped here, even if
                // the callback ignored the token.
                if (token.IsCancellationRequested)
                    return;

                if (results.Count == 0) { SetSelectedItem(null); return; }
                if (results.Count == 1) { SetSelectedItem(results[0]); return; }

                await OpenPickerAsync(query, results);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Any other exception from the search is passed to FormMsg.ShowError, so it does
                // not escape the async event handler that awaited this method.
                FormMsg.ShowError(this, ex, null, "Ocorreu um erro");
            }
            finally { UseWaitCursor = false; }
        }

        /// <summary>
        /// Reuses results when ResolveAsync has already fetched several; otherwise it runs the
        /// search itself. Taking its own cancellation source also cancels the calling
        /// ResolveAsync's token, but that caller does nothing more after this await returns.
        /// </summary>
        private async Task OpenPickerAsync(string query, IList<object>? results = null)
        {
            if (SearchAsync == null) return;
            CancelPending();
            using var cts = _cts = new CancellationTokenSource();
            var token = cts.Token;

            try
            {
                UseWaitCursor = true;

                if (results == null)
                    results = await SearchAsync(query, token) ?? Array.Empty<object>();

                if (token.IsCancellationRequested)
                    return;

                // Unlike ResolveAsync, an empty result here leaves the current selection unchanged
                // and only informs the user.
                if (results.Count == 0)
                {
                    MessageBox.Show(this, "Nenhum registro encontrado.", "Busca",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // Columns is copied with ToList, so the dialog's columns are fixed when it opens.
                // Cancelling or closing the dialog keeps the old selection. OK with no current row
                // passes null, which clears both boxes.
                using var form = new SelectionForm(
                    Columns.ToList(),
                    CodeMember,
                    DescriptionMember
                );
                form.LoadItems(results);
                if (form.ShowDialog(this) == DialogResult.OK)
                    SetSelectedItem(form.SelectedItem);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Failures here, including those raised by the dialog, are shown as a plain
                // message box with only the exception message.
                MessageBox.Show(this, ex.Message, "Erro na seleção",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally { UseWaitCursor = false; }
        }

        private void CancelPending()
        {
            // Cancel can throw if the owning call has already disposed the source. The empty catch
            // means starting a new search does not fail because of that.
            try { _cts?.Cancel(); } catch { }
            _cts = null;
        }

        /// <summary>
        /// Returns the value as text, or an empty string when the name is blank, unmatched, or the
        /// value is null. A property is preferred over a field of the same name. For example, "id"
        /// finds a public Id property because the lookup ignores case.
        /// </summary>
        private static string GetMemberString(object obj, string memberName)
        {
            if (obj == null || string.IsNullOrWhiteSpace(memberName)) return "";
            var (prop, field) = GetMemberInfo(obj.GetType(), memberName);
            object? value = null;
            if (prop != null) value = prop.GetValue(obj);
            else if (field != null) value = field.GetValue(obj);
            return value?.ToString() ?? "";
        }

        private static (PropertyInfo? prop, FieldInfo? field) GetMemberInfo(Type t, string memberName)
        {
            // Both lookups always run; GetMemberString falls back to the field only when no
            // property matched.
            var p = t.GetProperty(memberName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
            var f = t.GetField(memberName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
            return (p, f);
        }
    }

    /// <summary>
    /// Lets each column entry be expanded in the designer's property grid.
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class LookupColumn
    {
        [Description("Nome da propriedade no objeto de dados.")]
        public string Property { get; set; } = "";

        [Description("Texto do cabeçalho da coluna (opcional).")]
        public string? Header { get; set; }

        [Description("Largura em pixels (opcional).")]
        public int? Width { get; set; }

        /// <summary>
        /// Used as the label in the designer's list. With Property "Nome" and no header it reads
        /// "Nome"; with Header "Cliente" it reads "Cliente (Nome)".
        /// </summary>
        public override string ToString() => string.IsNullOrWhiteSpace(Header) ? Property : $"{Header} ({Property})";
    }

    /// <summary>
    /// Modal list of search results, filled by LoadItems before it is shown. The grid is bound to a
    /// DataTable whose __index column holds each row's position in the original list. That lets the
    /// chosen row map back to the caller's own object.
    /// </summary>
    public class SelectionForm : Form
    {
        /// <summary>
        /// Stays null until ConfirmSelection finds a bound current row.
        /// </summary>
        private object? _selected;
        private readonly List<LookupColumn> _cols;
        private readonly string _codeMember;
        private readonly string _descMember;

        public object? SelectedItem => _selected;

        private readonly DataGridView _grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
            // Mono keeps a new-row placeholder even in a read-only grid, and sizing a column to
            // its cells then fails while the placeholder lacks the new column's cell.
            AllowUserToAddRows = false,
            AutoGenerateColumns = false
        };

        private readonly Button _btnOk = new Button { Text = "OK", DialogResult = DialogResult.OK };
        private readonly Button _btnCancel = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel };
        /// <summary>
        /// Kept so ConfirmSelection can turn a row's __index back into the original object.
        /// </summary>
        private IList<object> _items = Array.Empty<object>();

        public SelectionForm(List<LookupColumn> cols, string codeMember, string descMember)
        {
            _cols = cols;
            _codeMember = codeMember;
            _descMember = descMember;

            Text = "Selecionar registro";
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Width = 720; Height = 480;

            var pnlButtons = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(8),
                Height = 48
            };
            // With right-to-left flow, OK sits at the right edge and Cancel to its left.
            pnlButtons.Controls.AddRange(new Control[] { _btnOk, _btnCancel });

            Controls.Add(_grid);
            Controls.Add(pnlButtons);

            // The button's own DialogResult closes the dialog, and this handler records the
            // current row before the modal loop ends.
            _btnOk.Click += (_, __) => ConfirmSelection();
            // The grid has no dialog result of its own, so double-click and Enter set one. The
            // dialog closes only after the handler returns, so ConfirmSelection still runs.
            _grid.CellDoubleClick += (_, __) => { DialogResult = DialogResult.OK; ConfirmSelection(); };
            _grid.KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.Enter)
                {
                    e.SuppressKeyPress = true; DialogResult = DialogResult.OK; ConfirmSelection();
                }
            };
        }

        /// <summary>
        /// Each call replaces the items, rebuilds the columns and rebinds the grid, discarding any
        /// earlier list.
        /// </summary>
        public void LoadItems(IList<object> items)
        {
            _items = items;
            BuildColumns(items);
            _grid.DataSource = ToDataTable(items);
        }

        private void BuildColumns(IList<object> items)
        {
            _grid.Columns.Clear();

            if (_cols.Count == 0)
            {
                // Sem colunas explícitas: cria Código + Descrição com base nos membros.
                _grid.Columns.Add(new DataGridViewTextBoxColumn
                {
                    DataPropertyName = _codeMember,
                    HeaderText = _codeMember,
                    AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells
                });
                _grid.Columns.Add(new DataGridViewTextBoxColumn
                {
                    DataPropertyName = _descMember,
                    HeaderText = _descMember,
                    AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill
                });
                return;
            }

            // Configured columns keep their order. A Width of 120 fixes that column at 120 pixels,
            // while an unset, zero or negative Width sizes the column to its contents.
            foreach (var c in _cols)
            {
                var col = new DataGridViewTextBoxColumn
                {
                    DataPropertyName = c.Property,
                    HeaderText = string.IsNullOrWhiteSpace(c.Header) ? c.Property : c.Header
                };
                if (c.Width.HasValue && c.Width.Value > 0)
                {
                    col.Width = c.Width.Value;
                    col.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                }
                else
                {
                    col.AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
                }
                _grid.Columns.Add(col);
            }
        }

        private void ConfirmSelection()
        {
            // The range check skips a row whose __index falls outside the list, which leaves the
            // earlier selection in place.
            if (_grid.CurrentRow?.DataBoundItem is DataRowView drv)
            {
                int idx = Convert.ToInt32(drv.Row["__index"]);
                if (idx >= 0 && idx < _items.Count) _selected = _items[idx];
            }
        }

        /// <summary>
        /// Columns come from the first item's public readable properties, plus an int __index
        /// column. Nullable property types are unwrapped because a DataTable column cannot be
        /// Nullable&lt;T&gt;, and null values are stored as DBNull.
        /// </summary>
        private static DataTable ToDataTable(IList<object> items)
        {
            var dt = new DataTable();
            dt.Columns.Add("__index", typeof(int));

            var map = new Dictionary<string, PropertyInfo>(StringComparer.OrdinalIgnoreCase);
            if (items.Count > 0)
            {
                foreach (var p in items[0].GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
                {
                    if (!p.CanRead) continue;
                    // Because the map ignores case, when two property names differ only in case
                    // the first one returned is kept.
                    if (!map.ContainsKey(p.Name)) map.Add(p.Name, p);
                }

                foreach (var name in map.Keys)
                {
                    var t = Nullable.GetUnderlyingType(map[name].PropertyType) ?? map[name].PropertyType;
                    dt.Columns.Add(name, t);
                }
            }

            // An empty list yields a table with only the __index column and no rows.
            for (int i = 0; i < items.Count; i++)
            {
                var row = dt.NewRow();
                row["__index"] = i;

                foreach (var kv in map)
                {
                    var val = kv.Value.GetValue(items[i]);
                    row[kv.Key] = val ?? DBNull.Value;
                }

                dt.Rows.Add(row);
            }

            return dt;
        }
    }
}
