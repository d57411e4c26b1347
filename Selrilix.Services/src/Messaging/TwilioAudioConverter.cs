namespace Selrilix.Services.Messaging;

/// <summary>
/// Converts audio between OpenAI Realtime API format (PCM16 24kHz) and Twilio format (mu-law 8kHz).
/// </summary>
public static class TwilioAudioConverter
{
    // ITU-T G.711 mu-law to linear PCM lookup table
    private static readonly short[] s_mulawToLinear = BuildMulawTable();

    /// <summary>
    /// Bytes are stored inverted, so each entry undoes the inversion, then adds the 0x84 bias
    /// before shifting and removes it; e.g. 0xFF gives 0 and 0x00 gives -32124.
    /// </summary>
    private static short[] BuildMulawTable()
    {
        var table = new short[256];
        for (int i = 0; i < 256; i++)
        {
            int mulaw = ~i;
            int sign = (mulaw & 0x80) != 0 ? -1 : 1;
            int exponent = (mulaw >> 4) & 0x07;
            int mantissa = mulaw & 0x0F;
            int sample = ((mantissa << 3) + 0x84) << exponent;
            sample -= 0x84;
            table[i] = (short)(sign * sample);
        }
        return table;
    }

    /// <summary>
    /// Convert Twilio mu-law bytes to PCM16 8kHz (passthrough — no resample needed if downstream accepts 8kHz).
    /// </summary>
    public static byte[] MulawToPcm16_8kHz(byte[] mulawData)
    {
        // Two output bytes per sample, low byte first; 160 mu-law bytes give 320 bytes.
        var pcm = new byte[mulawData.Length * 2];
        for (int i = 0; i < mulawData.Length; i++)
        {
            short sample = s_mulawToLinear[mulawData[i]];
            pcm[i * 2] = (byte)(sample & 0xFF);
            pcm[i * 2 + 1] = (byte)((sample >> 8) & 0xFF);
        }
        return pcm;
    }

    /// <summary>
    /// Resample PCM16 from 24kHz to 8kHz (simple decimation by 3).
    /// </summary>
    public static byte[] Pcm16_24kHzToPcm16_8kHz(byte[] pcm24kData)
    {
        // An odd trailing byte is dropped.
        var samples = new short[pcm24kData.Length / 2];
        Buffer.BlockCopy(pcm24kData, 0, samples, 0, samples.Length * 2);

        var resampled = Resample(samples, 24000, 8000);

        var output = new byte[resampled.Length * 2];
        Buffer.BlockCopy(resampled, 0, output, 0, output.Length);
        return output;
    }

    /// <summary>
    /// Convert Twilio mu-law to PCM16 24kHz (for OpenAI input).
    /// </summary>
    public static byte[] MulawToPcm16_24kHz(byte[] mulawData)
    {
        // mu-law → PCM16 8kHz
        var pcm8k = new short[mulawData.Length];
        for (int i = 0; i < mulawData.Length; i++)
            pcm8k[i] = s_mulawToLinear[mulawData[i]];

        // 8kHz → 24kHz (3x upsample)
        var pcm24k = Resample(pcm8k, 8000, 24000);

        var output = new byte[pcm24k.Length * 2];
        Buffer.BlockCopy(pcm24k, 0, output, 0, output.Length);
        return output;
    }

    /// <summary>
    /// Convert PCM16 24kHz to Twilio mu-law 8kHz (for AudioDelta playback).
    /// </summary>
    public static byte[] Pcm16_24kHzToMulaw(byte[] pcm24kData)
    {
        var samples24k = new short[pcm24kData.Length / 2];
        Buffer.BlockCopy(pcm24kData, 0, samples24k, 0, samples24k.Length * 2);

        // 24kHz → 8kHz (3:1 decimation)
        var samples8k = Resample(samples24k, 24000, 8000);

        var mulaw = new byte[samples8k.Length];
        for (int i = 0; i < samples8k.Length; i++)
            mulaw[i] = LinearToMulaw(samples8k[i]);

        return mulaw;
    }

    private static byte LinearToMulaw(short sample)
    {
        // The sign bit lands at 0x80 of the result; short.MinValue is clamped because negating it
        // would overflow.
        int sign = (sample >> 8) & 0x80;
        if (sign != 0) sample = sample == short.MinValue ? short.MaxValue : (short)(-sample);
        // Clamped so adding the 0x84 bias stays within short range.
        if (sample > 32635) sample = 32635;
        sample += 0x84;

        int exponent = 7;
        // Finds the highest set bit from bit 14 down to pick the segment; exponent 0 covers the
        // smallest values.
        for (int mask = 0x4000; (sample & mask) == 0 && exponent > 0; exponent--, mask >>= 1) { }
        int mantissa = (sample >> (exponent + 3)) & 0x0F;
        return (byte)~(sign | (exponent << 4) | mantissa);
    }

    private static short[] Resample(short[] input, int fromRate, int toRate)
    {
        if (fromRate == toRate) return input;

        double ratio = (double)fromRate / toRate;
        // Length is truncated: 100 samples at 24 kHz give 33 at 8 kHz, and 100 at 8 kHz give 300
        // at 24 kHz.
        int outputLength = (int)(input.Length / ratio);
        var output = new short[outputLength];

        for (int i = 0; i < outputLength; i++)
        {
            double srcIndex = i * ratio;
            int idx = (int)srcIndex;
            double frac = srcIndex - idx;

            // Linear interpolation between neighbours; at the end the last sample is repeated, and
            // decimation applies no low-pass filter.
            if (idx + 1 < input.Length)
                output[i] = (short)(input[idx] * (1 - frac) + input[idx + 1] * frac);
            else if (idx < input.Length)
                output[i] = input[idx];
        }
        return output;
    }
}
