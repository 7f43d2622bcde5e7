namespace JALRINIX
{
    /// <summary>
    /// Priority of a job; a higher value goes first.
    /// </summary>
    public enum Priority
    {
        /// <summary>
        /// Default is 0, so an unset priority ranks below Normal.
        /// </summary>
        Default = 0,
        Normal = 1
    }
}
