/*
 * Talks to remote DICOM nodes for the maintenance page by sending C-ECHO and study-level C-FIND
 * through a fo-dicom client. Each operation builds a fresh client with CreateClient and queues one
 * request. It then sends it under a token that links the caller's token to a deadline from Linked.
 * Any transport failure is rethrown as a RemoteException whose text comes from Explain.
 * FindStudiesAsync builds its query with BuildStudyQuery, gathers pending responses through a
 * callback into a capped list, and maps each dataset with ToRemoteStudy.
 */
using System.Collections.Immutable;
using FellowOakDicom;
using FellowOakDicom.Imaging;
using FellowOakDicom.Network;
using FellowOakDicom.Network.Client;

namespace DcmBurner.Web.Remote;

/// <summary>A remote node operation failed for a reason fit to show to an operator.</summary>
public sealed class RemoteException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>The remote side of the maintenance page: C-ECHO and C-FIND through our outbound SCU.</summary>
public sealed class RemoteQuery(Func<string> callingAeTitle, TimeSpan? timeout = null)
{
    /// <summary>
    /// Defaults to 30 seconds. It is used both as the association-request timeout and, multiplied
    /// by four in Linked, as the overall deadline.
    /// </summary>
    private readonly TimeSpan _timeout = timeout ?? TimeSpan.FromSeconds(30);

    /// <summary>Creates a client for the node, presenting our calling AE title.</summary>
    public IDicomClient CreateClient(RemoteNode node)
    {
        // The calling AE title delegate runs on every client creation, so a changed setting takes
        // effect on the next operation.
        var client = DicomClientFactory.Create(node.Host, node.Port, node.UseTls, callingAeTitle(), node.AeTitle);
        client.ServiceOptions.LogDimseDatasets = false;
        client.ClientOptions.AssociationRequestTimeoutInMs = (int)_timeout.TotalMilliseconds;
        client.ClientOptions.AssociationReleaseTimeoutInMs = 5_000;
        client.ClientOptions.AssociationLingerTimeoutInMs = 50;
        return client;
    }

    /// <summary>C-ECHO.</summary>
    public async Task<bool> EchoAsync(RemoteNode node, CancellationToken ct = default)
    {
        // Set by the response callback while SendAsync runs. It stays false if no response arrives
        // or the status is anything but Success.
        var ok = false;
        var client = CreateClient(node);
        await client.AddRequestAsync(new DicomCEchoRequest
        {
            OnResponseReceived = (_, r) => ok = r.Status == DicomStatus.Success,
        });
        // The linked source owns a timer, so it is disposed in the finally block whether the send
        // succeeds or throws.
        var token = Linked(ct, out var cts);
        try
        {
            await client.SendAsync(token, DicomClientCancellationMode.ImmediatelyReleaseAssociation);
        }
        catch (Exception e)
        {
            // Every send failure, including cancellation, surfaces as a RemoteException prefixed
            // with the node name.
            throw new RemoteException($"{node.Name}: {Explain(e)}", e);
        }
        finally
        {
            cts.Dispose();
        }
        return ok;
    }

    /// <summary>C-FIND at study level, capped at the requested maximum.</summary>
    public async Task<RemoteFindResult> FindStudiesAsync(RemoteNode node, RemoteCriteria search, CancellationToken ct = default)
    {
        var request = BuildStudyQuery(search);
        var found = new List<RemoteStudy>();
        var truncated = false;
        // Keeps the cap between 1 and 5000. A requested 0 becomes 1, and 10000 becomes 5000.
        var max = Math.Clamp(search.Max, 1, 5000);
        DicomStatus? finalStatus = null;
        request.OnResponseReceived = (_, response) =>
        {
            // Only a non-pending response carries the final status; pending ones carry matches.
            if (response.Status.State != DicomState.Pending)
            {
                finalStatus = response.Status;
            }
            if (response.Status.State != DicomState.Pending || response.Dataset is null)
            {
                return;
            }
            // Extra matches beyond the cap are dropped, but the association still runs to its end.
            // With max 2 and three matches, two are kept and truncated is true. With exactly two
            // matches, truncated stays false.
            if (found.Count >= max)
            {
                truncated = true;
                return;
            }
            found.Add(ToRemoteStudy(response.Dataset));
        };

        var client = CreateClient(node);
        await client.AddRequestAsync(request);
        var token = Linked(ct, out var cts);
        try
        {
            await client.SendAsync(token, DicomClientCancellationMode.ImmediatelyReleaseAssociation);
        }
        catch (Exception e)
        {
            throw new RemoteException($"{node.Name}: {Explain(e)}", e);
        }
        finally
        {
            cts.Dispose();
        }

        // A non-success final status is a real failure, not an empty result.
        if (finalStatus is { } status && status != DicomStatus.Success)
        {
            // If the peer never sent a final status, the collected matches are returned without
            // error.
            throw new RemoteException($"{node.Name}: the query failed ({status}).");
        }
        return new RemoteFindResult(found, truncated);
    }

