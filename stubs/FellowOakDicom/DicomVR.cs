// Stands in for the fo-dicom library (namespace FellowOakDicom), which no registry serves here:
// written from its callers and the DICOM standard (PS3.5 section 6.2, value representations).
namespace FellowOakDicom;

/// <summary>A value representation: how an element's value is encoded.</summary>
internal sealed class DicomVR
{
    private static readonly Dictionary<string, DicomVR> All = new();

    private DicomVR(string code, bool isString, bool longLength, int unitSize, bool multiValued = true)
    {
        Code = code;
        IsString = isString;
        LongLength = longLength;
        UnitSize = unitSize;
        MultiValued = multiValued;
        All[code] = this;
    }

    public string Code { get; }
    /// <summary>Character data, decoded with the Specific Character Set.</summary>
    public bool IsString { get; }
    /// <summary>Explicit VR uses two reserved bytes and a 32-bit length.</summary>
    public bool LongLength { get; }
    /// <summary>Bytes per value of binary numbers (0 for strings and byte streams).</summary>
    public int UnitSize { get; }
    /// <summary>Backslash separates values (not in the text VRs).</summary>
    public bool MultiValued { get; }
    public byte PadByte => Code == "UI" || !IsString ? (byte)0 : (byte)' ';
    /// <summary>A value without its padding; in these VRs leading spaces are not significant either.</summary>
    public string Trim(string value) => Code is "AE" or "CS" or "DS" or "IS" or "DA" or "TM" or "DT" or "UI" or "AS"
        ? value.Trim(' ', '\0') : value.TrimEnd(' ', '\0');

    public static DicomVR? Lookup(string code) => All.GetValueOrDefault(code);

    public static readonly DicomVR AE = new("AE", true, false, 0);
    public static readonly DicomVR AS = new("AS", true, false, 0);
    public static readonly DicomVR AT = new("AT", false, false, 4);
    public static readonly DicomVR CS = new("CS", true, false, 0);
    public static readonly DicomVR DA = new("DA", true, false, 0);
    public static readonly DicomVR DS = new("DS", true, false, 0);
    public static readonly DicomVR DT = new("DT", true, false, 0);
    public static readonly DicomVR FD = new("FD", false, false, 8);
    public static readonly DicomVR FL = new("FL", false, false, 4);
    public static readonly DicomVR IS = new("IS", true, false, 0);
    public static readonly DicomVR LO = new("LO", true, false, 0);
    public static readonly DicomVR LT = new("LT", true, false, 0, false);
    public static readonly DicomVR OB = new("OB", false, true, 0);
    public static readonly DicomVR OD = new("OD", false, true, 8);
    public static readonly DicomVR OF = new("OF", false, true, 4);
    public static readonly DicomVR OL = new("OL", false, true, 4);
    public static readonly DicomVR OV = new("OV", false, true, 8);
    public static readonly DicomVR OW = new("OW", false, true, 2);
    public static readonly DicomVR PN = new("PN", true, false, 0);
    public static readonly DicomVR SH = new("SH", true, false, 0);
    public static readonly DicomVR SL = new("SL", false, false, 4);
    public static readonly DicomVR SQ = new("SQ", false, true, 0);
    public static readonly DicomVR SS = new("SS", false, false, 2);
    public static readonly DicomVR ST = new("ST", true, false, 0, false);
    public static readonly DicomVR SV = new("SV", false, true, 8);
    public static readonly DicomVR TM = new("TM", true, false, 0);
    public static readonly DicomVR UC = new("UC", true, true, 0);
    public static readonly DicomVR UI = new("UI", true, false, 0);
    public static readonly DicomVR UL = new("UL", false, false, 4);
    public static readonly DicomVR UN = new("UN", false, true, 0);
    public static readonly DicomVR UR = new("UR", true, true, 0, false);
    public static readonly DicomVR US = new("US", false, false, 2);
    public static readonly DicomVR UT = new("UT", true, true, 0, false);
    public static readonly DicomVR UV = new("UV", false, true, 8);

    public override string ToString() => Code;
}
