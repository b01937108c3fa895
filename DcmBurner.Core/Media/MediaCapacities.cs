using System;
using System.Linq;

namespace DcmBurner.Core.Media;

/// <summary>
/// Recordable capacity of each media type, in bytes. Defaults are conservative for
/// nominal discs.
/// </summary>
public sealed record MediaCapacities(long Cd, long Dvd, long DvdDl, long Bd, long BdDl)
{
    /// <summary>Capacity of the given media type.</summary>
    public long For(MediaType media)
        => media switch
        {
            MediaType.CD => Cd,
            MediaType.DVD => Dvd,
            MediaType.DVD_DL => DvdDl,
            MediaType.BD => Bd,
            MediaType.BD_DL => BdDl,
            _ => throw new ArgumentOutOfRangeException(nameof(media))
        };

    /// <summary>Builds a value set from megabytes (1 MB = 1048576 bytes).</summary>
    public static MediaCapacities FromMiB(long cd, long dvd, long dvdDl, long bd, long bdDl)
        => new(cd * MiB, dvd * MiB, dvdDl * MiB, bd * MiB, bdDl * MiB);

    /// <summary>Conservative figures for nominal discs.</summary>
    public static MediaCapacities Default { get; } = FromMiB(cd: 650, dvd: 4400, dvdDl: 7900, bd: 23000, bdDl: 46000);

    /// <summary>
    /// Binary megabytes: the CD default of 650 becomes 681,574,400 bytes.
    /// </summary>
    private const long MiB = 1024 * 1024;
}

/// <summary>Display names and parsing of media types.</summary>
public static class MediaTypeExtensions
{
    /// <summary>Short label, as shown in the burn panel and on media.</summary>
    public static string DisplayName(this MediaType m)
        => m switch
        {
            MediaType.CD => "CD",
            MediaType.DVD => "DVD",
            MediaType.DVD_DL => "DVD-DL",
            MediaType.BD => "BD",
            MediaType.BD_DL => "BD-DL",
            _ => throw new ArgumentOutOfRangeException(nameof(m))
        };

    /// <summary>Parses a media type name, accepting common variants such as BDR, DVD-R and CDR.</summary>
    public static bool TryParse(string? text, out MediaType media)
    {
        // An out value must be assigned on every path; CD is only a placeholder when the result is
        // false.
        media = MediaType.CD;
        // Underscores become hyphens, so the enum spelling "DVD_DL" parses as well as "dvd-dl".
        switch ((text ?? "").Trim().ToUpperInvariant().Replace('_', '-'))
        {
            case "CD" or "CDR" or "CD-R":
                media = MediaType.CD;
                return true;
            case "DVD" or "DVDR" or "DVD-R":
                media = MediaType.DVD;
                return true;
            case "DVD-DL":
                media = MediaType.DVD_DL;
                return true;
            case "BD" or "BDR" or "BD-R":
                media = MediaType.BD;
                return true;
            case "BD-DL":
                media = MediaType.BD_DL;
                return true;
            default:
                return false;
        }
    }
}
