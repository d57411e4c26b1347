using System.Text.Json.Nodes;

namespace Selrilix.StandIns;

/// <summary>
/// Stand-in for the speech APIs: OpenAI's audio transcription and speech, and ElevenLabs'
/// text-to-speech, voices and user. It is no speech model: a transcription describes the WAV it
/// receives (its length and format), and speech is silent MP3 whose length follows the text
/// (60 ms a character). A missing key is refused with 401, as the services do.
/// </summary>
public static class VoiceStandIn
{
    /// <summary>The premade voice the app uses when none is chosen.</summary>
    private static readonly object[] Voices = [new { voice_id = "21m00Tcm4TlvDq8ikWAM", name = "Rachel", category = "premade", preview_url = "" }];

    public static void Map(WebApplication app)
    {
        app.MapPost("/v1/audio/transcriptions", async (HttpContext ctx) =>
        {
            if (!HasBearer(ctx))
                return Results.Json(new { error = new { message = "Incorrect API key provided.", type = "invalid_request_error" } }, statusCode: 401);
            var form = await ctx.Request.ReadFormAsync();
            if (form.Files.GetFile("file") is not { } file)
                return Results.Json(new { error = new { message = "Missing file.", type = "invalid_request_error" } }, statusCode: 400);
            using var audio = new MemoryStream();
            await file.CopyToAsync(audio);
            if (Describe(audio.ToArray()) is not { } wav)
                return Results.Json(new { error = new { message = "Invalid file format.", type = "invalid_request_error" } }, statusCode: 400);
            return Results.Json(new
            {
                task = "transcribe",
                language = form["language"].ToString() is { Length: > 0 } language ? language : "english",
                duration = wav.Seconds,
                text = $"{wav.Seconds:0.0} seconds of {wav.Format} audio.",
            });
        });

        app.MapPost("/v1/audio/speech", async (HttpContext ctx) =>
        {
            if (!HasBearer(ctx))
                return Results.Json(new { error = new { message = "Incorrect API key provided.", type = "invalid_request_error" } }, statusCode: 401);
            var body = await JsonNode.ParseAsync(ctx.Request.Body);
            return Speech((string?)body?["input"]);
        });

        app.MapPost("/v1/text-to-speech/{voiceId}", async (HttpContext ctx, string voiceId) =>
        {
            if (ElevenLabsRefusal(ctx, voiceId) is { } refused)
                return refused;
            var body = await JsonNode.ParseAsync(ctx.Request.Body);
            return Speech((string?)body?["text"]);
        });

        app.MapGet("/v1/voices", (HttpContext ctx) => ElevenLabsRefusal(ctx, null) ?? Results.Json(new { voices = Voices }));

        app.MapGet("/v1/user", (HttpContext ctx) => ElevenLabsRefusal(ctx, null) ?? Results.Json(new
        {
            subscription = new { tier = "free", character_count = 0, character_limit = 10000 },
        }));
    }

    private static bool HasBearer(HttpContext ctx) =>
        ctx.Request.Headers.Authorization.ToString() is { Length: > 7 } auth && auth.StartsWith("Bearer ", StringComparison.Ordinal);

    private static IResult? ElevenLabsRefusal(HttpContext ctx, string? voiceId)
    {
        if (string.IsNullOrWhiteSpace(ctx.Request.Headers["xi-api-key"]))
            return Results.Json(new { detail = new { status = "invalid_api_key", message = "Invalid API key" } }, statusCode: 401);
        if (voiceId is not null && voiceId != "21m00Tcm4TlvDq8ikWAM")
            return Results.Json(new { detail = new { status = "voice_not_found", message = $"A voice with the voice_id {voiceId} was not found." } }, statusCode: 404);
        return null;
    }

    /// <summary>The WAV's length and format, or null for anything that is not RIFF WAVE PCM.</summary>
    private static (double Seconds, string Format)? Describe(byte[] wav)
    {
        if (wav.Length < 44 || System.Text.Encoding.ASCII.GetString(wav, 0, 4) != "RIFF" || System.Text.Encoding.ASCII.GetString(wav, 8, 4) != "WAVE")
            return null;
        int channels = BitConverter.ToInt16(wav, 22), rate = BitConverter.ToInt32(wav, 24), byteRate = BitConverter.ToInt32(wav, 28), bits = BitConverter.ToInt16(wav, 34);
        // The chunks after "fmt " are walked to the "data" chunk.
        for (var at = 12; at + 8 <= wav.Length; at += 8 + BitConverter.ToInt32(wav, at + 4))
        {
            if (System.Text.Encoding.ASCII.GetString(wav, at, 4) == "data" && byteRate > 0)
                return (Math.Min(BitConverter.ToInt32(wav, at + 4), wav.Length - at - 8) / (double)byteRate,
                        $"{rate} Hz {(channels == 1 ? "mono" : $"{channels}-channel")} {bits}-bit");
        }
        return null;
    }

    /// <summary>
    /// Silent MPEG-1 Layer III frames (128 kbit/s, 44.1 kHz, mono, 26.1 ms each) for 60 ms of each
    /// character of the text.
    /// </summary>
    private static IResult Speech(string? text)
    {
        if (string.IsNullOrEmpty(text))
            return Results.Json(new { error = new { message = "The input is empty." } }, statusCode: 400);
        const int frameBytes = 417;
        var frames = (int)Math.Ceiling(text.Length * 0.060 / (1152 / 44100.0));
        var mp3 = new byte[frames * frameBytes];
        for (var i = 0; i < frames; i++)
        {
            mp3[i * frameBytes] = 0xFF;
            mp3[i * frameBytes + 1] = 0xFB;
            mp3[i * frameBytes + 2] = 0x90;
            mp3[i * frameBytes + 3] = 0xC0;
        }
        return Results.Bytes(mp3, "audio/mpeg");
    }
}
