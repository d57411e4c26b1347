/*
 * Eight request categories; General is first, so it is the default value.
 */
namespace Selrilix.Core.Models;

public enum RequestCategory
{
    General,
    Code,
    Office,
    Web,
    System,
    Creative,
    Analysis,
    Translation
}
