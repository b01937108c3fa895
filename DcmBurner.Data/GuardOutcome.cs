namespace DcmBurner.Data;

/// <summary>Исход восстановления рабочей базы при запуске.</summary>
public enum GuardOutcome
{
    /// <summary>База цела, открыта обычным образом.</summary>
    Fine,

    /// <summary>База была повреждена, работа продолжена из резервной копии.</summary>
    Restored,

    /// <summary>База повреждена, резервной копии нет — начали с чистого листа.</summary>
    StartedEmpty
}
