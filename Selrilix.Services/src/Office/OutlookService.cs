/*
 * Exposes Outlook mail and calendar actions as named tools. ExecuteToolAsync launches Outlook,
 * parses the call's JSON arguments and dispatches by tool name. The three read tools run inside
 * one ComHelper.InvokeOnSta call. Sending and replying go through ExecuteWithConfirmation, so the
 * optional ConfirmEmailCallback can be awaited before any mail is sent. The inbox tools all find
 * messages by sorting the default Inbox newest first and counting from 1, and every COM reference
 * obtained is handed to ComHelper.ReleaseCom in a finally block.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Selrilix.Core.Models;
using Selrilix.Core.Services;

namespace Selrilix.Services.Office;

/// <summary>
/// 透過 Outlook COM 物件執行郵件與行事曆操作。
/// </summary>
public class OutlookService : IOutlookService, IOfficeToolService
{
    /// <summary>
    /// Every tool name matched in this class starts with this prefix.
    /// </summary>
    public string ToolPrefix => "outlook_";

    /// <summary>
    /// 發送前確認回調。回傳 true 才發送。
    /// </summary>
    public Func<string, string, string, Task<bool>>? ConfirmEmailCallback { get; set; }

    public bool IsAvailable()
    {
        // Only checks whether Outlook is already running; unlike ExecuteToolAsync, it never
        // launches it.
        return ComHelper.IsRunning("Outlook.Application");
    }

    public async Task<ToolResult> ExecuteToolAsync(ToolCall toolCall, CancellationToken cancellationToken = default)
    {
        try
        {
            // Outlook is launched and awaited before any branch, so both the read and send paths
            // can fetch the running instance with GetActiveObjectOrThrow.
            await ComHelper.LaunchAndWaitAsync("Outlook.Application", "outlook", cancellationToken);

            // 發送與回覆需要確認
            var needsConfirm = toolCall.Name is "outlook_send_email" or "outlook_reply_email";
            // Send and reply stay outside InvokeOnSta because their confirmation callback is
            // awaited; the handlers open their own InvokeOnSta work only after confirming.
            if (needsConfirm)
            {
                return await ExecuteWithConfirmation(toolCall);
            }

            return ComHelper.InvokeOnSta(() =>
            {
                // Malformed JSON throws here and is caught by the general catch below, giving an
                // "Error:" result.
                using var argsDoc = JsonDocument.Parse(toolCall.ArgumentsJson);
                var args = argsDoc.RootElement;

                return toolCall.Name switch
                {
                    "outlook_read_emails" => ReadEmails(args, toolCall.Id),
                    "outlook_read_email" => ReadEmail(args, toolCall.Id),
                    "outlook_read_calendar" => ReadCalendar(args, toolCall.Id),
                    _ => new ToolResult(toolCall.Id, $"Unknown Outlook tool: {toolCall.Name}", IsError: true),
                };
            });
        }
        catch (COMException ex)
        {
            // COMException is caught first, so Outlook failures are labelled apart from other
            // errors such as a missing required JSON property.
            return new ToolResult(toolCall.Id, $"Outlook COM error: {ex.Message}", IsError: true);
        }
        catch (Exception ex)
        {
            return new ToolResult(toolCall.Id, $"Error: {ex.Message}", IsError: true);
        }
    }

    private async Task<ToolResult> ExecuteWithConfirmation(ToolCall toolCall)
    {
        // The JsonDocument must stay undisposed until the awaited handler finishes, because args
        // is a view into it; the using declaration keeps it alive to the end of the method.
        using var argsDoc = JsonDocument.Parse(toolCall.ArgumentsJson);
        var args = argsDoc.RootElement;

        return toolCall.Name switch
        {
            "outlook_send_email" => await SendEmail(args, toolCall.Id),
            "outlook_reply_email" => await ReplyEmail(args, toolCall.Id),
            _ => new ToolResult(toolCall.Id, $"Unknown Outlook tool: {toolCall.Name}", IsError: true),
        };
    }

    private static ToolResult ReadEmails(JsonElement args, string id)
    {
        // count defaults to 10 and is capped at 20, so a request for 50 lists at most 20. Zero or
        // a negative value lists nothing, because the first i >= count check breaks at once.
        var count = args.TryGetProperty("count", out var countEl) ? countEl.GetInt32() : 10;
        count = Math.Min(count, 20);

        var app = ComHelper.GetActiveObjectOrThrow("Outlook.Application", "Outlook");

        dynamic? ns = null;
        dynamic? inbox = null;
        dynamic? items = null;

        try
        {
            ns = app.GetNamespace("MAPI");
            inbox = ns.GetDefaultFolder(6); // olFolderInbox
            items = inbox.Items;
            items.Sort("[ReceivedTime]", true); // Descending

            var sb = new StringBuilder();
            // The header states the capped count, even when fewer messages exist or some are
            // skipped.
            sb.AppendLine($"Inbox ({inbox.Items.Count} total emails, showing {count} most recent):");
            sb.AppendLine();

            var i = 0;
            // The break sits inside the try, so the finally still releases the item at which the
            // loop stops.
            foreach (dynamic item in items)
            {
                try
                {
                    if (i >= count) break;
                    try
                    {
                        // If any property read throws, i is not incremented, so that item takes no
                        // number and the next readable one gets it.
                        var subject = (string)item.Subject ?? "(no subject)";
                        var sender = (string)item.SenderName ?? "Unknown";
                        var date = ((DateTime)item.ReceivedTime).ToString("yyyy-MM-dd HH:mm");
                        var unread = (bool)item.UnRead;

                        i++;
                        sb.AppendLine($"{i}. {(unread ? "[NEW] " : "")}{subject}");
                        sb.AppendLine($"   From: {sender} | {date}");
                    }
                    catch
                    {
                        // Skip non-mail items
                    }
                }
                finally
                {
                    ComHelper.ReleaseCom(item);
                }
            }

            return new ToolResult(id, sb.ToString(), IsError: false);
        }
        finally
        {
            ComHelper.ReleaseCom(items);
            ComHelper.ReleaseCom(inbox);
            ComHelper.ReleaseCom(ns);
            ComHelper.ReleaseCom(app);
        }
    }

    private static ToolResult ReadEmail(JsonElement args, string id)
    {
        // index is 1-based over the newest-first order, so 1 is the most recently received
        // message. Zero, negative or too-large values match nothing and end in the not-found
        // result.
        var index = args.GetProperty("index").GetInt32();

        var app = ComHelper.GetActiveObjectOrThrow("Outlook.Application", "Outlook");

        dynamic? ns = null;
        dynamic? inbox = null;
        dynamic? items = null;

        try
        {
            ns = app.GetNamespace("MAPI");
            inbox = ns.GetDefaultFolder(6);
            items = inbox.Items;
            items.Sort("[ReceivedTime]", true);

            var i = 0;
            foreach (dynamic item in items)
            {
                try
                {
                    i++;
                    // i counts every item, including ones ReadEmails skips, so the numbers line up
                    // with ReadEmails only when nothing there was skipped.
                    if (i != index) continue;

                    // If reading the matching item throws, the empty catch swallows it and the
                    // loop goes on; since i has passed index, nothing else matches and the
                    // not-found result is returned.
                    var sb = new StringBuilder();
                    sb.AppendLine($"Subject: {(string)item.Subject}");
                    sb.AppendLine($"From: {(string)item.SenderName} <{(string)item.SenderEmailAddress}>");
                    sb.AppendLine($"To: {(string)item.To}");
                    if (!string.IsNullOrEmpty((string)item.CC))
                        sb.AppendLine($"CC: {(string)item.CC}");
                    sb.AppendLine($"Date: {((DateTime)item.ReceivedTime):yyyy-MM-dd HH:mm}");
                    sb.AppendLine();
                    sb.AppendLine("--- Body ---");

                    string body = (string)item.Body ?? "";
                    // A 7000-character body keeps its first 5000 characters followed by the
                    // truncated marker.
                    if (body.Length > 5000)
                        body = body[..5000] + "\n... (truncated)";

                    sb.Append(body);
                    return new ToolResult(id, sb.ToString(), IsError: false);
                }
                catch
                {
                }
                finally
                {
                    ComHelper.ReleaseCom(item);
                }
            }

            return new ToolResult(id, $"Email at index {index} not found.", IsError: true);
        }
        finally
        {
            // References are released in reverse order of acquisition, ending with the application
            // object.
            ComHelper.ReleaseCom(items);
            ComHelper.ReleaseCom(inbox);
            ComHelper.ReleaseCom(ns);
            ComHelper.ReleaseCom(app);
        }
    }

    private async Task<ToolResult> SendEmail(JsonElement args, string id)
    {
        // to, subject and body are required. An empty cc still shows a CC line in the preview but
        // is not set on the mail.
        var to = args.GetProperty("to").GetString()!;
        var subject = args.GetProperty("subject").GetString()!;
        var body = args.GetProperty("body").GetString()!;
        var cc = args.TryGetProperty("cc", out var ccEl) ? ccEl.GetString() : null;

        // With no callback set, the mail is sent without asking.
        if (ConfirmEmailCallback != null)
        {
            var preview = $"To: {to}\nSubject: {subject}" + (cc != null ? $"\nCC: {cc}" : "") + $"\n\n{body}";
            // A false answer returns an error result before any COM object is touched.
            var confirmed = await ConfirmEmailCallback(to, subject, preview);
            if (!confirmed)
                return new ToolResult(id, "User denied sending the email.", IsError: true);
        }

        // All COM work happens inside one InvokeOnSta call that creates, fills and sends the item.
        return ComHelper.InvokeOnSta(() =>
        {
            var app = ComHelper.GetActiveObjectOrThrow("Outlook.Application", "Outlook");

            dynamic? mail = null;

            try
            {
                mail = app.CreateItem(0); // olMailItem
                mail.To = to;
                mail.Subject = subject;
                mail.Body = body;

                if (!string.IsNullOrEmpty(cc))
                    mail.CC = cc;

                mail.Send();

                return new ToolResult(id, $"Email sent to {to}: \"{subject}\"", IsError: false);
            }
            finally
            {
                ComHelper.ReleaseCom(mail);
                ComHelper.ReleaseCom(app);
            }
        });
    }

    private async Task<ToolResult> ReplyEmail(JsonElement args, string id)
    {
        var index = args.GetProperty("index").GetInt32();
        var body = args.GetProperty("body").GetString()!;
        // reply_all is optional and defaults to false.
        var replyAll = args.TryGetProperty("reply_all", out var raEl) && raEl.GetBoolean();

        // The work runs in two separate STA calls with the confirmation awaited between them. The
        // second pass finds the message by the EntryID read in the first, so mail arriving while
        // the user confirms cannot change which message is answered.
        return await Task.Run(async () =>
        {
            // Get original email info for confirmation
            string? originalSubject = null;
            string? originalSender = null;
            string? originalEntryId = null;
            // This first pass only reads subject, sender and EntryID of the item at index, then
            // breaks; the finally still releases that item.
            ComHelper.InvokeOnSta(() =>
            {
                var app = ComHelper.GetActiveObjectOrThrow("Outlook.Application", "Outlook");
                dynamic? ns = null;
                dynamic? inbox = null;
                dynamic? items = null;

                try
                {
                    ns = app.GetNamespace("MAPI");
                    inbox = ns.GetDefaultFolder(6);
                    items = inbox.Items;
                    items.Sort("[ReceivedTime]", true);

                    var i = 0;
                    foreach (dynamic item in items)
                    {
                        try
                        {
                            i++;
                            if (i != index) continue;
                            originalSubject = (string)item.Subject;
                            originalSender = (string)item.SenderName;
                            originalEntryId = (string)item.EntryID;
                            break;
                        }
                        catch
                        {
                        }
                        finally
                        {
                            ComHelper.ReleaseCom(item);
                        }
                    }
                }
                finally
                {
                    ComHelper.ReleaseCom(items);
                    ComHelper.ReleaseCom(inbox);
                    ComHelper.ReleaseCom(ns);
                    ComHelper.ReleaseCom(app);
                }
            });

            // A null subject covers no match, but also a matched message whose Subject is null or
            // whose property reads threw; all report not found.
            if (originalSubject == null)
                return new ToolResult(id, $"Email at index {index} not found.", IsError: true);

            if (ConfirmEmailCallback != null)
            {
                var preview = $"Reply to: {originalSender}\nSubject: Re: {originalSubject}\n\n{body}";
                // originalSender is passed as the recipient argument, and the preview shows only
                // the new text, not the quoted original.
                var confirmed = await ConfirmEmailCallback(originalSender!, $"Re: {originalSubject}", preview);
                if (!confirmed)
                    return new ToolResult(id, "User denied sending the reply.", IsError: true);
            }

            return ComHelper.InvokeOnSta(() =>
            {
                var app = ComHelper.GetActiveObjectOrThrow("Outlook.Application", "Outlook");
                dynamic? ns = null;
                dynamic? inbox = null;
                dynamic? items = null;

                try
                {
                    ns = app.GetNamespace("MAPI");
                    inbox = ns.GetDefaultFolder(6);
                    items = inbox.Items;
                    items.Sort("[ReceivedTime]", true);

                    foreach (dynamic item in items)
                    {
                        try
                        {
                            // Items whose EntryID cannot be read throw here and are skipped by the
                            // empty catch.
                            if ((string)item.EntryID != originalEntryId) continue;

                            dynamic? reply = null;
                            try
                            {
                                // If Reply, ReplyAll or Send throws, the empty catch swallows it
                                // and the loop goes on, so a failed send ends in the not-found
                                // result below.
                                if (!replyAll)
                                    reply = item.Reply();
                                else
                                    reply = item.ReplyAll();

                                // The new text goes before the body Outlook prepared for the
                                // reply, separated by a blank line.
                                reply.Body = body + "\n\n" + reply.Body;
                                reply.Send();

                                // Returning from inside the nested try still runs both finally
                                // blocks, releasing reply and then item.
                                return new ToolResult(id, $"Reply sent to {item.SenderName}: Re: {item.Subject}", IsError: false);
                            }
                            finally
                            {
                                ComHelper.ReleaseCom(reply);
                            }
                        }
                        catch
                        {
                        }
                        finally
                        {
                            ComHelper.ReleaseCom(item);
                        }
                    }

                    return new ToolResult(id, $"Email at index {index} not found.", IsError: true);
                }
                finally
                {
                    ComHelper.ReleaseCom(items);
                    ComHelper.ReleaseCom(inbox);
                    ComHelper.ReleaseCom(ns);
                    ComHelper.ReleaseCom(app);
                }
            });
        });
    }

    private static ToolResult ReadCalendar(JsonElement args, string id)
    {
        // days defaults to 7 and is capped at 30, so 45 becomes 30. A negative value puts end
        // before now, the filter matches nothing and the no-events line is written.
        var days = args.TryGetProperty("days", out var daysEl) ? daysEl.GetInt32() : 7;
        days = Math.Min(days, 30);

        var app = ComHelper.GetActiveObjectOrThrow("Outlook.Application", "Outlook");

        dynamic? ns = null;
        dynamic? calendar = null;
        dynamic? items = null;
        dynamic? filtered = null;

        try
        {
            ns = app.GetNamespace("MAPI");
            calendar = ns.GetDefaultFolder(9); // olFolderCalendar
            items = calendar.Items;
            // IncludeRecurrences is set and the collection is sorted by [Start] before Restrict,
            // which Outlook needs in order to expand recurring appointments into single
            // occurrences.
            items.IncludeRecurrences = true;
            items.Sort("[Start]");

            var now = DateTime.Now;
            var end = now.AddDays(days);

            // Filter by date range
            var restriction = $"[Start] >= '{now:g}' AND [Start] <= '{end:g}'";
            // The bounds use the current culture's general short date-time pattern. Because the
            // lower bound is the current time, events that started earlier today are left out.
            filtered = items.Restrict(restriction);

            var sb = new StringBuilder();
            sb.AppendLine($"Calendar events (next {days} days):");
            sb.AppendLine();

            var count = 0;
            foreach (dynamic item in filtered)
            {
                try
                {
                    // count rises before the properties are read, so an item that throws is
                    // skipped yet still uses up a number.
                    count++;
                    var subject = (string)item.Subject ?? "(no subject)";
                    var start = ((DateTime)item.Start).ToString("yyyy-MM-dd HH:mm");
                    // The end shows only hours and minutes, so an event ending on a later day
                    // shows no end date.
                    var end2 = ((DateTime)item.End).ToString("HH:mm");
                    var location = (string)item.Location ?? "";

                    sb.AppendLine($"{count}. {subject}");
                    sb.AppendLine($"   {start} - {end2}");
                    if (!string.IsNullOrEmpty(location))
                        sb.AppendLine($"   Location: {location}");
                }
                catch { }
                finally
                {
                    ComHelper.ReleaseCom(item);
                }
            }

            if (count == 0)
                sb.AppendLine("No events found.");

            return new ToolResult(id, sb.ToString(), IsError: false);
        }
        finally
        {
            // filtered is released first, then the collection, folder and namespace it came from.
            ComHelper.ReleaseCom(filtered);
            ComHelper.ReleaseCom(items);
            ComHelper.ReleaseCom(calendar);
            ComHelper.ReleaseCom(ns);
            ComHelper.ReleaseCom(app);
        }
    }
}
