namespace CashMigrator.Application.Migration;

internal static class Win32ColorConverter
{
    /// <summary>
    /// An opaque dark gray is packed with alpha 0xFF, so it is negative as an int and is matched
    /// before the channels are split.
    /// </summary>
    private const int PackedDarkGray = unchecked((int)0xFF414141);

    /// <summary>
    /// Convierte un color empaquetado 0xRRGGBB en CSV R,G,B.
    /// Ej. 16777215 → 255,255,255 · 190 → 0,0,190.
    /// Los grises oscuros (0xFF414141, 65,65,65 y 41,41,41) se devuelven como 190,190,190.
    /// </summary>
    public static string? ToRgbCsv(int? packedColor)
    {
        if (!packedColor.HasValue)
        {
            return null;
        }

        if (packedColor.Value == PackedDarkGray)
        {
            return "190,190,190";
        }

        int packed = packedColor.Value;
        // The unsigned shift avoids sign extension on negative packed values. The mask would drop
        // it anyway.
        int r = (packed >>> 16) & 0xFF;
        int g = (packed >>> 8) & 0xFF;
        int b = packed & 0xFF;

        if ((r == 65 && g == 65 && b == 65) || (r == 41 && g == 41 && b == 41))
        {
            return "190,190,190";
        }

        return $"{r},{g},{b}";
    }
}
