// The native encoder that NativeMethods binds: it keeps the settings and hands the AAC encoding on to libavcodec.
#include <algorithm>
#include <cstddef>
#include <cstdint>
#include <new>
extern "C" {
#include <libavcodec/avcodec.h>
}
#include "AudioObjectType.h"

namespace Encoder {
class AACEncoder {
public:
  enum OutputFormats { ADIF, ADTS };

  ~AACEncoder() { avcodec_free_context(&context); }

  bool Init()
  {
    avcodec_free_context(&context);
    if (bitsPerSample != 8 && bitsPerSample != 16 && bitsPerSample != 24 && bitsPerSample != 32)
      return false;
    const AVCodec* codec = avcodec_find_encoder(AV_CODEC_ID_AAC);
    context = avcodec_alloc_context3(codec);
    context->sample_rate = sampleFrequency;
    av_channel_layout_default(&context->ch_layout, channels);
    context->bit_rate = bitrate;
    context->sample_fmt = AV_SAMPLE_FMT_FLTP;
    context->profile = objectType == UMC::AOT_SBR ? FF_PROFILE_AAC_HE : profile - 1;
    context->strict_std_compliance = FF_COMPLIANCE_EXPERIMENTAL;
    // This libavcodec opens SSR and HE-AAC without encoding them, so only the profiles it encodes go on.
    int encoded[] = { FF_PROFILE_AAC_MAIN, FF_PROFILE_AAC_LOW, FF_PROFILE_AAC_LTP };
    if (std::count(encoded, encoded + 3, context->profile) && avcodec_open2(context, codec, nullptr) == 0)
      return true;
    avcodec_free_context(&context);
    return false;
  }

  OutputFormats format = ADTS;
  int sampleFrequency = 44100, channels = 2, bitsPerSample = 16, bitrate = 128000;
  AVCodecContext* context = nullptr;
  // The managed wrapper writes profile and objectType at fixed offsets; these bytes keep them there.
  unsigned char reserved[104];
  int profile = 2; // numbered as AACProfiles: 1 MAIN, 2 LC, 3 SSR, 4 LTP
  UMC::AudioObjectType objectType = UMC::AOT_UNDEF;
};
static_assert(offsetof(AACEncoder, profile) == 136 && offsetof(AACEncoder, objectType) == 140, "offsets the wrapper writes");
static_assert(sizeof(AACEncoder) == 144, "size of the C# struct Encoder.AACEncoder");
}

using Encoder::AACEncoder;

#define SETTING(Name, field) \
  int Get##Name(AACEncoder* encoder) { return encoder->field; } \
  void Set##Name(AACEncoder* encoder, int value) { encoder->field = value; }

extern "C" {
void* New(uint32_t size) { return ::operator new(size); }
void Delete(void* memory) { ::operator delete(memory); }
AACEncoder* Construct(AACEncoder* encoder) { return new (encoder) AACEncoder(); }
void Destroy(AACEncoder* encoder) { encoder->~AACEncoder(); }
bool Init(AACEncoder* encoder) { return encoder->Init(); }
AACEncoder::OutputFormats GetOutputFormat(AACEncoder* encoder) { return encoder->format; }
void SetOutputFormat(AACEncoder* encoder, AACEncoder::OutputFormats format) { encoder->format = format; }
SETTING(OutputBitrate, bitrate)
SETTING(InputBitsPerSample, bitsPerSample)
SETTING(InputChannels, channels)
SETTING(InputSampleFrequency, sampleFrequency)
}
