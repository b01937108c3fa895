using FellowOakDicom;
using FellowOakDicom.Network;

namespace DcmBurner.Dicom;

/// <summary>
/// The DICOM receiver (C-STORE and C-ECHO SCP): every instance sent to it goes to ImageIngest with
/// the sender's AE title as its source.
/// </summary>
public sealed class DicomReceiver : IDisposable, IDicomServiceProvider
{
    private readonly ImageIngest _ingest;
    private readonly DicomReceiverOptions _options;
    private readonly Action<string> _log;
    private readonly DicomServer _server;

    /// <summary>Listens at once; throws when the port cannot be opened.</summary>
    public DicomReceiver(ImageIngest ingest, DicomReceiverOptions options, Action<string> log)
    {
        _ingest = ingest;
        _options = options;
        _log = log;
        _server = new DicomServer(options.Port, this, log);
    }

    public void Dispose() => _server.Dispose();

    DicomRejectReason? IDicomServiceProvider.OnAssociationRequest(DicomAssociation association)
    {
        var called = association.CalledAE.Trim();
        var calling = association.CallingAE.Trim();
        if (_options.RequireCalledAe && called != _options.AeTitle.Trim())
        {
            _log($"Refused {calling} from {association.RemoteHost}: called AE {called} is not {_options.AeTitle}");
            return DicomRejectReason.CalledAENotRecognized;
        }
        if (_options.AllowedCallingAe.Count > 0 && !_options.AllowedCallingAe.Any(a => a.Trim() == calling))
        {
            _log($"Refused {calling} from {association.RemoteHost}: not an allowed sender");
            return DicomRejectReason.CallingAENotRecognized;
        }
        return null;
    }

    async Task<DicomCStoreResponse> IDicomServiceProvider.OnCStoreRequestAsync(DicomAssociation association, DicomCStoreRequest request)
    {
        var result = await _ingest.IngestAsync(new DicomFile(request.Dataset), association.CallingAE.Trim());
        if (!result.Success)
        {
            _log($"C-STORE from {association.CallingAE} not stored: {result.Error}");
        }
        return new DicomCStoreResponse(request, result.Success ? DicomStatus.Success : DicomStatus.ProcessingFailure);
    }
}
