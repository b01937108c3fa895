using System.Collections.Generic;
using DcmBurner.Core.Media;

namespace DcmBurner.Core.Span;

/// <summary>
/// Spreads prepared items across as many discs as needed. Pure function over the prepared snapshot:
/// the same request always yields the same <see cref="SpanPlan"/>.
/// </summary>
public static class SpanPlanner
{
    /// <summary>
    /// Plans the discs. An item that cannot fit on any allowed medium gets a disc of its own, marked as
    /// not fitting, and a warning. Fails with <see cref="InvalidOperationException"/> when the per-disc
    /// overhead alone exceeds the largest allowed medium.
    /// </summary>
    public static SpanPlan Plan(IEnumerable<SpanItem> items, SpanOptions options)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(options);

        var ladder = BuildLadder(options);
        // Items are costed once, in the given order; the fill below keeps that order and never
        // sorts, so the same input always gives the same discs.
        var costed = items.Select(i => (Item: i, Cost: Cost(i, options))).ToList();
        var warnings = new List<string>();

        if (costed.Count == 0)
        {
            return new SpanPlan { Discs = [], Warnings = warnings };
        }

        // The per-disc overhead is counted once here, since this total is only ever checked
        // against a single disc.
        long total = options.PerDiscOverheadBytes + costed.Sum(c => c.Cost);

        // The smallest medium that takes the whole request on one disc.
        foreach (var media in ladder)
        {
            if (total <= options.Capacities.For(media))
            {
                return new SpanPlan { Discs = [Single(media, costed.Select(c => c.Item).ToList(), total, options)], Warnings = warnings };
            }
        }

        // Does not fit on a single medium: fill the largest one of the ladder to its brim.
        var largest = ladder[^1];
        long capacity = options.Capacities.For(largest);
        // Room left for file costs on each disc. With a capacity of 4,700,000,000 B and an
        // overhead of 1,000,000 B, the budget is 4,699,000,000 B.
        long budget = capacity - options.PerDiscOverheadBytes;
        if (budget <= 0)
        {
            throw new InvalidOperationException(
                $"Per-disc overhead ({options.PerDiscOverheadBytes} B) exceeds the capacity of {largest.DisplayName()}.");
        }

        var groups = new List<(List<SpanItem> Items, long Used, bool Fits)>();
        var current = new List<SpanItem>();
        long currentSize = 0;

        foreach (var (item, cost) in costed)
        {
            // Such an item would never fit any group, so it gets a disc of its own before the
            // normal fill can open a new disc for it.
            if (cost > budget)
            {
                // Cannot even be written alone. The item is still offered on its own disc, marked as
                // not fitting, together with a warning.
                if (current.Count > 0)
                {
                    // The open group is closed first so that the order of items across the discs
                    // stays the same as the input order.
                    groups.Add((current, options.PerDiscOverheadBytes + currentSize, true));
                    current = [];
                    currentSize = 0;
                }

                groups.Add(([ item ], options.PerDiscOverheadBytes + cost, false));
                warnings.Add($"Item '{item.Id}' ({item.SizeBytes} B) does not fit on an empty {largest.DisplayName()}.");
                continue;
            }

            // Next fit: a full group is closed and never reopened, even if a later, smaller item
            // would still fit in it.
            if (currentSize + cost > budget)
            {
                groups.Add((current, options.PerDiscOverheadBytes + currentSize, true));
                current = [];
                currentSize = 0;
            }

            current.Add(item);
            currentSize += cost;
        }

        // After the loop, only a non-empty group is closed, so no empty disc is ever planned.
        if (current.Count > 0)
        {
            groups.Add((current, options.PerDiscOverheadBytes + currentSize, true));
        }

        var discs = new List<DiscPlan>();
        for (int i = 0; i < groups.Count; i++)
        {
            // Number and Count are known only now, once every group is closed.
            var (discItems, used, fits) = groups[i];
            discs.Add(new DiscPlan
            {
                Number = i + 1,
                Count = groups.Count,
                Media = largest,
                Items = discItems,
                UsedBytes = used,
                CapacityBytes = capacity,
                Fits = fits
            });
        }

        // Downgrade of the last disc: a remainder that fits on a smaller medium is not to be offered
        // over-sized. Never when a size has been imposed by hand.
        if (!options.OnlyThisMedia && options.DowngradeLastDisc && discs.Count > 1)
        {
            var last = discs[^1];
            // A last disc that does not fit keeps the largest medium; moving it to a smaller one
            // could never help.
            if (last.Fits)
            {
                foreach (var candidate in ladder)
                {
                    // The ladder is in ascending order, so the first match is the smallest medium
                    // that holds the remainder. UsedBytes already includes the per-disc overhead.
                    if (last.UsedBytes <= options.Capacities.For(candidate))
                    {
                        last.Media = candidate;
                        last.CapacityBytes = options.Capacities.For(candidate);
                        break;
                    }
                }
            }
        }

        return new SpanPlan { Discs = discs, Warnings = warnings };
    }

    /// <summary>Allotment of one file: grown by the overhead factor, rounded up to the sector, plus per-file overhead.</summary>
    public static long Cost(SpanItem item, SpanOptions o)
    {
        if (item.SizeBytes < 0)
        {
            throw new ArgumentException($"Item '{item.Id}' has a negative size.", nameof(item));
        }

        // For example, a size of 1000 B with a factor of 0.05 grows to 1050 B, which rounds up to
        // 2048 B with 2048-byte sectors.
        long grown = (long)Math.Ceiling(item.SizeBytes * (1.0 + o.FileOverheadFactor));
        // A sector size of zero or below is treated as 1, so no rounding happens and there is no
        // division by zero.
        long sector = Math.Max(1, o.SectorSize);
        long rounded = ((grown + sector - 1) / sector) * sector;

        return rounded + o.PerFileOverheadBytes;
    }

    // ------------------------------------------------------------------ ladder of media

    /// <summary>Media to try, in increasing order, from the base up to the allowed maximum.</summary>
    private static List<MediaType> BuildLadder(SpanOptions o)
    {
        if (!o.SupportedMedia.Contains(o.BaseMedia))
        {
            throw new ArgumentException(
                "The publisher does not support " + o.BaseMedia.DisplayName() + " media.", nameof(o));
        }

        if (o.OnlyThisMedia)
        {
            return [o.BaseMedia];
        }

        // A maximum set below the base is raised to the base, so the ladder never comes out empty.
        var max = o.MaxAutoMedia > o.BaseMedia ? o.MaxAutoMedia : o.BaseMedia;

        return Enum.GetValues<MediaType>()
            .Where(m => m >= o.BaseMedia && m <= max && o.SupportedMedia.Contains(m))
            .OrderBy(m => m)
            .ToList();
    }

    private static DiscPlan Single(MediaType media, List<SpanItem> items, long used, SpanOptions o) => new()
    {
        Number = 1,
        Count = 1,
        Media = media,
        Items = items,
        UsedBytes = used,
        CapacityBytes = o.Capacities.For(media),
        Fits = true
    };
}
