/*
 * Both parts must lie in 1 to 99 so the packed code stays unambiguous: sala 3 with print code 7
 * gives 307, and valid codes run from 101 to 9999.
 */
namespace CashMigrator.Domain;

/// <summary>
/// Codificación Gartatro: <c>CODIGO = Sala × 100 + CodigoImpresion</c>
/// </summary>
public static class PuntoVentaCodigo
{
    public const int FactorSala = 100;
    public const int MaxSala = 99;
    public const int MaxCodigoImpresion = 99;

    /// <summary>
    /// Checks sala before the print code, so with both out of range the exception names sala.
    /// </summary>
    public static int Compose(int sala, int codigoImpresion)
    {
        if (sala is < 1 or > MaxSala)
        {
            throw new ArgumentOutOfRangeException(nameof(sala), sala, $"Sala debe estar entre 1 y {MaxSala}.");
        }

        if (codigoImpresion is < 1 or > MaxCodigoImpresion)
        {
            throw new ArgumentOutOfRangeException(nameof(codigoImpresion), codigoImpresion,
                $"CodigoImpresion debe estar entre 1 y {MaxCodigoImpresion}.");
        }

        return sala * FactorSala + codigoImpresion;
    }

    /// <summary>
    /// Same checks and result as Compose, but reports failure by returning false with codigo set to
    /// 0, which no valid code can equal.
    /// </summary>
    public static bool TryCompose(int sala, int codigoImpresion, out int codigo)
    {
        if (sala is < 1 or > MaxSala || codigoImpresion is < 1 or > MaxCodigoImpresion)
        {
            codigo = 0;
            return false;
        }

        codigo = sala * FactorSala + codigoImpresion;
        return true;
    }
}
