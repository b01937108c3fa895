// Stand-in for the fo-dicom library (FellowOakDicom), network side: the SCU that opens one
// association, sends the queued requests (C-ECHO, C-FIND, C-MOVE, C-GET with its C-STORE
// sub-operations) and releases it (PS3.7, PS3.8).
using System.Net.Security;
using System.Net.Sockets;

namespace FellowOakDicom.Network.Client;

public enum DicomClientCancellationMode { ImmediatelyReleaseAssociation }

public sealed class DicomServiceOptions
{
    /// <summary>Accepted for the callers; the stand-in logs no data sets.</summary>
    public bool LogDimseDatasets { get; set; }
}

public sealed class DicomClientOptions
{
    public int AssociationRequestTimeoutInMs { get; set; } = 5_000;
    public int AssociationReleaseTimeoutInMs { get; set; } = 10_000;
    public int AssociationLingerTimeoutInMs { get; set; } = 50;
}

public interface IDicomClient
{
    DicomServiceOptions ServiceOptions { get; }
    DicomClientOptions ClientOptions { get; }
    /// <summary>Receives the instances a C-GET sends back.</summary>
    Func<DicomCStoreRequest, Task<DicomCStoreResponse>>? OnCStoreRequest { get; set; }
    Task AddRequestAsync(DicomRequest request);
    Task SendAsync(CancellationToken cancellationToken = default,
        DicomClientCancellationMode cancellationMode = DicomClientCancellationMode.ImmediatelyReleaseAssociation);
}

public static class DicomClientFactory
{
    public static IDicomClient Create(string host, int port, bool useTls, string callingAe, string calledAe) =>
        new DicomClient(host, port, useTls, callingAe, calledAe);
}

internal sealed class DicomClient(string host, int port, bool useTls, string callingAe, string calledAe) : IDicomClient
{
    /// <summary>Storage SOP classes (PS3.4 Annex B) offered in the SCP role when a C-GET is queued.</summary>
    private static readonly string[] Storage = ("1 1.1 1.1.1 1.2 1.2.1 1.3 1.3.1 2 2.1 3.1 4 4.1 6.1 7 7.1 7.2 7.3 7.4 "
        + "11.1 12.1 12.2 13.1.3 20 66 77.1.1 77.1.1.1 77.1.2 77.1.4 77.1.4.1 77.1.5.1 77.1.6 88.11 88.22 88.33 "
        + "88.59 104.1 128 130 481.1 481.2 481.3 481.5").Split(' ').Select(s => "1.2.840.10008.5.1.4.1.1." + s).ToArray();

    private readonly Queue<DicomRequest> _queue = new();
    private ushort _messageId;

    public DicomServiceOptions ServiceOptions { get; } = new();
    public DicomClientOptions ClientOptions { get; } = new();
    public Func<DicomCStoreRequest, Task<DicomCStoreResponse>>? OnCStoreRequest { get; set; }

    public Task AddRequestAsync(DicomRequest request)
    {
        lock (_queue) _queue.Enqueue(request);
        return Task.CompletedTask;
    }

    public async Task SendAsync(CancellationToken cancellationToken = default,
        DicomClientCancellationMode cancellationMode = DicomClientCancellationMode.ImmediatelyReleaseAssociation)
    {
        List<DicomRequest> pending;
        lock (_queue) pending = _queue.ToList();
        if (pending.Count == 0) return;

        var contexts = new List<PresentationContext>();
        void Offer(string sop, bool scpRole)
        {
            if (contexts.All(c => c.AbstractSyntax != sop))
                contexts.Add(new PresentationContext
                {
                    Id = (byte)(2 * contexts.Count + 1), AbstractSyntax = sop, ScpRole = scpRole,
                    TransferSyntaxes = [UpperLayer.ExplicitLE, UpperLayer.ImplicitLE],
                });
        }
        foreach (var r in pending) Offer(r.SopClassUid, false);
        if (pending.OfType<DicomCGetRequest>().Any())
            foreach (var sop in Storage) Offer(sop, true);

        using var tcp = new TcpClient();
        await tcp.ConnectAsync(host, port, cancellationToken);
        Stream stream = tcp.GetStream();
        if (useTls)
        {
            var ssl = new SslStream(stream);
            await ssl.AuthenticateAsClientAsync(host);
            stream = ssl;
        }
        await using var _ = stream;
        var link = new UpperLayer(stream);
        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
            timeout.CancelAfter(ClientOptions.AssociationRequestTimeoutInMs);
            await link.RequestAsync(callingAe, calledAe, contexts, timeout.Token);
        }

        try
        {
            while (true)
            {
                DicomRequest? next;
                lock (_queue) _queue.TryDequeue(out next);
                if (next == null)
                {
                    await Task.Delay(ClientOptions.AssociationLingerTimeoutInMs, cancellationToken);
                    lock (_queue) if (_queue.Count == 0) break;
                    continue;
                }
                await RunAsync(link, next, cancellationToken);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            await ReleaseAsync(link);
            throw;
        }
        catch (DicomAssociationAbortedException)
        {
            throw;
        }
        catch (Exception)
        {
            await link.AbortAsync();
            throw;
        }
        await ReleaseAsync(link);
    }

    private async Task ReleaseAsync(UpperLayer link)
    {
        using var timeout = new CancellationTokenSource(ClientOptions.AssociationReleaseTimeoutInMs);
        try { await link.ReleaseAsync(timeout.Token); }
        catch (Exception e) when (e is OperationCanceledException or IOException) { }
    }

    private async Task RunAsync(UpperLayer link, DicomRequest request, CancellationToken ct)
    {
        var pc = link.Contexts.FirstOrDefault(c => c.AbstractSyntax == request.SopClassUid && c.Result == 0)
            ?? throw new InvalidOperationException($"The peer did not accept the SOP class {request.SopClassUid}.");
        var command = new DicomCommand();
        var id = ++_messageId;
        command.Set(DicomCommand.CommandField, request.CommandField);
        command.Set(DicomCommand.MessageId, id);
        command.Set(DicomCommand.AffectedSopClass, request.SopClassUid, true);
        request.Fill(command);
        await link.SendAsync(pc.Id, command, request.RequestDataset, ct);

        while (await link.ReceiveAsync(ct) is { } m)
        {
            var field = m.Command.Get(DicomCommand.CommandField);
            if (field == 0x0001) // C-STORE-RQ, a sub-operation of a C-GET
            {
                var status = DicomStatus.ProcessingFailure;
                if (OnCStoreRequest != null && link.Decode(m) is { } dataset)
                    status = (await OnCStoreRequest(new DicomCStoreRequest(dataset))).Status;
                await link.SendAsync(m.ContextId, DicomCommand.ResponseTo(m.Command, status), null, ct);
                continue;
            }
            if ((field & 0x8000) == 0 || m.Command.Get(DicomCommand.RespondedTo) != id) continue;
            request.Respond(m.Command, link.Decode(m));
            if (DicomStatus.Of(m.Command.Get(DicomCommand.Status)).State != DicomState.Pending) return;
        }
        throw new IOException("The peer released the association before the final response.");
    }
}
