/*
 * Opens the main window with no saved session and gives its catalog a preflight result with two
 * empresas, each with one restaurante. It then picks the second empresa in the combo and checks
 * that the profile takes the restaurante whose ParentCode matches that empresa.
 */
using System.Windows.Forms;
using CashMigrator.Domain;
using CashMigrator.WinForms;
using static CashMigrator.Tests.FormatosGridTests;

namespace CashMigrator.Tests;

/// <summary>The Conexión screen's selection combos inside the main window; it needs a display.</summary>
[Collection("App")]
public sealed class ConnectionScreenTests : IDisposable
{
    private readonly AppHarness _app = new();

    public void Dispose() => _app.Dispose();

    [Fact]
    public void Choosing_another_empresa_stores_its_restaurante()
    {
        var form = OpenMainWindow(_app);

        // What «Testear API» hands on from a back-office with two empresas.
        form.UpdateCatalogFromApi(new PreflightResult
        {
            Empresas = new[] { new NamedCode { Code = 1, Name = "Norte" }, new NamedCode { Code = 2, Name = "Sur" } },
            Restaurantes = new[]
            {
                new NamedCode { Code = 10, Name = "Plaza", ParentCode = 1 },
                new NamedCode { Code = 20, Name = "Puerto", ParentCode = 2 },
            },
        });
        // Index 1 is the second empresa, code 2, and its only restaurante is 20, Puerto.
        All(form).OfType<ComboBox>().Single(c => c.Name == "cboEmpresa").SelectedIndex = 1;

        var profile = form.CurrentProfile;
        Assert.Equal((2, 20, "Puerto"), (profile.GartatroEmpresa, profile.GartatroRestaurante, profile.GartatroRestauranteNombre));
        form.Close();
    }
}
