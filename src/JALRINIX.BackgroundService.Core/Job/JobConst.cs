namespace JALRINIX.BackgroundService
{
    /// <summary>
    /// Job constant data
    /// </summary>
    public static class JobConst
    {
        /// <summary>
        /// 可恢复执行
        /// </summary>
        public const string PARAM_RESUMABLE = "Resumable";
        /// <summary>
        /// 作业执行编号
        /// </summary>
        public const string PARAM_CURRENT_TASK_ID = "CurrentTaskId";
        /// <summary>
        /// runtime job data for execute job with parameters
        /// </summary>
        public const string PARAM_RUNTIME_PARAMS = "RuntimeParameters";
        /// <summary>
        /// job parameters for printing
        /// </summary>
        public const string PARAM_PARAMS_PRINTING = "ParamsPrinting";
        /// <summary>
        /// 超时时间
        /// </summary>
        public const string PARAM_JOB_TIMEOUT = "JobTimeout";
    }
}
