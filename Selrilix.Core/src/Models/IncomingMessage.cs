/*
 * Message from a provider's chat and sender; AttachmentPath defaults to null.
 */
namespace Selrilix.Core.Models;

public record IncomingMessage(
    string Provider,
    string ChatId,
    string SenderId,
    string Text,
    string? AttachmentPath = null);
