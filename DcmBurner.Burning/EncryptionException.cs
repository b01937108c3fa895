namespace DcmBurner.Burning;

/// <summary>Raised for an encryption problem.</summary>
public sealed class EncryptionException(string message, Exception inner = null) : Exception(message, inner);
