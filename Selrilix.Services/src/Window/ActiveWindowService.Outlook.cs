/*
 * Describes whatever the user is currently looking at in a running Outlook instance, as text.
 * ReadOutlookContent tries three sources in order: the item open in the active inspector, then the
 * active explorer's selection, then ReadOutlookInbox. Each of the first two sources is wrapped in
 * its own swallowing try, so a COM failure in one simply moves on to the next. Every COM object it
 * fetches is released in a finally block once it is done with.
 */
using System.Text;
using Selrilix.Core.Services;

namespace Selrilix.Services.Window;

public partial class ActiveWindowService : IActiveWindowService
{
    private static string? ReadOutlookContent(int maxChars)
    {
        dynamic? app = Selrilix.Services.Office.ComHelper.TryGetActiveObject("Outlook.Application");
        // If no Outlook application object was obtained, there is nothing to read or release, so
        // the caller gets null.
        if (app == null) return null;
        dynamic? insp = null;
        dynamic? explorer = null;
        dynamic? sel = null;
        try
        {
            // When user is actively composing/reading an item, Outlook will have an Inspector.
            try
            {
                // The inspector is kept in a field-level local rather than released here, so the
                // outer finally can release it even if a later step throws.
                insp = app.ActiveInspector();
                if (insp != null)
                {
                    dynamic? item = null;
                    try
                    {
                        item = insp.CurrentItem;
                        // A null result is not returned; control falls through to the explorer
                        // selection instead.
                        var txt = FormatOutlookItem(item, maxChars);
                        if (txt != null)
                            return txt;
                    }
                    finally { Selrilix.Services.Office.ComHelper.ReleaseCom(item); }
                }
            }
            catch { /* ignore */ }

            // Explorer selection (user clicked/selected items in list)
            try
            {
                explorer = app.ActiveExplorer();
                if (explorer != null)
                {
                    sel = explorer.Selection;
                    // A missing selection counts as zero. The dynamic Count is cast to int so the
                    // comparisons below are ordinary integer comparisons.
                    int count = sel != null ? (int)sel.Count : 0;
                    if (count > 0)
                    {
                        // Single item → full formatted item
                        // Multiple items → compact list of up to 10 items
                        if (count == 1)
                        {
                            dynamic? item = null;
                            try
                            {
                                item = sel.Item(1);
                                var txt = FormatOutlookItem(item, maxChars);
                                // If formatting yields null, the method falls through to the inbox
                                // fallback rather than returning.
                                if (txt != null) return txt;
                            }
                            finally { Selrilix.Services.Office.ComHelper.ReleaseCom(item); }
                        }
                        else
                        {
                            var sb = new StringBuilder();
                            sb.AppendLine($"[{count} items selected in Outlook]");
                            // Outlook collections are 1-based. For 25 selected items, the header
                            // reads 25 and only items 1 through 10 are listed.
                            var take = Math.Min(count, 10);
                            for (int i = 1; i <= take; i++)
                            {
                                dynamic? itm = null;
                                try
                                {
                                    itm = sel.Item(i);
                                    // If reading any property throws, that item's line is skipped,
                                    // but i still advances, so the list numbering shows a gap.
                                    sb.AppendLine($"{i}. {itm.Subject ?? "(no subject)"} — {itm.SenderName ?? ""} ({(DateTime)itm.ReceivedTime:yyyy-MM-dd HH:mm})");
                                }
                                catch { }
                                finally { Selrilix.Services.Office.ComHelper.ReleaseCom(itm); }
                            }
                            return sb.ToString();
                        }
                    }
                }
            }
            catch { /* ignore */ }

            // Generic Outlook (no selection/inspector) — fall back to the inbox.
            return ReadOutlookInbox(maxChars);
        }
        catch
        {
            // Only an exception escaping ReadOutlookInbox reaches here, because the earlier stages
            // catch their own exceptions.
            return null;
        }
        finally
        {
            // Release the entire direct chain, innermost first.
            Selrilix.Services.Office.ComHelper.ReleaseCom(sel);
            Selrilix.Services.Office.ComHelper.ReleaseCom(explorer);
            Selrilix.Services.Office.ComHelper.ReleaseCom(insp);
            // The application object is released last, after the objects obtained from it.
            Selrilix.Services.Office.ComHelper.ReleaseCom(app);
        }
    }
}
