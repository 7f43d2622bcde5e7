/*
 * Declares a single external kind, Content, with int value zero.
 */
namespace JALRINIX.Workflow;

public enum ExternalType : int
{
    Content = 0
}
