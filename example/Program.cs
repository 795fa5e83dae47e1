// Encodes raw PCM to AAC: IN.pcm OUT.aac RATE CHANNELS BITS BITRATE [ADTS|ADIF] [MAIN|LC|SRS|LTP] [SBR]
using System;
using System.IO;
using GarriTor.Encoder;

// Arguments are positional and uncounted: indexes 0 to 5 must be present, while format, profile
// and the SBR flag at index 8 are optional.
using var encoder = new AACEncoder
{
  InputSampleFrequency = int.Parse(args[2]),
  InputChannels = int.Parse(args[3]),
  InputBitsPerSample = int.Parse(args[4]),
  OutputBitrate = int.Parse(args[5]),
  SBR = args.Length > 8 && args[8] == "SBR"
};
if (args.Length > 6) encoder.OutputFormat = Enum.Parse<AACFormats>(args[6]);
if (args.Length > 7) encoder.Profile = Enum.Parse<AACProfiles>(args[7]);
Console.WriteLine(encoder);
if (!encoder.Init())
{
  Console.WriteLine("Init failed");
  return 1;
}
using var input = File.OpenRead(args[0]);
using var output = File.Create(args[1]);
// One frame holds 1024 samples per channel, e.g. stereo 16-bit gives 1024 * 2 * 16 / 8 = 4096
// bytes.
var frame = new byte[1024 * encoder.InputChannels * encoder.InputBitsPerSample / 8];
int length;
do
{
  // Returns fewer bytes only at end of file; that short last chunk is still encoded and ends the
  // loop.
  length = input.ReadAtLeast(frame, frame.Length, false);
  output.Write(encoder.EncodeFrame(frame[..length]) ?? throw new IOException("encoding failed"));
} while (length == frame.Length);
return 0;
