/*
 * Office tool service with IsAvailable and a settable three-string, bool-returning
 * ConfirmEmailCallback.
 */
namespace Selrilix.Core.Services;

public interface IOutlookService : IOfficeToolService
{
    bool IsAvailable();
    Func<string, string, string, Task<bool>>? ConfirmEmailCallback { get; set; }
}
