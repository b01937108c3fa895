namespace DcmBurner.Core.Media;

/// <summary>Blank media the drive writer knows how to select.</summary>
public enum MediaType { CD, DVD, DVD_DL, BD, BD_DL }
