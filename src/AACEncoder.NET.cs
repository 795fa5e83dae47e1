/*
 * Wraps a native AAC encoder through P/Invoke. The constructor allocates raw native memory and
 * runs Construct over it, and the class keeps the returned pointer for its whole life. Most
 * properties forward to native getters and setters, but SBR and Profile read and write ints
 * directly at fixed byte offsets inside the native instance. EncodeFrame pins the input, receives
 * a native packet, copies it into a managed array and releases it. Dispose or the finalizer
 * destroys and frees the native instance; only Dispose also disposes the delegate manager.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

// Entry points of the native encoder in libAACEncoder.so.
static internal class NativeMethods
{
  /// <summary>
  /// Allocates raw native memory of the given size; the constructor passes the result to Construct,
  /// and the memory is freed with delete after Destroy.
  /// </summary>
  [DllImport("AACEncoder", CallingConvention = CallingConvention.Cdecl, EntryPoint = "New", SetLastError = true), SuppressUnmanagedCodeSecurity]
  extern public static unsafe void* @new(System.UInt32 size);

  [DllImport("AACEncoder", CallingConvention = CallingConvention.Cdecl, EntryPoint = "Delete", SetLastError = true), SuppressUnmanagedCodeSecurity]
  extern public static unsafe void delete(void* memory);

  /// <summary>
  /// Implemented by the native encoder; the returned packet is released with
  /// DestroyPacket.
  /// </summary>
  [DllImport("AACEncoder"), SuppressUnmanagedCodeSecurity]
  extern public static unsafe global::Network.RawPacket* EncodeFrame(global::Encoder.AACEncoder* encoder, System.Byte* data, System.UInt32 length);

  /// <summary>
  /// The native function returns a one-byte bool. Without U1 the default four-byte marshaling would
  /// also read three unrelated bytes.
  /// </summary>
  [return: MarshalAs(UnmanagedType.U1)]
  [DllImport("AACEncoder"), SuppressUnmanagedCodeSecurity]
  extern public static unsafe System.Boolean Init(global::Encoder.AACEncoder* encoder);

  [DllImport("AACEncoder"), SuppressUnmanagedCodeSecurity]
  extern public static unsafe void Destroy(global::Encoder.AACEncoder* encoder);

  /// <summary>
  /// Builds an encoder in caller-supplied memory and returns the pointer that the constructor
  /// stores.
  /// </summary>
  [DllImport("AACEncoder"), SuppressUnmanagedCodeSecurity]
  extern public static unsafe global::Encoder.AACEncoder* Construct(global::Encoder.AACEncoder* encoder);

  /// <summary>
  /// Fills the caller's basic_string, which the caller must then destroy, as ToString does.
  /// </summary>
  [DllImport("AACEncoder"), SuppressUnmanagedCodeSecurity]
  extern public static unsafe std.basic_string* GetString(global::Encoder.AACEncoder* encoder, std.basic_string* result);

  [DllImport("AACEncoder"), SuppressUnmanagedCodeSecurity]
  extern public static unsafe global::Encoder.AACEncoder.OutputFormats GetOutputFormat(global::Encoder.AACEncoder* encoder);

  [DllImport("AACEncoder"), SuppressUnmanagedCodeSecurity]
  extern public static unsafe void SetOutputFormat(global::Encoder.AACEncoder* encoder, global::Encoder.AACEncoder.OutputFormats format);

  [DllImport("AACEncoder"), SuppressUnmanagedCodeSecurity]
  extern public static unsafe System.Int32 GetOutputBitrate(global::Encoder.AACEncoder* encoder);

  [DllImport("AACEncoder"), SuppressUnmanagedCodeSecurity]
  extern public static unsafe void SetOutputBitrate(global::Encoder.AACEncoder* encoder, System.Int32 value);

  [DllImport("AACEncoder"), SuppressUnmanagedCodeSecurity]
  extern public static unsafe System.Int32 GetInputBitsPerSample(global::Encoder.AACEncoder* encoder);

  [DllImport("AACEncoder"), SuppressUnmanagedCodeSecurity]
  extern public static unsafe void SetInputBitsPerSample(global::Encoder.AACEncoder* encoder, System.Int32 value);

  [DllImport("AACEncoder"), SuppressUnmanagedCodeSecurity]
  extern public static unsafe System.Int32 GetInputChannels(global::Encoder.AACEncoder* encoder);

  [DllImport("AACEncoder"), SuppressUnmanagedCodeSecurity]
  extern public static unsafe void SetInputChannels(global::Encoder.AACEncoder* encoder, System.Int32 value);

  [DllImport("AACEncoder"), SuppressUnmanagedCodeSecurity]
  extern public static unsafe System.Int32 GetInputSampleFrequency(global::Encoder.AACEncoder* encoder);

  [DllImport("AACEncoder"), SuppressUnmanagedCodeSecurity]
  extern public static unsafe void SetInputSampleFrequency(global::Encoder.AACEncoder* encoder, System.Int32 value);

  [DllImport("AACEncoder"), SuppressUnmanagedCodeSecurity]
  extern public static unsafe void DestroyPacket(global::Network.RawPacket* packet);
}

namespace GarriTor.Encoder
{
  /// <summary>
  /// OutputFormat maps these values to the native enum by comparison, not by cast, so these numbers
  /// need not match the native ones.
  /// </summary>
  public enum AACFormats : int
  {
    ADIF = 1, 
    
    ADTS = 0
  }
  
  /// <summary>
  /// Profile writes these numbers unchanged into the native instance, so they are the values stored
  /// natively.
  /// </summary>
  public enum AACProfiles : int
  {
    LTP = 4, 
    
    SRS = 3, 
    
    LC = 2, 
    
    MAIN = 1
  }
  
  public class AACEncoder : AudioEncoderBase
  {
    // Byte offsets into the native encoder instance.
    private const int ProfileOffset = 136;
    /// <summary>
    /// Both offsets must match the native object's layout; if it changes, SBR and Profile read and
    /// write the wrong fields with no error.
    /// </summary>
    private const int AudioObjectTypeOffset = 140;

    /// <summary>
    /// Only stored and returned here; no shown code passes it to the native encoder.
    /// </summary>
    private uint maxPacketSize;
    
    /// <summary>
    /// Set to null by the dispose paths, which makes a second Dispose do nothing.
    /// </summary>
    private unsafe global::Encoder.AACEncoder* encoder;
    
    private readonly DelegateManager delManager;
    
    public unsafe AACEncoder()
    {
      // The managed size of the native struct decides how many bytes are allocated before
      // Construct initializes them in place.
      encoder = NativeMethods.Construct((global::Encoder.AACEncoder*)NativeMethods.@new((uint)sizeof(global::Encoder.AACEncoder)));
      delManager = new DelegateManager();
    }
    
    ~AACEncoder()
    {
      // The finalizer path releases only native memory and leaves delManager alone, since other
      // managed objects may already be finalized.
      Dispose(false);
    }
    
    private unsafe void DisposeNative()
    {
      // Reading into a local, checking for null, then clearing the field keeps Destroy and delete
      // from running twice on one instance.
      global::Encoder.AACEncoder* t = encoder;
      if ((t != null)) {
        NativeMethods.Destroy(t);
        NativeMethods.delete(t);
        encoder = null;
      }
    }
    
    private unsafe void FinalizeNative()
    {
      global::Encoder.AACEncoder* t = encoder;
      if ((t != null)) {
        NativeMethods.Destroy(t);
        NativeMethods.delete(t);
        encoder = null;
      }
    }
    
    public virtual unsafe System.Boolean Init()
    {
      return NativeMethods.Init(encoder);
    }
    
    /// <summary>
    /// Encodes one frame of interleaved signed little-endian PCM, 1024 samples a channel at
    /// InputBitsPerSample; a shorter frame is the last one. Returns an empty array while the encoder
    /// holds its output back, and null when encoding fails or Init has not succeeded.
    /// </summary>
    public virtual unsafe byte[] EncodeFrame(byte[] data)
    {
      global::Network.RawPacket* packet;
      fixed (byte* bytes = data) {
        // The fixed block pins the array for the native call. An empty array gives a null pointer
        // with length 0, and a null array throws at data.Length.
        packet = NativeMethods.EncodeFrame(encoder, bytes, (uint)data.Length);
      }
      if (packet == null) {
        return null;
      }
      try {
        // Copies Size bytes into a managed array, so a packet of size 0 yields an empty array; the
        // finally releases the packet even if the copy throws.
        return new ReadOnlySpan<byte>(packet->Data, (int)packet->Size).ToArray();
      } finally {
        NativeMethods.DestroyPacket(packet);
      }
    }
    
    public virtual unsafe System.Int32 InputSampleFrequency
    {
      get { return NativeMethods.GetInputSampleFrequency(encoder); }
      set { NativeMethods.SetInputSampleFrequency(encoder, value); }
    }
    
    public virtual unsafe System.Int32 InputChannels
    {
      get { return NativeMethods.GetInputChannels(encoder); }
      set { NativeMethods.SetInputChannels(encoder, value); }
    }
    
    public virtual unsafe System.Int32 InputBitsPerSample
    {
      get { return NativeMethods.GetInputBitsPerSample(encoder); }
      set { NativeMethods.SetInputBitsPerSample(encoder, value); }
    }
    
    public virtual unsafe System.Int32 OutputBitrate
    {
      get { return NativeMethods.GetOutputBitrate(encoder); }
      set { NativeMethods.SetOutputBitrate(encoder, value); }
    }
    
    public unsafe AACFormats OutputFormat
    {
      get
      {
        // Any native value other than ADIF reads as ADTS.
        return NativeMethods.GetOutputFormat(encoder) == global::Encoder.AACEncoder.OutputFormats.ADIF
          ? AACFormats.ADIF
          : AACFormats.ADTS;
      }
      set
      {
        // Any value other than ADIF, including undefined casts, selects ADTS.
        if (value == AACFormats.ADIF) {
          NativeMethods.SetOutputFormat(encoder, global::Encoder.AACEncoder.OutputFormats.ADIF);
        } else {
          NativeMethods.SetOutputFormat(encoder, global::Encoder.AACEncoder.OutputFormats.ADTS);
        }
      }
    }
    
    public unsafe System.Boolean SBR
    {
      get
      {
        // True only when the stored object type is exactly AOT_SBR; any other type reads as false.
        return *(int*)((byte*)encoder + AudioObjectTypeOffset) == (int)global::UMC.AudioObjectType.AOT_SBR;
      }
      set
      {
        // Setting false writes AOT_UNDEF, which overwrites whatever object type was stored before.
        global::UMC.AudioObjectType objectType = value ? global::UMC.AudioObjectType.AOT_SBR : global::UMC.AudioObjectType.AOT_UNDEF;
        *(int*)((byte*)encoder + AudioObjectTypeOffset) = (int)objectType;
      }
    }
    
    public unsafe AACProfiles Profile
    {
      // The cast does no validation, so a native value outside the enum comes back as an unnamed
      // AACProfiles value.
      get { return (AACProfiles)(*(int*)((byte*)encoder + ProfileOffset)); }
      set { *(int*)((byte*)encoder + ProfileOffset) = (int)value; }
    }
    
    public virtual System.UInt32 MaxPacketSize
    {
      get { return maxPacketSize; }
      set { maxPacketSize = value; }
    }
    
    public override unsafe string ToString()
    {
      std.basic_string text;
      // The native call fills the uninitialized stack struct; the finally destroys it after its
      // text has been copied into a managed string.
      NativeMethods.GetString(encoder, &text);
      try {
        return new string(std.basic_string.StringText(&text));
      } finally {
        std.basic_string.StringDestroy(&text);
      }
    }
    
    public void Dispose()
    {
      Dispose(true);
      // The native memory is already freed, so suppressing finalization stops a later finalizer
      // pass from running Dispose(false).
      GC.SuppressFinalize(this);
    }
    
    unsafe virtual protected void Dispose(System.Boolean disposing)
    {
      // disposing is false only when called from the finalizer.
      if (!disposing) {
        FinalizeNative();
      } else {
        try {
          DisposeNative();
        } finally {
          ((IDisposable)delManager).Dispose();
        }
      }
    }
  }
}
