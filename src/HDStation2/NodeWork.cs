using System.ComponentModel.DataAnnotations;

namespace HDStation2
{
    /// <summary>
    /// A step of the approval workflow, and the check states that mean waiting, doing, done and error.
    /// </summary>
    public class NodeWork
    {
        [Key]
        public int Id { get; set; }
        public string NodeKey { get; set; }
        public string NodeWorkName { get; set; }
        /// <summary>
        /// Each holds the CheckStatus code for that state at this step, or null where none is set.
        /// </summary>
        public int? ConditionsWait { get; set; }
        public int? ConditionsDoing { get; set; }
        public int? ConditionsDone { get; set; }
        public int? ConditionsError { get; set; }
    }
}
