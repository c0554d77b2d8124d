using System.Globalization;
using System.Text.RegularExpressions;

namespace Jalridex.Mddso.SourceCode.Clients.Git;

/// <summary>
/// Bytes received so far and the expected size of the whole transfer.
/// </summary>
public sealed record GitCloneProgress(long BytesDone, long BytesTotal);

public static class GitProgressParser
{
    // Example: "Receiving objects:  45% (450/1000), 1.20 MiB | 2.00 MiB/s". Git prints the size only
    // once the transfer has run for a while, so early and short transfers give lines without it.
    private static readonly Regex ReceivingObjects = new(
        @"Receiving objects:\s+\d+% \((\d+)/(\d+)\), (\d+(?:\.\d+)?) (bytes?|KiB|MiB|GiB)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Parses one "Receiving objects" line of git clone. Git does not know the size of the whole
    /// pack, so the total is estimated from the share of objects received: 1.20 MiB for 450 of 1000
    /// objects gives a total of 1000/450 * 1.20 MiB. At 100% the total equals the bytes received.
    /// Any other line, or one without a size, gives null.
    /// </summary>
    public static GitCloneProgress? TryParse(string line)
    {
        var match = ReceivingObjects.Match(line);
        if (!match.Success)
        {
            return null;
        }

        var objectsDone = long.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
        var objectsTotal = long.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
        if (objectsDone == 0)
        {
            return null;
        }

        var unit = match.Groups[4].Value switch
        {
            "KiB" => 1024L,
            "MiB" => 1024L * 1024,
            "GiB" => 1024L * 1024 * 1024,
            _ => 1L
        };
        var bytesDone = (long)(decimal.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture) * unit);
        var bytesTotal = (long)((decimal)bytesDone * objectsTotal / objectsDone);

        return new GitCloneProgress(bytesDone, bytesTotal);
    }
}
