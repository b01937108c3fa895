using DcmBurner.Core.Config;
using DcmBurner.Core.Media;
using DcmBurner.Core.Publishing;
using DcmBurner.Core.Span;

namespace DcmBurner.Core.Tests;

public class SpanTests
{
    const int MiB = 1 << 20;

    // Small discs from the settings: a CD of 1 MiB and a DVD of 4 MiB.
    static SpanOptions Options(string extra = "", PublisherKind publisher = PublisherKind.Epson, long perDisc = 0)
        => new AppSettings(IniFile.Parse("[Main]\nDisc_Type=CD\nSpanMaxMedia=DVD\nCD_Disc_Size=1\nDVD_Disc_Size=4\n" + extra))
            .SpanOptions(JobWriters.For(publisher), perDisc, 0.0);

    static IEnumerable<SpanItem> Items(int count, long size) => Enumerable.Range(1, count).Select(i => new SpanItem("i" + i, size));

    [Fact]
    public void SelectionsAreSpreadOverTheSmallestMediaThatHoldThem()
    {
        var cd = SpanPlanner.Plan(Items(3, 300_000), Options());
        Assert.Equal("CD", Assert.Single(cd.Discs).Label);

        var dvd = SpanPlanner.Plan(Items(3, 1_000_000), Options());
        Assert.Equal("DVD", Assert.Single(dvd.Discs).Label);

        // 1,000,000 B take 489 sectors; four fit on a 4 MiB DVD, and the last one downgrades to a CD.
        var span = SpanPlanner.Plan(Items(9, 1_000_000), Options());
        Assert.True(span.IsValid);
        Assert.Equal(["DVD 1/3", "DVD 2/3", "CD 3/3"], span.Discs.Select(d => d.Label));
        Assert.Equal([4, 4, 1], span.Discs.Select(d => d.Items.Count));
        Assert.Equal(["i1", "i2", "i3", "i4"], span.Discs[0].Items.Select(i => i.Id));
        Assert.Equal(1_001_472, span.Discs[2].UsedBytes);
    }

    [Fact]
    public void SpanningRulesAndTheirLimits()
    {
        // One medium only: no larger medium and no downgrade.
        var only = SpanPlanner.Plan(Items(3, 600_000), Options("SpanOnlyThisMedia=1"));
        Assert.Equal(["CD 1/3", "CD 2/3", "CD 3/3"], only.Discs.Select(d => d.Label));

        // An item larger than the largest medium gets a disc of its own that does not fit.
        var big = SpanPlanner.Plan([new SpanItem("a", 100), new SpanItem("huge", 5 * MiB), new SpanItem("b", 100)], Options());
        Assert.False(big.IsValid);
        Assert.Equal([true, false, true], big.Discs.Select(d => d.Fits));
        Assert.Contains("huge", Assert.Single(big.Warnings));

        Assert.Throws<InvalidOperationException>(() => SpanPlanner.Plan(Items(9, 1_000_000), Options(perDisc: 5 * MiB)));
        // The Primera writes no BD.
        Assert.Throws<ArgumentException>(() => SpanPlanner.Plan(Items(1, 1), Options("Disc_Type=BD\n", PublisherKind.Primera)));
        Assert.Empty(SpanPlanner.Plan([], Options()).Discs);
        Assert.Equal(4096 + 10, SpanPlanner.Cost(new SpanItem("x", 2000), new SpanOptions { FileOverheadFactor = 0.1, PerFileOverheadBytes = 10 }));
    }

    [Fact]
    public void MediaCapacitiesComeFromTheSettingsCappedAtEachMedium()
    {
        Assert.Equal(MediaCapacities.Default, new AppSettings(new IniFile()).Capacities);
        Assert.Equal(650L * MiB, MediaCapacities.Default.For(MediaType.CD));
        var capped = new AppSettings(IniFile.Parse("[Main]\nCD_Disc_Size=800\nBD_DL_Disc_Size=999999\nDVD_Disc_Size=4000")).Capacities;
        Assert.Equal(737_148_928L, capped.For(MediaType.CD));
        Assert.Equal(49_999_249_408L, capped.For(MediaType.BD_DL));
        Assert.Equal(4000L * MiB, capped.For(MediaType.DVD));

        Assert.True(MediaTypeExtensions.TryParse("dvd_dl", out var dl) && dl == MediaType.DVD_DL);
        Assert.True(MediaTypeExtensions.TryParse(" BDR ", out var bd) && bd == MediaType.BD);
        Assert.False(MediaTypeExtensions.TryParse("floppy", out _));
        Assert.Equal(MediaType.CD, new AppSettings(IniFile.Parse("[Main]\nDisc_Type=floppy")).PublisherMedia);
    }
}
