// Stand-in for the fo-dicom library (FellowOakDicom), network side: the DIMSE requests and
// responses the program sends and receives (PS3.7 chapter 9, query/retrieve of PS3.4 Annex C).
namespace FellowOakDicom.Network;

public enum DicomQueryRetrieveLevel { Patient, Study, Series, Image }

public abstract class DicomRequest
{
    internal abstract string SopClassUid { get; }
    internal abstract ushort CommandField { get; }
    internal DicomDataset? RequestDataset { get; init; }
    internal virtual void Fill(DicomCommand command) => command.Set(DicomCommand.Priority, 0);
    internal abstract void Respond(DicomCommand command, DicomDataset? dataset);
}

public abstract class DicomRequest<TRequest, TResponse> : DicomRequest
    where TRequest : DicomRequest where TResponse : DicomResponse, new()
{
    public Action<TRequest, TResponse>? OnResponseReceived { get; set; }

    internal override void Respond(DicomCommand command, DicomDataset? dataset)
    {
        var response = new TResponse();
        response.Read(command, dataset);
        OnResponseReceived?.Invoke((TRequest)(object)this, response);
    }
}

public abstract class DicomResponse
{
    public DicomStatus Status { get; private protected set; } = DicomStatus.Success;
    public DicomDataset? Dataset { get; private set; }

    internal virtual void Read(DicomCommand command, DicomDataset? dataset)
    {
        Status = DicomStatus.Of(command.Get(DicomCommand.Status));
        Dataset = dataset;
    }
}

public sealed class DicomCEchoRequest : DicomRequest<DicomCEchoRequest, DicomCEchoResponse>
{
    internal override string SopClassUid => "1.2.840.10008.1.1";
    internal override ushort CommandField => 0x0030;
    internal override void Fill(DicomCommand command) { }
}

public sealed class DicomCEchoResponse : DicomResponse;

public sealed class DicomCFindRequest : DicomRequest<DicomCFindRequest, DicomCFindResponse>
{
    private readonly DicomQueryRetrieveLevel _level;

    public DicomCFindRequest(DicomQueryRetrieveLevel level)
    {
        _level = level;
        RequestDataset = QueryRetrieve.Identifier(level);
    }

    public DicomDataset Dataset => RequestDataset!;
    internal override string SopClassUid => QueryRetrieve.Model(_level) + ".1";
    internal override ushort CommandField => 0x0020;
}

public sealed class DicomCFindResponse : DicomResponse;

/// <summary>A study-level C-MOVE: the peer sends the study to the destination AE.</summary>
public sealed class DicomCMoveRequest : DicomRequest<DicomCMoveRequest, DicomCMoveResponse>
{
    private readonly string _destination;

    public DicomCMoveRequest(string destinationAe, string studyInstanceUid)
    {
        _destination = destinationAe;
        RequestDataset = QueryRetrieve.Identifier(DicomQueryRetrieveLevel.Study);
        RequestDataset.AddOrUpdate(DicomTag.StudyInstanceUID, studyInstanceUid);
    }

    internal override string SopClassUid => QueryRetrieve.Model(DicomQueryRetrieveLevel.Study) + ".2";
    internal override ushort CommandField => 0x0021;

    internal override void Fill(DicomCommand command)
    {
        base.Fill(command);
        command.Set(DicomCommand.MoveDestination, _destination);
    }
}

/// <summary>A study-level C-GET: the peer sends the study back as C-STORE sub-operations on the
/// same association, which the client hands to its OnCStoreRequest.</summary>
public sealed class DicomCGetRequest : DicomRequest<DicomCGetRequest, DicomCGetResponse>
{
    public DicomCGetRequest(string studyInstanceUid)
    {
        RequestDataset = QueryRetrieve.Identifier(DicomQueryRetrieveLevel.Study);
        RequestDataset.AddOrUpdate(DicomTag.StudyInstanceUID, studyInstanceUid);
    }

    internal override string SopClassUid => QueryRetrieve.Model(DicomQueryRetrieveLevel.Study) + ".3";
    internal override ushort CommandField => 0x0010;
}

/// <summary>The progress of the sub-operations of a C-MOVE or C-GET.</summary>
public abstract class DicomRetrieveResponse : DicomResponse
{
    public int Remaining { get; private set; }
    public int Completed { get; private set; }
    public int Failures { get; private set; }
    public int Warnings { get; private set; }

    internal override void Read(DicomCommand command, DicomDataset? dataset)
    {
        base.Read(command, dataset);
        Remaining = command.Get(DicomCommand.Remaining);
        Completed = command.Get(DicomCommand.Completed);
        Failures = command.Get(DicomCommand.Failed);
        Warnings = command.Get(DicomCommand.Warning);
    }
}

public sealed class DicomCMoveResponse : DicomRetrieveResponse;

public sealed class DicomCGetResponse : DicomRetrieveResponse;

/// <summary>An instance received by C-STORE (by the server, or as a C-GET sub-operation).</summary>
public sealed class DicomCStoreRequest
{
    internal DicomCStoreRequest(DicomDataset dataset) => Dataset = dataset;

    public DicomDataset Dataset { get; }
}

public sealed class DicomCStoreResponse : DicomResponse
{
    public DicomCStoreResponse(DicomCStoreRequest request, DicomStatus status) => Status = status;
}

internal static class QueryRetrieve
{
    /// <summary>Patient Root or Study Root Query/Retrieve Information Model; ".1" FIND, ".2" MOVE, ".3" GET.</summary>
    public static string Model(DicomQueryRetrieveLevel level) =>
        level == DicomQueryRetrieveLevel.Patient ? "1.2.840.10008.5.1.4.1.2.1" : "1.2.840.10008.5.1.4.1.2.2";

    public static DicomDataset Identifier(DicomQueryRetrieveLevel level)
    {
        var d = new DicomDataset();
        d.AddOrUpdate(DicomTag.QueryRetrieveLevel, level.ToString().ToUpperInvariant());
        return d;
    }
}
