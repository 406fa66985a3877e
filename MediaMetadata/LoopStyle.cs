namespace MediaMetadata
{
    public enum LoopStyle
    {
        /// <summary>
        /// Bounce is negative, so it sits outside the 0 to 2 flag range; Absent follows as 3.
        /// </summary>
        Bounce = -1,
        Normal = 0x00,
        Palindromic = 0x01,
        None = 0x02,
        Absent // none of these flags
    }
}
