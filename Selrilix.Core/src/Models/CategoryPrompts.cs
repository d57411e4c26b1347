/*
 * Maps a request category to a short system-prompt string that specializes the agent. Once
 * Initialize has stored a localization service, GetCategoryPrompt reads the text from it by key;
 * before that, it returns fixed English strings. The stored service is static, so all callers
 * share it and the last Initialize call wins.
 */
using Selrilix.Core.Services;

namespace Selrilix.Core.Models;

/// <summary>
/// Provides category-specific system prompts for specializing the agent
/// in different areas of expertise.
/// </summary>
public static class CategoryPrompts
{
    /// <summary>
    /// Stays null until Initialize runs, and this null check alone decides between localized and
    /// fallback text.
    /// </summary>
    private static ILocalizationService? _loc;

    public static void Initialize(ILocalizationService localizationService)
    {
        _loc = localizationService;
    }

    /// <summary>
    /// A category outside the seven listed yields an empty string on both paths rather than
    /// throwing.
    /// </summary>
    public static string GetCategoryPrompt(RequestCategory category) => _loc != null
        ? category switch
        {
            RequestCategory.Code => _loc.Get("S.Category.Code"),
            RequestCategory.Office => _loc.Get("S.Category.Office"),
            RequestCategory.Web => _loc.Get("S.Category.Web"),
            RequestCategory.System => _loc.Get("S.Category.System"),
            RequestCategory.Creative => _loc.Get("S.Category.Creative"),
            RequestCategory.Analysis => _loc.Get("S.Category.Analysis"),
            RequestCategory.Translation => _loc.Get("S.Category.Translation"),
            _ => "",
        }
        : GetFallbackPrompt(category);

    private static string GetFallbackPrompt(RequestCategory category) => category switch
    {
        RequestCategory.Code => "You specialize in programming. Write clean, commented code.",
        RequestCategory.Office => "You specialize in working with Office. Use Excel/Word/Outlook/PPT tools.",
        RequestCategory.Web => "You specialize in web searching. Use web_* tools.",
        RequestCategory.System => "You specialize in system management. Use sys_* tools.",
        RequestCategory.Creative => "You specialize in creative writing. Write fluently and creatively.",
        RequestCategory.Analysis => "You specialize in data analysis. Be precise, use numbers.",
        RequestCategory.Translation => "You specialize in translations. Preserve tone and context.",
        _ => "",
    };
}
