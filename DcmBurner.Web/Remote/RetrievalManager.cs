using System.Collections.Concurrent;
using System.Threading.Channels;
using DcmBurner.Dicom;
using FellowOakDicom;
using FellowOakDicom.Network;
using FellowOakDicom.Network.Client;

namespace DcmBurner.Web.Remote;

/// <summary>
/// Retrieves studies from remote nodes in the background, one at a time: by C-MOVE to our own AE
/// title (the receiver stores what arrives) or by C-GET (the instances go straight to ImageIngest).
/// </summary>
public sealed class RetrievalManager : IAsyncDisposable
{
    private readonly RemoteNodeStore _nodes;
    private readonly RemoteQuery _query;
    private readonly ImageIngest _ingest;
    private readonly Func<string> _ourAe;
    private readonly ConcurrentDictionary<string, RetrievalJob> _jobs = new();
    private readonly Channel<(RetrievalJob Job, RemoteNode Node)> _queue = Channel.CreateUnbounded<(RetrievalJob, RemoteNode)>();
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _worker;

    public RetrievalManager(RemoteNodeStore nodes, RemoteQuery query, ImageIngest ingest, Func<string> ourAe)
    {
        _nodes = nodes;
        _query = query;
        _ingest = ingest;
        _ourAe = ourAe;
        _worker = Task.Run(RunAsync);
    }

    /// <summary>The newest jobs first.</summary>
    public IReadOnlyList<RetrievalJob> Jobs => _jobs.Values.OrderByDescending(j => j.Created).ToList();

    public RetrievalJob Enqueue(RetrievalRequest request)
    {
        var node = _nodes.Get(request.Node) ?? throw new RemoteException($"Unknown node: {request.Node}");
        if (!node.Enabled)
        {
            throw new RemoteException($"{node.Name} is disabled.");
        }
        // The request's method wins; without one the node's setting applies.
        var method = string.IsNullOrWhiteSpace(request.Method) ? node.Retrieve : request.Method.Trim().ToLowerInvariant();
        if (method is not ("move" or "get"))
        {
            throw new RemoteException("Retrieve must be 'move' or 'get'.");
        }
        var job = new RetrievalJob
        {
            Id = Guid.NewGuid().ToString("N"), Node = node.Name, StudyUid = request.StudyUid,
            Method = method, Expected = request.Expected, Title = request.Title ?? "",
        };
        _jobs[job.Id] = job;
        _queue.Writer.TryWrite((job, node));
        return job;
    }

    public async ValueTask DisposeAsync()
    {
        _queue.Writer.TryComplete();
        _stop.Cancel();
        try { await _worker; } catch (OperationCanceledException) { }
        _stop.Dispose();
    }

    private async Task RunAsync()
    {
        await foreach (var (job, node) in _queue.Reader.ReadAllAsync(_stop.Token))
        {
            job.State = RetrievalState.Running;
            DicomStatus? final = null;
            try
            {
                var client = _query.CreateClient(node);
                if (job.Method == "get")
                {
                    client.OnCStoreRequest = async rq =>
                    {
                        var result = await _ingest.IngestAsync(new DicomFile(rq.Dataset), node.AeTitle, _stop.Token);
                        if (result.Success)
                        {
                            Interlocked.Increment(ref job.Received);
                        }
                        else
                        {
                            Interlocked.Increment(ref job.Failed);
                            job.Message = result.Error ?? "";
                        }
                        return new DicomCStoreResponse(rq, result.Success ? DicomStatus.Success : DicomStatus.ProcessingFailure);
                    };
                    await client.AddRequestAsync(new DicomCGetRequest(job.StudyUid)
                    {
                        OnResponseReceived = (_, r) => { if (r.Status.State != DicomState.Pending) final = r.Status; },
                    });
                }
                else
                {
                    // The peer sends the study to our receiver; its counts are what arrived there.
                    await client.AddRequestAsync(new DicomCMoveRequest(_ourAe(), job.StudyUid)
                    {
                        OnResponseReceived = (_, r) =>
                        {
                            job.Received = r.Completed;
                            job.Failed = r.Failures;
                            if (r.Status.State != DicomState.Pending) final = r.Status;
                        },
                    });
                }
                await client.SendAsync(_stop.Token, DicomClientCancellationMode.ImmediatelyReleaseAssociation);

                job.State = final?.State switch
                {
                    DicomState.Success or DicomState.Warning => RetrievalState.Done,
                    DicomState.Cancel => RetrievalState.Cancelled,
                    _ => RetrievalState.Failed,
                };
                if (final is null)
                {
                    job.Message = "No final response from the node.";
                }
                else if (final.State != DicomState.Success)
                {
                    job.Message = $"{node.Name}: {final}";
                }
            }
            catch (OperationCanceledException) when (_stop.IsCancellationRequested)
            {
                job.State = RetrievalState.Cancelled;
            }
            catch (Exception e)
            {
                job.State = RetrievalState.Failed;
                job.Message = $"{node.Name}: {RemoteQuery.Explain(e)}";
            }
            job.Finished = DateTime.UtcNow;
        }
    }
}
