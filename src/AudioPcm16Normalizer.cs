/*
 * Converts captured audio buffers of 8-, 16-, 24- or 32-bit integer PCM, or 32-bit IEEE float,
 * into 16-bit little-endian signed PCM with the same rate and channel count. The constructor
 * checks the NAudio WaveFormat once. It rejects rates outside 8000–192000 Hz, more than two
 * channels and other encodings, and records the sample width and whether samples are float.
 * Convert then reads each sample at that width and writes two bytes per sample, keeping no state
 * between calls.
 */
using System;
using NAudio.Wave;

namespace WelsaTec.Capture
{
    public sealed class AudioPcm16Normalizer
    {
        private static readonly Guid PcmSubFormat = new Guid("00000001-0000-0010-8000-00AA00389B71");
        private static readonly Guid FloatSubFormat = new Guid("00000003-0000-0010-8000-00AA00389B71");

        private readonly int inputBits;
        private readonly int inputBytesPerSample;
        private readonly bool inputIsFloat;

        public AudioPcm16Normalizer(WaveFormat inputFormat)
        {
            if (inputFormat == null) throw new ArgumentNullException("inputFormat");
            if (inputFormat.SampleRate < 8000 || inputFormat.SampleRate > 192000)
                throw new NotSupportedException("The audio sample rate is not supported: " + inputFormat.SampleRate + " Hz.");
            if (inputFormat.Channels < 1 || inputFormat.Channels > 2)
                throw new NotSupportedException("AAC recording supports mono or stereo audio. The selected endpoint exposes " + inputFormat.Channels + " channels.");

            Guid subFormat = Guid.Empty;
            // Extensible formats carry their encoding in SubFormat, so a format counts as float or
            // PCM if either its Encoding tag or that GUID says so.
            WaveFormatExtensible extensible = inputFormat as WaveFormatExtensible;
            if (extensible != null) subFormat = extensible.SubFormat;
            inputIsFloat = inputFormat.Encoding == WaveFormatEncoding.IeeeFloat || subFormat == FloatSubFormat;
            bool inputIsPcm = inputFormat.Encoding == WaveFormatEncoding.Pcm || subFormat == PcmSubFormat;
            if (!inputIsFloat && !inputIsPcm)
                throw new NotSupportedException("The selected audio endpoint uses an unsupported sample format: " + inputFormat.Encoding + ".");

            inputBits = inputFormat.BitsPerSample;
            if (inputIsFloat && inputBits != 32)
                throw new NotSupportedException("Only 32-bit IEEE float audio is supported; the endpoint returned " + inputBits + " bits.");
            if (!inputIsFloat && inputBits != 8 && inputBits != 16 && inputBits != 24 && inputBits != 32)
                throw new NotSupportedException("Unsupported PCM sample width: " + inputBits + " bits.");

            inputBytesPerSample = inputBits / 8;
            SampleRate = inputFormat.SampleRate;
            Channels = inputFormat.Channels;
            InputBlockAlign = inputBytesPerSample * Channels;
        }

        public int SampleRate { get; private set; }
        public int Channels { get; private set; }
        public int InputBlockAlign { get; private set; }

        public byte[] Convert(byte[] input, int count)
        {
            if (input == null) throw new ArgumentNullException("input");
            if (count < 0 || count > input.Length) throw new ArgumentOutOfRangeException("count");
            // Drops a trailing partial frame. With 16-bit stereo (InputBlockAlign 4), a count of
            // 10 becomes 8, giving four samples and eight output bytes; the dropped bytes are not
            // kept for the next call.
            count -= count % InputBlockAlign;
            if (count == 0) return new byte[0];

            int samples = count / inputBytesPerSample;
            // checked makes an oversized output length throw OverflowException instead of
            // wrapping.
            byte[] output = new byte[checked(samples * 2)];
            int source = 0;
            int destination = 0;
            for (int index = 0; index < samples; index++)
            {
                short value;
                if (inputIsFloat)
                {
                    float sample = BitConverter.ToSingle(input, source);
                    // NaN and infinities become silence, and finite values are clamped to [-1, 1].
                    // Then -1 maps to -32768 and other values scale by 32767: 0.5 gives
                    // Math.Round(16383.5) = 16384, and 1.0 gives 32767.
                    if (float.IsNaN(sample) || float.IsInfinity(sample)) sample = 0f;
                    sample = Math.Max(-1f, Math.Min(1f, sample));
                    value = sample <= -1f ? short.MinValue : (short)Math.Round(sample * short.MaxValue);
                }
                else if (inputBits == 8)
                {
                    // Eight-bit PCM is unsigned with 128 as zero, so 0 becomes -32768 and 255
                    // becomes 127 << 8 = 32512.
                    value = (short)((input[source] - 128) << 8);
                }
                else if (inputBits == 16)
                {
                    value = (short)(input[source] | (input[source + 1] << 8));
                }
                else if (inputBits == 24)
                {
                    int unsigned = input[source] | (input[source + 1] << 8) | (input[source + 2] << 16);
                    // Sign-extends the 24-bit value. Bytes 00 00 80 give 0x800000, which becomes
                    // -8388608, and shifting right by 8 keeps the top 16 bits, -32768.
                    if ((unsigned & 0x800000) != 0) unsigned |= unchecked((int)0xFF000000);
                    value = (short)(unsigned >> 8);
                }
                else
                {
                    int signed = input[source] | (input[source + 1] << 8) | (input[source + 2] << 16) | (input[source + 3] << 24);
                    // Keeps the high 16 bits, and the arithmetic shift preserves the sign.
                    value = (short)(signed >> 16);
                }
                // Written low byte first.
                output[destination++] = (byte)(value & 0xFF);
                output[destination++] = (byte)((value >> 8) & 0xFF);
                source += inputBytesPerSample;
            }
            return output;
        }
    }
}
