// Stand-in for nopCommerce: string helpers; written from the plugin's calls.
using System.Security.Cryptography;

namespace Nop.Core;

public static class CommonHelper
{
    /// <summary>The text cut to at most maxLength characters (null stays null).</summary>
    public static string EnsureMaximumLength(string str, int maxLength)
        => string.IsNullOrEmpty(str) || str.Length <= maxLength ? str : str[..maxLength];

    /// <summary>A string of random digits of the given length.</summary>
    public static string GenerateRandomDigitCode(int length)
        => string.Concat(Enumerable.Range(0, length).Select(_ => RandomNumberGenerator.GetInt32(10)));
}
