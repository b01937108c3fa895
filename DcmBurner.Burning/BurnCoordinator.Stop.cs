using DcmBurner.Core.Publishing;
using DcmBurner.Core.Storage;

namespace DcmBurner.Burning;

public sealed partial class BurnCoordinator
{
    /// <summary>
    /// Takes back prepared discs: each order is withdrawn from its publisher, and the disc's files and
    /// row are deleted. With <paramref name="sessionId"/> only that disc is taken back (the one being
    /// prepared, not in the list yet), otherwise every disc of <paramref name="prepared"/>. A disc its
    /// publisher has already taken stays. Returns how many were taken back.
    /// </summary>
    private int TakeBack(List<PreparedDisc> prepared, string? sessionId)
    {
        List<string> ids = sessionId != null ? [sessionId] : prepared.Select(p => p.SessionId).ToList();
        int count = 0;
        foreach (string id in ids)
        {
            try
            {
                if (!TryWithdraw(id))
                {
                    Log?.Invoke($"[jobs] {id}: the publisher has taken the disc already; it is not taken back");
                    continue;
                }
                DeleteJob(id);
                prepared.RemoveAll(p => p.SessionId == id);
                count++;
                Log?.Invoke($"[jobs] {id}: taken back");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or RimageBridgeException)
            {
                Log?.Invoke($"[jobs] {id}: could not be taken back: {ex.Message}");
            }
        }
        return count;
    }

    /// <summary>
    /// Asks the publisher to stop a job it is working on: Rimage through its bridge, the others through
    /// <see cref="CancelAtPublisher"/> where the program gives one. A job asked once is marked with
    /// <see cref="CancelRequestedMarker"/> and leaves the list when the publisher has let it go.
    /// </summary>
    private RemoveJobResult AskToStop(BurnSessionRow session)
    {
        string id = session.SessionId;
        if (IsStopping(id))
            return new RemoveJobResult(RemoveJobOutcome.StillStopping);

        bool asked;
        try
        {
            asked = _writer.Kind == PublisherKind.Rimage ? Cancel(id) : CancelAtPublisher?.Invoke(id) == true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or RimageBridgeException)
        {
            Log?.Invoke($"[jobs] {id}: the cancel could not be passed on: {ex.Message}");
            asked = false;
        }
        if (!asked)
            return new RemoveJobResult(RemoveJobOutcome.CannotStop);

        Directory.CreateDirectory(StagedFolder(id));
        File.WriteAllText(Path.Combine(StagedFolder(id), CancelRequestedMarker), _clock().ToString("s"));
        _store.SetSessionStatus(id, session.Status, CancelMessage);
        Log?.Invoke($"[jobs] {id}: cancel requested at the publisher");
        return new RemoveJobResult(RemoveJobOutcome.CancelRequested);
    }
}
