using System.Text.RegularExpressions;

namespace Fenlavia.Desktop.Shared;

public static class InputValidators
{
    private static readonly Regex Email = new(@"^[^@\s]+@[^@\s]+\.[^@\s.]+$", RegexOptions.Compiled);

    public static bool IsValidEmail(string? email) => !string.IsNullOrWhiteSpace(email) && Email.IsMatch(email);
}