    /// <summary>Builds a study-level C-FIND. Names and descriptions match as substrings unless they
    /// carry their own wildcards; IDs pass through trimmed; the two dates form a range. Empty tags
    /// are left in so the peer answers with them too — that is what gives the result list its
    /// patient columns.</summary>
    public static DicomCFindRequest BuildStudyQuery(RemoteCriteria search)
    {
        var request = new DicomCFindRequest(DicomQueryRetrieveLevel.Study);
        var d = request.Dataset;
        // ISO_IR 192 declares UTF-8, so non-ASCII names can be sent and matched.
        d.AddOrUpdate(DicomTag.SpecificCharacterSet, "ISO_IR 192");

        d.AddOrUpdate(DicomTag.PatientName, Contains(search.PatientName));
        d.AddOrUpdate(DicomTag.PatientID, Wild(search.PatientId));
        d.AddOrUpdate(DicomTag.AccessionNumber, Wild(search.AccessionNumber));
        d.AddOrUpdate(DicomTag.StudyID, Wild(search.StudyId));
        d.AddOrUpdate(DicomTag.StudyDescription, Contains(search.Description));
        d.AddOrUpdate(DicomTag.ReferringPhysicianName, Contains(search.ReferringPhysician));
        // The modality is matched as given, with no wildcards added.
        d.AddOrUpdate(DicomTag.ModalitiesInStudy, (search.Modality ?? "").Trim());
        d.AddOrUpdate(DicomTag.StudyDate, DateRange(search.DateFrom, search.DateTo));

        d.AddOrUpdate(DicomTag.StudyInstanceUID, ""); // return the identifier
        d.AddOrUpdate(DicomTag.StudyTime, "");
        d.AddOrUpdate(DicomTag.PatientBirthDate, "");
        d.AddOrUpdate(DicomTag.PatientSex, "");
        d.AddOrUpdate(DicomTag.NumberOfStudyRelatedSeries, "");
        d.AddOrUpdate(DicomTag.NumberOfStudyRelatedInstances, "");
        return request;
    }

    private static string Wild(string? v) =>
        (v ?? "").Trim();

    private static string Contains(string? v)
    {
        var text = (v ?? "").Trim();
        // " smith " becomes "*smith*", "sm?th" is left alone, and empty stays empty, which C-FIND
        // treats as matching everything.
        return text.Length == 0 || text.Contains('*') || text.Contains('?') ? text : "*" + text + "*";
    }

    private static string DateRange(string? from, string? to)
    {
        from = (from ?? "").Trim();
        to = (to ?? "").Trim();
        if (from.Length == 0 && to.Length == 0)
        {
            return "";
        }
        // Equal bounds give a single date. A missing bound leaves an open range such as "from-" or
        // "-to".
        return from == to ? from : from + "-" + to;
    }

    private static RemoteStudy ToRemoteStudy(DicomDataset d)
    {
        // Missing or empty tags give "". Multi-valued tags are trimmed per value and joined with
        // backslashes.
        string S(DicomTag t) => d.TryGetValues<string>(t, out var v) && v is { Length: > 0 }
            ? string.Join("\\", v.Select(x => x.Trim()))
            : "";
        // Counts that are absent or not numeric become null rather than zero.
        int? I(DicomTag t) => int.TryParse(S(t), out var n) ? n : null;

        return new RemoteStudy(
            S(DicomTag.StudyInstanceUID),
            S(DicomTag.PatientID),
            S(DicomTag.PatientName),
            S(DicomTag.PatientBirthDate),
            S(DicomTag.PatientSex),
            S(DicomTag.StudyID),
            S(DicomTag.StudyDate),
            S(DicomTag.StudyTime),
            S(DicomTag.StudyDescription),
            S(DicomTag.AccessionNumber),
            S(DicomTag.ReferringPhysicianName),
            S(DicomTag.ModalitiesInStudy),
            I(DicomTag.NumberOfStudyRelatedSeries),
            I(DicomTag.NumberOfStudyRelatedInstances));
    }

    /// <summary>Links the caller's token with a deadline of four times the outbound timeout.</summary>
    internal CancellationToken Linked(CancellationToken ct, out CancellationTokenSource cts)
    {
        cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // With the default 30-second timeout, the deadline is 120 seconds after the call starts.
        cts.CancelAfter(_timeout * 4);
        return cts.Token;
    }

    /// <summary>Turns a transport failure into the sentence an operator can act on.</summary>
    internal static string Explain(Exception e)
    {
        var inner = e;
        // The innermost exception is used, because fo-dicom failures often arrive wrapped.
        while (inner.InnerException is not null)
        {
            inner = inner.InnerException;
        }
        // An OperationCanceledException reads as "timed out" even when the caller's own token
        // caused it.
        return inner switch
        {
            DicomAssociationRejectedException rj => $"association rejected ({rj.RejectReason}); check the AE titles",
            DicomAssociationAbortedException ab => $"association aborted ({ab.AbortReason})",
            System.Net.Sockets.SocketException s => $"cannot connect ({s.SocketErrorCode})",
            OperationCanceledException => "timed out",
            _ => inner.Message,
        };
    }
}
