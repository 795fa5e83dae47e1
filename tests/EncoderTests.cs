/*
 * Exercises the AAC encoder through its settings, Init, EncodeFrame, ToString and Dispose as xUnit
 * facts. Most tests build their own encoder in a using declaration, so it is disposed when the
 * test ends. Settings tests check which combinations Init accepts or refuses. Encoding tests run
 * generated sine frames through a shared helper and check the returned bytes against the ADTS and
 * ADIF layouts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarriTor.Encoder;
using Xunit;

public class EncoderTests
{
  [Fact]
  public void InitOpensTheEncoderWithTheSettings()
  {
    using var encoder = new AACEncoder { InputSampleFrequency = 22050, InputChannels = 1, InputBitsPerSample = 16, OutputBitrate = 64000, Profile = AACProfiles.LTP };
    Assert.True(encoder.Init());
    Assert.Equal((22050, 1, 16, 64000, AACProfiles.LTP), (encoder.InputSampleFrequency, encoder.InputChannels, encoder.InputBitsPerSample, encoder.OutputBitrate, encoder.Profile));
  }

  [Fact]
  public void InitRefusesBadSettings()
  {
    // One encoder is reused: a setting is changed and Init is called again, so both zero channels
    // and 12-bit samples are shown to be refused.
    using var encoder = new AACEncoder { InputChannels = 0 };
    Assert.False(encoder.Init());
    encoder.InputChannels = 2;
    encoder.InputBitsPerSample = 12;
    Assert.False(encoder.Init());
  }

  [Fact]
  public void InitRefusesSSR()
  {
    using var encoder = new AACEncoder { Profile = AACProfiles.SRS };
    Assert.False(encoder.Init());
  }

  [Fact]
  public void SBRIsStoredAndRefused()
  {
    // The flag reads back as set, yet Init still fails while it is on.
    using var encoder = new AACEncoder { SBR = true };
    Assert.True(encoder.SBR);
    Assert.False(encoder.Init());
    encoder.SBR = false;
    Assert.False(encoder.SBR);
  }

  [Fact]
  public void OutputFormatIsMapped()
  {
    using var encoder = new AACEncoder { OutputFormat = AACFormats.ADIF };
    Assert.Equal(AACFormats.ADIF, encoder.OutputFormat);
    // An out-of-range format value reads back as ADTS, not as 7.
    encoder.OutputFormat = (AACFormats)7;
    Assert.Equal(AACFormats.ADTS, encoder.OutputFormat);
  }

  [Fact]
  public void ToStringNamesTheSettings()
  {
    using var encoder = new AACEncoder { OutputFormat = AACFormats.ADIF, Profile = AACProfiles.MAIN, InputSampleFrequency = 48000 };
    // Unset settings appear with their defaults: 2 channels, 16 bits, 128000 bit/s.
    Assert.Equal("AAC MAIN ADIF, 48000 Hz, 2 channels, 16 bits, 128000 bit/s", encoder.ToString());
  }

  [Fact]
  public void SecondDisposeDoesNothing()
  {
    var encoder = new AACEncoder();
    // Called twice without using; the test passes only if neither call throws.
    encoder.Dispose();
    encoder.Dispose();
  }

  // Packets of 10 frames of a 440 Hz stereo sine at 44100 Hz, 16 bits.
  static List<byte[]> Encode(AACFormats format, AACProfiles profile)
  {
    using var encoder = new AACEncoder { OutputFormat = format, Profile = profile };
    Assert.True(encoder.Init());
    // 1024 stereo 16-bit samples need 1024 * 2 * 2 = 4096 bytes.
    var frame = new byte[1024 * 4];
    return Enumerable.Range(0, 10).Select(f =>
    {
      for (int i = 0; i < 2048; i++)
        BitConverter.TryWriteBytes(frame.AsSpan(i * 2), (short)(10000 * Math.Sin(2 * Math.PI * 440 * (f * 1024 + i / 2) / 44100)));
      return encoder.EncodeFrame(frame);
    }).ToList();
  }

  [Fact]
  public void EncodeFrameGivesADTSFrames()
  {
    var packets = Encode(AACFormats.ADTS, AACProfiles.LC);
    // The first call returns an empty packet, so frames are checked from the second on.
    Assert.Empty(packets[0]);
    Assert.All(packets.Skip(1), p =>
    {
      Assert.Equal(new byte[] { 0xFF, 0xF1 }, p[..2]);
      Assert.Equal(1, p[2] >> 6); // LC
      Assert.Equal(4, (p[2] >> 2) & 15); // 44100 Hz
      // ADTS splits a 13-bit frame length, header included, across bytes 3 to 5, and it must equal
      // the whole packet length.
      Assert.Equal(p.Length, ((p[3] & 3) << 11) | (p[4] << 3) | (p[5] >> 5));
    });
  }

  [Fact]
  public void ADIFHasOneHeaderAndRawFrames()
  {
    // Empty packets are dropped, so the first remaining packet must carry the ADIF header.
    var packets = Encode(AACFormats.ADIF, AACProfiles.LC).Where(p => p.Length > 0).ToList();
    Assert.Equal("ADIF"u8.ToArray(), packets[0][..4]);
    Assert.All(packets.Skip(1), p => Assert.Equal(1, p[0] >> 5)); // a raw channel pair element, no header
  }

  [Fact]
  public void MainProfileIsInTheADTSHeader()
  {
    // Packet 1 is used because packet 0 is empty; profile bits of 0 mean Main.
    Assert.Equal(0, Encode(AACFormats.ADTS, AACProfiles.MAIN)[1][2] >> 6);
  }

  [Fact]
  public void EncodeFrameBeforeInitReturnsNull()
  {
    using var encoder = new AACEncoder();
    // Without Init, EncodeFrame returns null rather than throwing.
    Assert.Null(encoder.EncodeFrame(new byte[4096]));
  }
}
