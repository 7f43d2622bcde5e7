using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace HDStation2
{
    /// <summary>
    /// The check of a clip (PostId) at a step of the approval workflow.
    /// </summary>
    public class NodeWorkCheck
    {
        [Key]
        public long Id { get; set; }
        /// <summary>
        /// PostId is a bare value with no foreign key or navigation property.
        /// </summary>
        public long PostId { get; set; }
        public int NodeWorkId { get; set; }
        [ForeignKey(nameof(NodeWorkId))]
        public virtual NodeWork NodeWork { get; set; }
        public int? CheckStatus { get; set; }
        public string Comment { get; set; }
        public DateTime? CheckDate { get; set; }
        /// <summary>
        /// Null leaves the check with no Checker.
        /// </summary>
        public int? CheckerId { get; set; }
        [ForeignKey(nameof(CheckerId))]
        public virtual Checker Checker { get; set; }
    }
}
