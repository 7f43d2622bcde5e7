using System;

namespace JALRINIX.Station.Jobs
{
    /// <summary>
    /// 作业模版参数
    /// </summary>
    public class JobTemplateParameter
    {
        /// <summary>
        /// 作业模版Id
        /// </summary>
        [System.ComponentModel.DataAnnotations.Key]
        public Guid JobTemplateId { get; set; }

        /// <summary>
        /// 参数Id
        /// </summary>
        [System.ComponentModel.DataAnnotations.Key]
        public Guid ParameterId { get; set; }

        /// <summary>
        /// 参数的值
        /// </summary>
        public byte[] Value { get; set; }
    }
}
