using System;

namespace GarriTor.Encoder
{
  /// <summary>
  /// The contract by which the rest of the program holds an audio encoder.
  /// </summary>
  public interface AudioEncoderBase : IDisposable
  {
    bool Init();

    int InputSampleFrequency { get; set; }

    int InputChannels { get; set; }

    int InputBitsPerSample { get; set; }

    int OutputBitrate { get; set; }

    uint MaxPacketSize { get; set; }

    byte[] EncodeFrame(byte[] data);
  }

  /// <summary>
  /// Holds the delegates that a wrapper hands to native code; this encoder hands it none.
  /// </summary>
  internal sealed class DelegateManager : IDisposable
  {
    void IDisposable.Dispose()
    {
    }
  }
}
