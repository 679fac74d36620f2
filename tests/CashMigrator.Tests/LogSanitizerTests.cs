/*
 * Checks the log masking. Each sensitive pattern is replaced by its own token, and the key and
 * separator are rewritten as key=***. Text that only resembles a pattern, such as an eight-digit
 * number or a card number written with dashes, comes back unchanged, and so does the empty string.
 */
using CashMigrator.Application.Logging;

namespace CashMigrator.Tests;

public class LogSanitizerTests
{
    [Theory]
    [InlineData("GET x api_key=abc123&y", "GET x api_key=***")]
    [InlineData("Password: s3cr3t, next", "Password=***, next")]
    [InlineData("NIF 12345678Z", "NIF ***NIF***")]
    [InlineData("tel 612345678", "tel ***PHONE***")]
    [InlineData("mail Ana.Ruiz@Bar.es ok", "mail ***EMAIL*** ok")]
    [InlineData("card 4111111111111111", "card ***CARD***")]
    public void Masks_each_pattern(string input, string expected) =>
        Assert.Equal(expected, LogSanitizer.Sanitize(input));

    [Theory]
    [InlineData("Familia 12 creada (POST) HTTP 201")]
    [InlineData("ticket 12345678 y 4111-1111-1111-1111")]
    [InlineData("")]
    public void Leaves_other_text_alone(string input) =>
        Assert.Equal(input, LogSanitizer.Sanitize(input));
}
