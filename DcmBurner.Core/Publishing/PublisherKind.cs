/*
 * Disc publisher families; MergeFiles chooses its output layout and file name by this value.
 */
namespace DcmBurner.Core.Publishing;

public enum PublisherKind { Epson, Primera, AllProSolutions, Rimage }
