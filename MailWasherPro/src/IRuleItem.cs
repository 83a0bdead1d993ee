namespace MailWasherPro
{
    /// <summary>
    /// A rule row in the filter editor: its place in the rule list and the kind of rule it holds.
    /// </summary>
    public interface IRuleItem
    {
        int RulePosition { set; }
        FilterRule.RuleTypes RuleType { get; }
    }
}
