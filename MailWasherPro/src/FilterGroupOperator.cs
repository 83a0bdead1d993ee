namespace MailWasherPro
{
    /// <summary>
    /// How a filter group or rule joins the next one. Saved by name in the Operator attribute of
    /// the filter XML and read back case-insensitively.
    /// </summary>
    public enum FilterGroupOperator
    {
        None,
        And,
        Or,
        Not,
        Empty
    }
}
