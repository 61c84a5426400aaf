/*
 * Starts a form holding one LookupWin and a label, with the lookup's search backed by a
 * semicolon-separated records file named by the first argument. Each search reads the whole file
 * on a worker thread. It parses every line into a Registro and keeps the records whose Id equals
 * the query or whose Descricao contains it, ignoring case. The lookup's SelectedItemChanged event
 * rewrites the label with the chosen code and description, or with the empty-state text when
 * nothing is selected.
 */
using SOLLATRA.Toolkit.Controls;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SOLLATRA.Toolkit.Example
{
    /// <summary>
    /// One line of the records file: Id;Descricao;Preco.
    /// </summary>
    public class Registro
    {
        public int Id { get; set; }
        public string Descricao { get; set; } = "";
        public decimal? Preco { get; set; }
    }

    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            // With no argument, args[0] throws IndexOutOfRangeException before any window is
            // created.
            var path = args[0];
            var lookup = new LookupWin { Dock = DockStyle.Top, SearchAsync = (query, token) => SearchAsync(path, query, token) };
            lookup.Columns.Add(new LookupColumn { Property = "Id", Header = "Código", Width = 80 });
            lookup.Columns.Add(new LookupColumn { Property = "Descricao", Header = "Descrição" });
            // Header and Width are left unset here; the column test expects the header to fall
            // back to the property name and the column to auto-size.
            lookup.Columns.Add(new LookupColumn { Property = "Preco" });

            var label = new Label { Dock = DockStyle.Top, Text = "Nenhum registro selecionado." };
            lookup.SelectedItemChanged += (_, __) => label.Text = lookup.SelectedItem == null
                ? "Nenhum registro selecionado."
                : $"Selecionado: {lookup.SelectedCode} - {lookup.SelectedDescription}";

            var form = new Form { Text = "Exemplo LookupWin", Width = 480, Height = 120 };
            form.Controls.Add(label);
            // Both controls dock Top, and the lookup is added last, so it docks first and sits
            // above the label.
            form.Controls.Add(lookup);
            Application.Run(form);
        }

        // The file is read anew on each search, so a missing file or a bad line throws here and
        // the control's own error box reports it.
        private static Task<IList<object>> SearchAsync(string path, string query, CancellationToken token) =>
            Task.Run(() =>
            {
                var lines = File.ReadAllLines(path);
                // Cancellation is checked once, after the read; parsing and filtering that follow
                // run to the end.
                token.ThrowIfCancellationRequested();
                // Id is compared whole, so query "3" matches Id 3 but not Id 13, while any
                // Descricao containing "3" also matches.
                return (IList<object>)lines.Select(Parse)
                    .Where(r => r.Id.ToString(CultureInfo.InvariantCulture) == query
                        || r.Descricao.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                    .Cast<object>().ToList();
            }, token);

        private static Registro Parse(string line)
        {
            // "3;Arruela lisa;" gives Preco null and "1;Parafuso sextavado;0.50" gives 0.50 in
            // invariant culture; a line with fewer than three parts throws, and extra parts are
            // ignored.
            var parts = line.Split(';');
            return new Registro
            {
                Id = int.Parse(parts[0], CultureInfo.InvariantCulture),
                Descricao = parts[1],
                Preco = parts[2].Length == 0 ? (decimal?)null : decimal.Parse(parts[2], CultureInfo.InvariantCulture)
            };
        }
    }
}
