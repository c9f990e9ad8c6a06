namespace PridaTix
{
    /// <summary>How the text of a sorting rule is matched (stored as int in the rules XML).</summary>
    public enum TextSearchKind
    {
        FullMatch = 0,
        PartialMatch = 1
    }

    /// <summary>Whether a sorting rule requires the text to be present or absent (stored as int).</summary>
    public enum TextCondition
    {
        Exist = 0,
        NotExist = 1
    }
}
