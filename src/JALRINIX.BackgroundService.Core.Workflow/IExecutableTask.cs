/*
 * Extends a task with a cancellable stop operation.
 */
using System.Threading.Tasks;
using System.Threading;

namespace JALRINIX.Workflow
{
    public interface IExecutableTask:ITask
    {
        Task StopAsync(CancellationToken cancellationToken);
    }
}
