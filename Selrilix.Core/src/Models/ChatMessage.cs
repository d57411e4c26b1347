/*
 * Immutable record pairing a message role with its text content.
 */
namespace Selrilix.Core.Models;

public record ChatMessage(string Role, string Content);
