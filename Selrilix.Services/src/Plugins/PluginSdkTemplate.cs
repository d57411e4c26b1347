/*
 * Returns one fixed Markdown text that tells plugin authors how to write a plugin. It covers the
 * folder layout and plugin.json manifest, per-language run and build commands, and a line-based
 * JSON protocol over stdin and stdout. That protocol has a single-shot form and a multi-turn form
 * with request types for state, HTTP, AI prompts, user questions, notifications, progress,
 * credentials and calls between plugins. It ends with optional final-response actions and a list
 * of limits. The class holds no state and takes no input, so every call returns the same string.
 */
namespace Selrilix.Services.Plugins;

public static class PluginSdkTemplate
{
    /// <summary>
    /// In the text, a tool's public name is plugin_{pluginName}_{toolName}. For example, plugin
    /// "csv-helper" with tool "parse" gives "plugin_csv-helper_parse", the same name used in the
    /// call_tool example. In the multi-turn protocol described here, a line containing "success"
    /// ends the exchange, a line containing "requests" carries a batch, and the matching responses
    /// are keyed by each request's "id".
    /// </summary>
    public static string GetSdkDocumentation()
    {
        // This is a raw string literal. The closing quotes' indentation is removed from every
        // line, so the text starts at column zero, and each content line must be indented at least
        // that far or the code will not compile. Because the literal is not interpolated, braces
        // such as {pluginName} stay literal, and sequences such as \" are kept as a backslash and
        // a quote, as the JSON-in-a-string examples need.
        return """
            ## Plugin SDK

            You can create plugins — standalone programs that run as separate processes and communicate via stdin/stdout JSON.
            Plugins can be written in any language (C#, Python, Node.js, PowerShell, Go, Rust, etc.).

            ### Plugin Structure
            Each plugin lives in its own folder under the plugins directory:
            ```
            plugins/
            └── my-plugin/
                ├── plugin.json    ← manifest (required)
                └── ...            ← source files (language-dependent)
            ```

            ### Manifest (plugin.json)
            ```json
            {
              "name": "my-plugin",
              "description": "What this plugin does",
              "descriptions": { "en": "What this plugin does", "cs": "Co tento plugin dělá" },
              "version": "1.0.0",
              "author": "AI-generated",
              "run": "python Plugin.py",
              "build": null,
              "capabilities": ["state", "http", "ai", "ask_user", "call_tool"],
              "events": [
                {"type": "file_changed", "filter": {"path": "C:/Data/*.csv"}}
              ],
              "tools": [
                {
                  "name": "my_tool",
                  "description": "What this tool does",
                  "descriptions": { "en": "What this tool does", "cs": "Co tento nástroj dělá" },
                  "parameters": [
                    { "name": "input", "type": "string", "description": "Input value", "descriptions": { "en": "Input value", "cs": "Vstupní hodnota" } }
                  ],
                  "required": ["input"]
                }
              ]
            }
            ```
            The `descriptions` field is optional on plugin, tool, and parameter level.
            It maps language codes (e.g. "en", "cs", "de") to localized text.
            The `description` field is the default fallback. Always include an "en" key in `descriptions` for AI prompts.

            ### Capabilities
            The `capabilities` array declares which host features the plugin uses:
            - `"state"` — persistent key-value storage (always available, declaration is informational)
            - `"http"` — make HTTP/HTTPS requests through the host
            - `"ai"` — send prompts to the user's configured AI provider
            - `"ask_user"` — ask questions to the user and get answers
            - `"call_tool"` — call other plugin tools
            A plugin without a capability declared will get an error if it tries to use that request type.

            ### Events
            The `events` array subscribes the plugin to system events. Event plugins must be trusted.
            Supported event types:
            - `file_changed` — filter: `{"path": "C:/Data/*.csv"}` — data: `path`, `change_type` (created/modified/deleted)
            - `clipboard_changed` — no filter — data: `text` (first 1000 chars)
            - `app_activated` — filter: `{"process": "notepad"}` — data: `process_name`, `window_title`
            - `scheduler_fired` — filter: `{"name": "my-check"}` — data: `task_name`, `payload`

            When an event fires, the plugin receives: `{"tool":"__event__","parameters":{"event":"file_changed","data":{...}}}`

            ### Run commands by language
            - C#: `"dotnet run --project ."`
            - Python: `"python Plugin.py"`
            - Node.js: `"node index.js"`
            - PowerShell: `"pwsh -File Plugin.ps1"`
            - Compiled binary: `"./plugin.exe"`

            ### Build field
            - Set to null or omit for interpreted languages (Python, Node.js, PowerShell)
            - C#: `"dotnet build -c Release"`
            - Go: `"go build -o plugin.exe"`

            ### Protocol

            #### Single-shot (legacy, still supported)
            The plugin reads one JSON line from stdin and writes one JSON line to stdout:

            Input (from host):
            ```json
            {"tool":"my_tool","parameters":{"input":"hello"}}
            ```

            Output (from plugin):
            ```json
            {"success":true,"result":"Processed: hello"}
            ```

            Error output:
            ```json
            {"success":false,"error":"Something went wrong"}
            ```

            #### Multi-turn protocol
            The plugin can make multiple requests to the host before returning a final response.
            Stdin stays open — the plugin reads responses line by line.

            ```
            Host → Plugin:  {"tool":"x","parameters":{...}}
            Plugin → Host:  {"requests":[{"id":"r1","type":"state_get","key":"count"}]}
            Host → Plugin:  {"responses":[{"id":"r1","success":true,"result":"42"}]}
            ...repeat as needed...
            Plugin → Host:  {"success":true,"result":"Done"}
            ```

            Decision logic:
            - Line contains `"success"` → final response (same as single-shot)
            - Line contains `"requests"` → process requests and send responses back

            ### Request types

            #### State (persistent key-value storage)
            ```json
            {"requests":[{"id":"r1","type":"state_get","key":"counter"}]}
            {"requests":[{"id":"r1","type":"state_set","key":"counter","value":"43"}]}
            {"requests":[{"id":"r1","type":"state_delete","key":"counter"}]}
            {"requests":[{"id":"r1","type":"state_list"}]}
            ```
            Keys: max 256 chars, alphanumeric + dots/hyphens/underscores. Values: strings (serialize complex data yourself).
            State file limit: 5 MB per plugin.

            #### HTTP requests (requires capability: "http")
            ```json
            {"requests":[{"id":"r1","type":"http_request","method":"GET","url":"https://api.example.com/data","headers":{"Authorization":"Bearer xxx"},"body":"...","timeout_ms":10000}]}
            ```
            Response: `{"id":"r1","success":true,"result":"{\"status_code\":200,\"headers\":{...},\"body\":\"...\"}"}`.
            Rules: HTTPS only (HTTP allowed for localhost), max 20 requests per execution, max 5 MB response body, max 30s timeout.

            #### AI prompts (requires capability: "ai")
            ```json
            {"requests":[{"id":"r1","type":"ai_prompt","prompt":"Summarize this text: ...","system":"You are a helpful assistant.","max_tokens":500}]}
            ```
            Response: `{"id":"r1","success":true,"result":"Here is the summary..."}`.
            Uses the user's configured AI provider. Max 5 AI calls per execution. First AI call requires user confirmation.

            #### Ask user (requires capability: "ask_user")
            ```json
            {"requests":[{"id":"r1","type":"ask_user","question":"Which format?","options":["CSV","JSON","XML"]}]}
            ```
            Response: `{"id":"r1","success":true,"result":"CSV"}`.
            Without `options`: free text input. Max 5 questions per execution. 5 minute timeout.

            #### Notify — send Windows notification (no capability required)
            ```json
            {"requests":[{"id":"r1","type":"notify","title":"Server Alert","message":"Server XY is not responding","notification_type":"warning"}]}
            ```
            Response: `{"id":"r1","success":true,"result":"sent"}`.
            Shows a Windows toast notification to the user. Fields: `title` (required), `message`, `notification_type` (info|success|warning|error|reminder).

            **Interactive notifications with action buttons:**
            ```json
            {"requests":[{"id":"r1","type":"notify","title":"Approval Required","message":"Invoice #123 for $500","actions":["Approve","Reject","Later"],"wait_for_action":true}]}
            ```
            Response: `{"id":"r1","success":true,"result":"Approve"}` — returns the button the user clicked.
            When `wait_for_action` is true, the plugin blocks until the user clicks a button (5 min timeout).
            When `wait_for_action` is false or omitted, the notification is fire-and-forget.
            Action buttons appear both on the toast AND in the notification history window (so the user can respond later).
            Max 3 action buttons per notification.

            #### Progress reporting
            ```json
            {"requests":[{"id":"r1","type":"progress","message":"Processing file 3/10...","percent":30}]}
            ```
            Response: `{"id":"r1","success":true,"result":"ok"}`.
            No capability required. `percent` is optional (0-100). Updates the UI status text.

            #### Credentials / secrets (no capability required)
            ```json
            {"requests":[{"id":"r1","type":"secret_get","key":"google-calendar-sa"}]}
            ```
            Response depends on credential type:
            - Secret: `{"id":"r1","success":true,"result":"{\"type\":\"secret\",\"value\":\"sk-abc123...\"}"}`
            - UserPass: `{"id":"r1","success":true,"result":"{\"type\":\"userpass\",\"username\":\"user\",\"password\":\"pass\"}"}`
            - JsonFile: `{"id":"r1","success":true,"result":"{\"type\":\"jsonfile\",\"content\":\"{...}\",\"filename\":\"service-account.json\"}"}`

            The `key` is the credential identifier (slug). The user manages credentials in Settings → Plugins → Credentials.
            First access by a plugin requires user confirmation; subsequent accesses are remembered.
            Declare needed credentials in the manifest `secrets` field so the user knows what to configure:
            ```json
            { "secrets": ["google-calendar-sa", "my-api-key"] }
            ```

            **Invalidating credentials** — if the credential turns out to be wrong (e.g. authentication fails), the plugin can invalidate it:
            ```json
            {"requests":[{"id":"r1","type":"secret_invalidate","key":"my-api-key"}]}
            ```
            Response: `{"id":"r1","success":true,"result":"Credential invalidated. Use secret_get to request new credentials."}`.
            This deletes the stored credential and revokes the approval. The next `secret_get` for the same key will prompt the user again.

            #### Cross-plugin calls (requires capability: "call_tool")
            ```json
            {"requests":[{"id":"r1","type":"call_tool","tool":"plugin_csv-helper_parse","parameters":{"path":"data.csv"}}]}
            ```
            Response: `{"id":"r1","success":true,"result":"parsed 42 rows"}`.
            Max 10 cross-plugin calls per execution. Max 3 levels of nesting.

            ### Example: Python multi-turn plugin
            ```python
            import json, sys

            def send_requests(requests):
                print(json.dumps({"requests": requests}), flush=True)
                response = json.loads(input())
                return {r["id"]: r for r in response["responses"]}

            request = json.loads(input())
            tool = request["tool"]
            params = request["parameters"]

            # Get state
            responses = send_requests([{"id": "r1", "type": "state_get", "key": "counter"}])
            counter = int(responses["r1"].get("result") or "0")
            counter += 1

            # Save state
            send_requests([{"id": "r2", "type": "state_set", "key": "counter", "value": str(counter)}])

            # Make HTTP request
            responses = send_requests([{"id": "r3", "type": "http_request", "method": "GET", "url": "https://api.example.com/data"}])
            api_data = responses["r3"]["result"]

            # Ask AI to summarize
            responses = send_requests([{"id": "r4", "type": "ai_prompt", "prompt": f"Summarize: {api_data}"}])
            summary = responses["r4"]["result"]

            # Report progress
            send_requests([{"id": "r5", "type": "progress", "message": "Finishing up...", "percent": 90}])

            # Final response
            print(json.dumps({"success": True, "result": f"Run #{counter}. Summary: {summary}"}))
            ```

            ### Example: Node.js multi-turn plugin
            ```javascript
            const readline = require('readline');
            const rl = readline.createInterface({ input: process.stdin, output: process.stdout, terminal: false });

            function readLine() { return new Promise(resolve => rl.once('line', resolve)); }
            function sendRequests(requests) {
              console.log(JSON.stringify({ requests }));
              return readLine().then(line => {
                const { responses } = JSON.parse(line);
                return Object.fromEntries(responses.map(r => [r.id, r]));
              });
            }

            (async () => {
              const request = JSON.parse(await readLine());
              const { tool, parameters } = request;

              // Use state + HTTP in one turn
              const res = await sendRequests([
                { id: "r1", type: "state_get", key: "lastRun" },
                { id: "r2", type: "http_request", method: "GET", url: "https://api.example.com/status" }
              ]);

              await sendRequests([{ id: "r3", type: "state_set", key: "lastRun", value: new Date().toISOString() }]);

              console.log(JSON.stringify({ success: true, result: `Done. API: ${res.r2.result}` }));
              process.exit(0);
            })();
            ```

            ### Actions (optional)
            Plugins can include an `actions` array in their final response to trigger notifications or create scheduler tasks:
            ```json
            {"success":true,"result":"Done","actions":[
              {"type":"notify","title":"Alert","message":"Something happened"},
              {"type":"scheduler_add","name":"check-later","delay_ms":60000,"payload":{"title":"Reminder","message":"Check result"}}
            ]}
            ```
            Supported action types:
            - `notify` — sends a Windows notification (fields: `title`, `message`, `notification_type`)
            - `scheduler_add` — creates a scheduled task (fields: `name`, `cron` or `delay_ms`, `payload`)
            Note: plugins can only create notify-type scheduler tasks (no AI prompts or tool calls).
            For interactive notifications with action buttons, use the `notify` request type (not the actions array).

            ### Limits
            - Multi-turn overall timeout: 120 seconds
            - Per-turn timeout: 30 seconds
            - Max turns: 20
            - Single-shot timeout: 30 seconds
            - Plugin runs in its own folder as working directory
            - Do not write anything other than protocol JSON to stdout (use stderr for debug output)
            - Tool names are exposed to the AI as: plugin_{pluginName}_{toolName}
            - Choose the language that best fits the task and is available on the system
            """;
    }
}
