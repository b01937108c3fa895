namespace DcmBurner.Core.Burning;

/// <summary>How the studies of a medium are written to the label.</summary>
public sealed class LabelFormat
{
    /// <summary>0: DD&lt;sep&gt;MM&lt;sep&gt;YYYY, 1: YYYY&lt;sep&gt;MM&lt;sep&gt;DD, 2: MM&lt;sep&gt;DD&lt;sep&gt;YYYY.</summary>
    public int DateFormat { get; init; }

    /// <summary>
    /// Placed between the day, month and year parts in every date layout.
    /// </summary>
    public string DateSeparator { get; init; } = "/";

    /// <summary>Exchange last name and first name on the label.</summary>
    public bool SwapName { get; init; }

    /// <summary>Sort the studies in ascending order.</summary>
    public bool SortAscending { get; init; }

    /// <summary>
    /// Longest description written to the label, 60 characters by default.
    /// </summary>
    public int MaxDescriptionLength { get; init; } = 60;

    /// <summary>Written between the study groups.</summary>
    public string Separator { get; init; } = ",";

    /// <summary>
    /// PoINT CD/DVD labels: studies listed per label (default four; INI key
    /// <c>PointLabelCountStudy</c>).
    /// </summary>
    public int PointLabelCountStudy { get; init; } = 4;

    /// <summary>
    /// PoINT CD/DVD labels: characters per label, used with <see cref="PointLabelCountStudy"/>
    /// (default 700; INI <c>PointLabelCountChar</c>).
    /// </summary>
    public int PointLabelCountChar { get; init; } = 700;

    /// <summary>
    /// PoINT: longest patient/study/series words written to a label (default 30;
    /// INI <c>PointMaxFieldLength</c>).
    /// </summary>
    public int PointMaxFieldLength { get; init; } = 30;

    /// <summary>
    /// PoINT: characters allowed on CD/DVD labels (default Latin alphabet and digits;
    /// INI <c>PointLabelAllowed</c>).
    /// </summary>
    public string PointLabelAllowed { get; init; } = DefaultPointLabelAllowed;

    /// <summary>Default PoINT allowed label characters.</summary>
    public const string DefaultPointLabelAllowed =
        "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789 /:.-_()";
}
