/*
 * Renders a dynamic mail item as plain-text headers followed by its body, capped near a character
 * budget.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.Json;
using Selrilix.Core.Models;
using Selrilix.Core.Services;
using Microsoft.Extensions.Logging;

namespace Selrilix.Services.Window;

public partial class ActiveWindowService : IActiveWindowService
{
    private static string? FormatOutlookItem(dynamic item, int maxChars)
    {
        // Any exception while reading the dynamic item, such as a missing member, yields null
        // instead of partial text.
        try
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"Subject: {item.Subject}");
            sb.AppendLine($"From: {item.SenderName} <{item.SenderEmailAddress}>");
            sb.AppendLine($"To: {item.To}");
            string cc = item.CC ?? "";
            if (!string.IsNullOrEmpty(cc)) sb.AppendLine($"CC: {cc}");
            sb.AppendLine($"Date: {(DateTime)item.ReceivedTime:yyyy-MM-dd HH:mm}");
            sb.AppendLine();
            string body = item.Body ?? "";
            // The body gets only the budget left after the headers: with maxChars 500 and 120
            // header characters, it keeps 380 body characters plus a four-character marker.
            if (body.Length > maxChars - sb.Length) body = body[..(maxChars - sb.Length)] + "\n...";
            sb.Append(body);
            return sb.ToString();
        }
        catch { return null; }
    }
}
