/*
 * Builds a plain-text summary of the newest Outlook inbox messages by attaching to an already
 * running Outlook through COM. It walks from the application to the MAPI namespace, default folder
 * 6 and its Items sorted newest first, writing up to 10 numbered lines until the text passes
 * maxChars. Every COM object obtained is passed to ComHelper.ReleaseCom, the items collection
 * before inbox, namespace and application.
 */
using Selrilix.Core.Services;
using Selrilix.Services.Office;

namespace Selrilix.Services.Window;

public partial class ActiveWindowService : IActiveWindowService
{
    // ── Outlook COM reader ─────────────────────────────────
    /// <summary>
    /// Reads the 10 most recent messages from the running Outlook app.
    /// Sorts the inbox items on ReceivedTime first so we can break early.
    /// </summary>
    private static string? ReadOutlookInbox(int maxChars)
    {
        dynamic? outlook = ComHelper.TryGetActiveObject("Outlook.Application");
        // With no running Outlook instance, callers get null rather than an empty summary.
        if (outlook == null) return null;

        dynamic? ns = null, inbox = null, items = null;
        try
        {
            ns    = outlook.GetNamespace("MAPI");
            inbox = ns.GetDefaultFolder(6); // olFolderInbox
            items = inbox.Items;

            // Sort newest-first so we can stop after 10 items
            items.Sort("[ReceivedTime]", true);

            var sb = new System.Text.StringBuilder();
            // The total counts every inbox item, not only the listed ones.
            sb.AppendLine($"[Outlook Inbox — {items.Count} total, showing 10 most recent]");

            int shown = 0;
            foreach (dynamic? item in items)
            {
                try
                {
                    if (shown >= 10) break;
                    try
                    {
                        // Incrementing before the property reads means an item that throws still
                        // takes a number and one of the 10 slots.
                        shown++;
                        bool unread   = item.UnRead;
                        sb.AppendLine($"{shown}. {(unread ? "[NEW] " : "")}" +
                                      $"{item.Subject ?? "(no subject)"} — " +
                                      $"{item.SenderName ?? ""} " +
                                      $"({(DateTime)item.ReceivedTime:yyyy-MM-dd HH:mm})");
                    }
                    catch { }
                }
                finally { ComHelper.ReleaseCom(item); }
                // Checking after appending lets the text overrun by one line: 90 chars plus a
                // 40-char line with maxChars 100 returns 130.
                if (sb.Length > maxChars) break;
            }

            // An empty inbox yields null, as does any failure caught below.
            return shown > 0 ? sb.ToString() : null;
        }
        catch { return null; }
        finally
        {
            ComHelper.ReleaseCom(items);
            ComHelper.ReleaseCom(inbox);
            ComHelper.ReleaseCom(ns);
            ComHelper.ReleaseCom(outlook);
        }
    }
}
