namespace JALRINIX.Workflow.Tasks;

/// <summary>
/// Serialize is zero, so a default or unset command serializes.
/// </summary>
public enum JsonConvertCommand : int
{
    /// <summary>
    /// 序列化
    /// </summary>
    Serialize = 0,
    /// <summary>
    /// 反序列化
    /// </summary>
    Deserialize
}
