/*
 * An options snapshot that can also be changed: UpdateOptionsAsync applies the caller's edits to T
 * and returns an OperationResult.
 */
using JALRINIX;
using Microsoft.Extensions.Options;
using System;
using System.Threading.Tasks;

namespace Microsoft.Extensions.Options
{
    public interface IWritableOptions<out T> : IOptionsSnapshot<T> where T : class, new()
    {
        Task<OperationResult> UpdateOptionsAsync(Action<T> applyChanges);
    }
}
