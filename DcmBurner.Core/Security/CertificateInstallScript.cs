namespace DcmBurner.Core.Security;

/// <summary>
/// The script that puts the certificate of the page into the list of trusted authorities — that is
/// how the green lock comes back in the browsers.
///
/// The script never contains a secret nor any service key: only the name of the certificate file.
/// </summary>
public static class CertificateInstallScript
{
    /// <summary>The characters a certificate name may not contain.</summary>
    private static readonly char[] Unsafe = "%^&!<>|\"()".ToCharArray();

    public const string FileName = "Install-DCMburner-certificate.bat";

    /// <summary>
    /// A certificate name is taken literally into the generated script, so it may only take letters,
    /// digits and a handful of harmless symbols.
    /// </summary>
    public static bool IsUsableName(string certificateFileName) =>
        certificateFileName.Length > 0
        && certificateFileName.IndexOfAny(Unsafe) < 0
        && certificateFileName.All(c => c is >= ' ' and <= '~');

    public static string Build(string certificateFileName)
    {
        // This check is done before any text is built, because the name goes into the batch lines
        // without any quoting or escaping.
        if (!IsUsableName(certificateFileName))
        {
            throw new ArgumentException(
                "Use a file name with letters, digits and simple symbols only.", nameof(certificateFileName));
        }

        var lines = new[]
        {
            "@echo off",
            "setlocal",
            "title DCMburner - install the certificate",
            "rem Makes the certificate of DCMburner a trusted authority for all users of this computer.",

            // certutil on a certificate store needs elevated rights. Ask for them, so that the
            // operator does not have to know that a certificate store is involved.
            "net session >nul 2>&1",
            "if %errorlevel% neq 0 (",
            "  echo Administrator rights are needed. Choose \"Yes\" in the window that opens.",
            "  powershell -NoProfile -ExecutionPolicy Bypass -Command \"Start-Process -FilePath '%~f0' -Verb RunAs\"",
            "  exit /b",
            ")",

            "set \"CERT=%~dp0" + certificateFileName + "\"",
            "if not exist \"%CERT%\" (",
            "  echo The certificate file was not found: %CERT%",
            "  echo Keep the file " + certificateFileName + " in the same folder as this file.",
            "  pause",
            "  exit /b 1",
            ")",

            "certutil -addstore -f Root \"%CERT%\"",
            "if %errorlevel% neq 0 (",
            "  echo.",
            "  echo The certificate could not be installed.",
            "  pause",
            "  exit /b 1",
            ")",

            "echo.",
            "echo The certificate is installed. Close the browser completely and open it again.",
            "pause"
        };

        // Batch files expect CRLF line ends, and a trailing line break makes sure the last command
        // is run.
        return string.Join("\r\n", lines) + "\r\n";
    }
}
