/*
 * Holds session-wide lists of locales, companies and restaurants plus client and version details.
 * Each Replace method clears its list before adding, so a refresh never leaves earlier entries
 * behind.
 */
namespace CashMigrator.Domain;

public sealed class SessionCatalog
{
    public List<NamedCode> CodigosLocal { get; } = [];
    public List<NamedCode> Empresas { get; } = [];
    public List<NamedCode> Restaurantes { get; } = [];
    public int? CodigoCliente { get; set; }
    public string? NombreCliente { get; set; }
    public string? GartatroVersion { get; set; }

    public void ReplaceLocales(IEnumerable<NamedCode> items)
    {
        CodigosLocal.Clear();
        CodigosLocal.AddRange(items);
    }

    public void ReplaceEmpresas(IEnumerable<NamedCode> items)
    {
        Empresas.Clear();
        Empresas.AddRange(items);
    }

    public void ReplaceRestaurantes(IEnumerable<NamedCode> items)
    {
        Restaurantes.Clear();
        Restaurantes.AddRange(items);
    }

    /// <summary>
    /// Restaurants with no ParentCode count as belonging to every company; the result is lazy and
    /// reflects the list when enumerated.
    /// </summary>
    public IEnumerable<NamedCode> RestaurantesDeEmpresa(int empresaCodigo) =>
        Restaurantes.Where(r => r.ParentCode is null || r.ParentCode == empresaCodigo);
}
