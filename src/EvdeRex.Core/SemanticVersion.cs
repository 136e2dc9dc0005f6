using System.Text.RegularExpressions;

namespace EvdeRex.Core;

/// <summary>
/// MAJOR.MINOR.PATCH with an optional leading v, -prerelease and +build. Build metadata is
/// ignored when comparing.
/// </summary>
public sealed class SemanticVersion
{
    private static readonly Regex Pattern = new(
        @"^v?(\d+)\.(\d+)\.(\d+)(?:-([0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*))?(?:\+[0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*)?$",
        RegexOptions.CultureInvariant);

    private readonly int[] _numbers;
    private readonly string[] _prerelease;

    private SemanticVersion(int[] numbers, string[] prerelease)
    {
        _numbers = numbers;
        _prerelease = prerelease;
    }

    public static SemanticVersion Parse(string value)
    {
        var match = Pattern.Match(value ?? "");
        var numbers = new int[3];
        // A number too large for int fails like any other malformed version.
        if (!match.Success ||
            !Enumerable.Range(0, 3).All(i => int.TryParse(match.Groups[i + 1].Value, out numbers[i])))
        {
            throw new FormatException("版本号格式不正确：" + value);
        }
        var prerelease = match.Groups[4].Success
            ? match.Groups[4].Value.Split('.')
            : Array.Empty<string>();
        return new SemanticVersion(numbers, prerelease);
    }

    public int CompareTo(SemanticVersion other)
    {
        for (var i = 0; i < 3; i++)
        {
            var order = _numbers[i].CompareTo(other._numbers[i]);
            if (order != 0)
            {
                return order;
            }
        }
        // A prerelease sorts below the same version without one.
        if (_prerelease.Length == 0 || other._prerelease.Length == 0)
        {
            return other._prerelease.Length.CompareTo(_prerelease.Length);
        }
        for (var i = 0; i < Math.Min(_prerelease.Length, other._prerelease.Length); i++)
        {
            var order = CompareIdentifier(_prerelease[i], other._prerelease[i]);
            if (order != 0)
            {
                return order;
            }
        }
        // With every shared identifier equal, the longer list is the later prerelease.
        return _prerelease.Length.CompareTo(other._prerelease.Length);
    }

    /// <summary>
    /// Numeric identifiers compare numerically and below alphanumeric ones, which compare
    /// ordinally.
    /// </summary>
    private static int CompareIdentifier(string left, string right)
    {
        var leftNumeric = left.All(char.IsAsciiDigit);
        var rightNumeric = right.All(char.IsAsciiDigit);
        if (leftNumeric && rightNumeric)
        {
            left = left.TrimStart('0');
            right = right.TrimStart('0');
            var order = left.Length.CompareTo(right.Length);
            return order != 0 ? order : string.CompareOrdinal(left, right);
        }
        if (leftNumeric != rightNumeric)
        {
            return leftNumeric ? -1 : 1;
        }
        return string.CompareOrdinal(left, right);
    }
}
