namespace JALRINIX.Station.Contents
{
    /// <summary>
    /// A censor's check of a content at a step of the approval workflow, with the step's key.
    /// </summary>
    public class CensoredNodeKeyInfo : CensoredInfo
    {
        /// <summary>
        /// The step's key; everything else comes from CensoredInfo.
        /// </summary>
        public string Key { get; set; }
    }
}
