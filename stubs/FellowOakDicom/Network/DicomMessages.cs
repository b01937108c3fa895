// Stand-in for the fo-dicom library (FellowOakDicom), network side: the DIMSE requests and
// responses the program sends and receives (PS3.7 chapter 9, query/retrieve of PS3.4 Annex C).
namespace FellowOakDicom.Network;

public enum DicomQueryRetrieveLevel { Study }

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
    public DicomCFindRequest(DicomQueryRetrieveLevel level) => RequestDataset = QueryRetrieve.Identifier(level);

    public DicomDataset Dataset => RequestDataset!;
    internal override string SopClassUid => QueryRetrieve.StudyRoot + ".1";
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
        RequestDataset = QueryRetrieve.Study(studyInstanceUid);
    }

    internal override string SopClassUid => QueryRetrieve.StudyRoot + ".2";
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
    public DicomCGetRequest(string studyInstanceUid) => RequestDataset = QueryRetrieve.Study(studyInstanceUid);

    internal override string SopClassUid => QueryRetrieve.StudyRoot + ".3";
    internal override ushort CommandField => 0x0010;
}

/// <summary>The progress of the sub-operations of a C-MOVE or C-GET.</summary>
public abstract class DicomRetrieveResponse : DicomResponse
{
    public int Completed { get; private set; }
    public int Failures { get; private set; }

    internal override void Read(DicomCommand command, DicomDataset? dataset)
    {
        base.Read(command, dataset);
        Completed = command.Get(DicomCommand.Completed);
        Failures = command.Get(DicomCommand.Failed);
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
    /// <summary>Study Root Query/Retrieve Information Model; ".1" FIND, ".2" MOVE, ".3" GET.</summary>
    public const string StudyRoot = "1.2.840.10008.5.1.4.1.2.2";

    public static DicomDataset Identifier(DicomQueryRetrieveLevel level) =>
        new DicomDataset().AddOrUpdate(DicomTag.QueryRetrieveLevel, level.ToString().ToUpperInvariant());

    /// <summary>The identifier of one study, for a C-MOVE or C-GET.</summary>
    public static DicomDataset Study(string studyInstanceUid) =>
        Identifier(DicomQueryRetrieveLevel.Study).AddOrUpdate(DicomTag.StudyInstanceUID, studyInstanceUid);
}
