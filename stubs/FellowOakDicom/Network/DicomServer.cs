// Stand-in for the fo-dicom library (FellowOakDicom), network side: a storage SCP (PS3.4 Annex B)
// and verification SCP (Annex A) that listens on a TCP port and hands each association and each
// received instance to its provider.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace FellowOakDicom.Network;

/// <summary>The peer's request as the provider sees it.</summary>
public sealed record DicomAssociation(string CallingAE, string CalledAE, string RemoteHost);

public interface IDicomServiceProvider
{
    /// <summary>Null accepts the association; a reason rejects it.</summary>
    DicomRejectReason? OnAssociationRequest(DicomAssociation association);

    Task<DicomCStoreResponse> OnCStoreRequestAsync(DicomAssociation association, DicomCStoreRequest request);
}

public sealed class DicomServer : IDisposable
{
    private const string Verification = "1.2.840.10008.1.1", StoragePrefix = "1.2.840.10008.5.1.4.1.1.";

    private readonly TcpListener _listener;
    private readonly IDicomServiceProvider _provider;
    private readonly Action<string>? _log;
    private readonly CancellationTokenSource _stop = new();
    private readonly ConcurrentDictionary<TcpClient, byte> _open = new();

    /// <summary>Listens at once on every address; throws when the port cannot be had.</summary>
    public DicomServer(int port, IDicomServiceProvider provider, Action<string>? log = null)
    {
        _provider = provider;
        _log = log;
        _listener = new TcpListener(IPAddress.Any, port);
        _listener.Start();
        _ = AcceptAsync();
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
        foreach (var tcp in _open.Keys) tcp.Close();
    }

    private async Task AcceptAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient tcp;
            try { tcp = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch (Exception) when (_stop.IsCancellationRequested) { return; }
            catch (SocketException) { continue; }
            _ = ServeAsync(tcp);
        }
    }

    private async Task ServeAsync(TcpClient tcp)
    {
        _open[tcp] = 0;
        var ct = _stop.Token;
        var peer = (IPEndPoint)tcp.Client.RemoteEndPoint!;
        try
        {
            using var _ = tcp;
            var link = new UpperLayer(tcp.GetStream());
            var rq = await link.ReadRequestAsync(ct);
            var association = new DicomAssociation(rq.CallingAe, rq.CalledAe, peer.Address.ToString());
            if (_provider.OnAssociationRequest(association) is { } reason)
            {
                await link.RejectAsync(reason, ct);
                return;
            }
            foreach (var pc in rq.Contexts)
            {
                if (pc.AbstractSyntax != Verification && !pc.AbstractSyntax.StartsWith(StoragePrefix, StringComparison.Ordinal)) continue;
                var ts = pc.TransferSyntaxes.Contains(UpperLayer.ExplicitLE) ? UpperLayer.ExplicitLE
                    : pc.TransferSyntaxes.Contains(UpperLayer.ImplicitLE) ? UpperLayer.ImplicitLE : null;
                pc.Result = ts == null ? (byte)4 : (byte)0;
                pc.Accepted = ts ?? UpperLayer.ImplicitLE;
            }
            await link.AcceptAsync(rq, ct);

            while (await link.ReceiveAsync(ct) is { } m)
            {
                var status = DicomStatus.Success;
                switch (m.Command.Get(DicomCommand.CommandField))
                {
                    case 0x0030: // C-ECHO-RQ
                        break;
                    case 0x0001: // C-STORE-RQ
                        try
                        {
                            var dataset = link.Decode(m) ?? throw new InvalidDataException("C-STORE without a data set");
                            status = (await _provider.OnCStoreRequestAsync(association, new DicomCStoreRequest(dataset))).Status;
                        }
                        catch (Exception e)
                        {
                            _log?.Invoke($"C-STORE from {association.CallingAE} failed: {e.Message}");
                            status = DicomStatus.ProcessingFailure;
                        }
                        break;
                    default:
                        status = DicomStatus.Of(0x0211);
                        break;
                }
                await link.SendAsync(m.ContextId, DicomCommand.ResponseTo(m.Command, status), null, ct);
            }
        }
        catch (Exception e) when (!ct.IsCancellationRequested)
        {
            _log?.Invoke($"Association from {peer} ended: {e.Message}");
        }
        catch (Exception)
        {
        }
        finally
        {
            _open.TryRemove(tcp, out _);
        }
    }
}
