using System.ComponentModel;
using System.Windows.Forms;
using CashMigrator.Application.Configuration;
using CashMigrator.WinForms;

namespace CashMigrator.Tests;

/// <summary>
/// The Migración screen inside the main window: its mode label, and its formats grid edited as a
/// user does. It needs a display: .ci/run runs the tests under xvfb-run.
/// </summary>
[Collection("App")]
public sealed class FormatosGridTests : IDisposable
{
    private readonly AppHarness _app = new();

    public void Dispose() => _app.Dispose();

    [Fact]
    public async Task Formats_edited_added_and_deleted_reach_the_profile_and_the_saved_session()
    {
        var form = OpenMainWindow(_app);
        var grid = All(form).OfType<DataGridView>().Single(g => g.Columns.Count == 3 && g.Columns[1].HeaderText == "Nombre formato");

        // Opening the tab shows the mode chosen in Conexión since the window opened.
        All(form).OfType<CheckBox>().Single(c => c.Text.StartsWith("Modo simulación", StringComparison.Ordinal)).Checked = false;
        form.ApplyConnectionSettings();
        form.Controls.OfType<TabControl>().Single().SelectedIndex = 2;
        Assert.Contains(All(form).OfType<Label>(), l => l.Text.StartsWith("Modo: escritura real", StringComparison.Ordinal));

        void Type(int column, int row, string text)
        {
            grid.CurrentCell = grid[column, row];
            grid.BeginEdit(true);
            grid.EditingControl.Text = text;
        }

        string[] Formats() => form.CurrentProfile.FormatosDefinidos.Select(f => f.Nombre + "|" + f.PrefijoDescripcion).ToArray();

        Type(2, 1, "Chupi ");
        grid.CurrentCell = grid[1, 0];
        Assert.Equal(new[] { "Copa|Copa ", "Chupito|Chupi ", "Combinado|Comb. " }, Formats());

        // The last line is where a new format is typed.
        var added = grid.Rows.Count - 1;
        Type(1, added, "Doble");
        Type(2, added, "Doble ");
        grid.CurrentCell = grid[1, 0];
        Assert.Equal(new[] { "Copa|Copa ", "Chupito|Chupi ", "Combinado|Comb. ", "Doble|Doble " }, Formats());

        // The grid's Delete key removes the row from its bound list.
        ((IBindingList)grid.DataSource).RemoveAt(2);
        Assert.Equal(new[] { "Copa|Copa ", "Chupito|Chupi ", "Doble|Doble " }, Formats());
        Assert.Equal(new object[] { 1, 2, 3 }, grid.Rows.Cast<DataGridViewRow>().Take(3).Select(r => r.Cells[0].Value));

        // A cell still in edit mode when the window closes is saved too.
        Type(2, 0, "Copas ");
        form.Close();
        // The window's synchronization context runs the load's continuations, so it is pumped here.
        var load = _app.Get<LastSessionStore>().LoadAsync();
        while (!load.IsCompleted)
        {
            System.Windows.Forms.Application.DoEvents();
        }

        var saved = await load;
        Assert.Equal(new[] { "Copa|Copas ", "Chupito|Chupi ", "Doble|Doble " },
            saved!.FormatosDefinidos.Select(f => f.Nombre + "|" + f.PrefijoDescripcion));
    }

    /// <summary>The main window on no saved session, once OnLoad has docked the Migración screen.</summary>
    internal static MainForm OpenMainWindow(AppHarness app)
    {
        File.Delete(CashMigratorPaths.LastSessionFilePath);
        var form = new MainForm(app.Services);
        form.Show();
        for (var until = DateTime.UtcNow.AddSeconds(20); !All(form).OfType<MigrationForm>().Any() && DateTime.UtcNow < until;)
        {
            System.Windows.Forms.Application.DoEvents();
        }

        return form;
    }

    internal static IEnumerable<Control> All(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));
}
