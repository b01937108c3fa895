/*
 * Picks the order-file writer for a publisher kind, constructing a new one on each call.
 */
namespace DcmBurner.Core.Publishing;

/// <summary>Factory for the writer matching a publisher kind.</summary>
public static class JobWriters
{
	/// <summary>
	/// Any kind outside the four listed throws ArgumentOutOfRangeException rather than returning
	/// null.
	/// </summary>
	public static IJobWriter For(PublisherKind kind) => kind switch
	{
		PublisherKind.Epson => new EpsonJobWriter(),
		PublisherKind.Primera => new PrimeraJobWriter(),
		PublisherKind.AllProSolutions => new AllProSolutionsJobWriter(),
		PublisherKind.Rimage => new RimageJobWriter(),
		_ => throw new ArgumentOutOfRangeException(nameof(kind)),
	};
}
