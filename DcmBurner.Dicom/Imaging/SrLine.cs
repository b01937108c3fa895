using FellowOakDicom;

namespace DcmBurner.Dicom.Imaging;

/// <summary>
///  One line of a structured report content tree.
/// </summary>
/// <param name="Depth">Nesting depth of the item in the content tree.</param>
/// <param name="Relationship">The relationship type of the item, such as CONTAINS or HAS PROPERTIES.</param>
/// <param name="Label">The label of the item.</param>
/// <param name="Value">The value of the item as text.</param>
public sealed record SrLine(int Depth, string Relationship, string Label, string Value);
