using System;
using System.Collections;

namespace MailWasherPro
{
    /// <summary>
    /// Sorts the grid's Account column by account name, ignoring case; rows without one first.
    /// The grid hands it the two field values.
    /// </summary>
    public class AccountComparer : IComparer
    {
        public int Compare(object x, object y)
        {
            return CompareText(x, y);
        }

        internal static int CompareText(object x, object y)
        {
            return string.Compare(x as string ?? string.Empty, y as string ?? string.Empty, StringComparison.CurrentCultureIgnoreCase);
        }
    }

    /// <summary>
    /// Sorts the grid's Status column by its text (a list or filter match, "Good", "Spam"),
    /// ignoring case; rows without a status first.
    /// </summary>
    public class StatusComparer : IComparer
    {
        public int Compare(object x, object y)
        {
            return AccountComparer.CompareText(x, y);
        }
    }
}
