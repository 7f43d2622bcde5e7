using JALRINIX.Station.ComponentModel.DataAnnotations;

namespace JALRINIX.Workflow;
/// <summary>
/// 任务状态
/// </summary> 
public enum TaskState
{
    /// <summary>
    /// 备用
    /// </summary>
    [HtmlAttr(Name = "Contextual", Value = "default")]
    Empty = 0,
    /// <summary>
    /// 等待状态
    /// </summary>
    [HtmlAttr(Name = "Contextual", Value = "primary")]
    Pending,
    /// <summary>
    /// 现场操作状态
    /// </summary>
    [HtmlAttr(Name = "Contextual", Value = "warning")]
    Processing,
    /// <summary>
    /// 正常状态
    /// </summary>
    [HtmlAttr(Name = "Contextual", Value = "success")]
    Succeeded,
    /// <summary>
    /// 异常状态
    /// </summary>
    [HtmlAttr(Name = "Contextual", Value = "danger")]
    Failed,
}
