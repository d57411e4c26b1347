/*
 * Mutable page state whose string members start empty rather than null.
 */
namespace Selrilix.Core.Models;

public class BrowserPageInfo
{
    public string Url { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public bool IsLoading { get; set; }
}
