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
    encoder.OutputFormat = (AACFormats)7;
    Assert.Equal(AACFormats.ADTS, encoder.OutputFormat);
  }

  [Fact]
  public void SecondDisposeDoesNothing()
  {
    var encoder = new AACEncoder();
    encoder.Dispose();
    encoder.Dispose();
  }
}
