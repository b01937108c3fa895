namespace DcmBurner.Runtime;

/// <summary>
/// A snapshot of the receiver and the web service at run time, for display.
/// </summary>
public sealed record RuntimeStatus(
	bool ReceiverListening,
	string ReceiverAe,
	int ReceiverPort,
	string ReceiverError,
	bool WebRunning,
	string WebUrl,
	int Studies,
	int OpenJobs,
	Core.Licensing.LicenseResult License,
	string PublisherName,
	int? DemoMinutesLeft = null,
	bool AutoMode = false,
	int AutoPending = 0,
	string? AutoMessage = null,
	bool AutoMessageIsError = false,
	string? DatabaseNotice = null,
	string? PublisherNotice = null,
	string? CertificateNotice = null,
	bool Receiving = false);
