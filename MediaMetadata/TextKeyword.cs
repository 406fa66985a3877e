namespace MediaMetadata
{
    /// <summary>
    /// Values are used as indexes from zero, and names are written into files by ToString, so
    /// renaming changes the stored keyword.
    /// </summary>
    public enum TextKeyword
    {
        // must start at zero!
        //
        /// <summary>Keyword from the PNG image file standard</summary>
        Title,
        Author,
        Description,
        Copyright,
        Creation_Time,
        Software,
        Disclaimer,
        Warning,
        Source,
        Comment // GPS data
    }
}
