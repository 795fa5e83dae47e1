// The native encoder that NativeMethods binds: it keeps the settings and hands the AAC encoding on to libavcodec.
#include <algorithm>
#include <cstddef>
#include <cstdint>
#include <new>
#include <string>
#include <vector>
extern "C" {
#include <libavcodec/avcodec.h>
}
#include "AudioObjectType.h"

namespace Network {
struct RawPacket {
  uint8_t* data;
  uint32_t size;
};
}

namespace Encoder {
class AACEncoder {
public:
  enum OutputFormats { ADIF, ADTS };

  ~AACEncoder() { Close(); }

  void Close()
  {
    avcodec_free_context(&context);
    av_frame_free(&frame);
    av_packet_free(&packet);
  }

  bool Init()
  {
    Close();
    adifWritten = false;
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
    if (std::count(encoded, encoded + 3, context->profile) && avcodec_open2(context, codec, nullptr) == 0) {
      frame = av_frame_alloc();
      packet = av_packet_alloc();
      return true;
    }
    Close();
    return false;
  }

  // Takes one frame of interleaved signed little-endian PCM; a frame shorter than the encoder's is the last one.
  Network::RawPacket* EncodeFrame(const uint8_t* data, uint32_t length)
  {
    if (!context)
      return nullptr;
    int bytes = bitsPerSample / 8, channels = context->ch_layout.nb_channels;
    av_frame_unref(frame);
    frame->nb_samples = length / bytes / channels;
    frame->format = context->sample_fmt;
    av_channel_layout_copy(&frame->ch_layout, &context->ch_layout);
    if (frame->nb_samples && av_frame_get_buffer(frame, 0) < 0)
      return nullptr;
    for (int i = 0; i < frame->nb_samples; i++)
      for (int c = 0; c < channels; c++, data += bytes) {
        uint32_t sample = 0;
        for (int b = 0; b < bytes; b++)
          sample |= uint32_t(data[b]) << (32 - bitsPerSample + 8 * b);
        ((float*)frame->data[c])[i] = int32_t(sample) / 2147483648.0f;
      }
    if (frame->nb_samples && avcodec_send_frame(context, frame) < 0)
      return nullptr;
    if (frame->nb_samples < context->frame_size && avcodec_send_frame(context, nullptr) < 0)
      return nullptr;

    std::vector<uint8_t> out;
    uint64_t bits = 0;
    int count = 0;
    auto put = [&](uint32_t value, int width) {
      bits = bits << width | value;
      for (count += width; count >= 8; count -= 8)
        out.push_back(uint8_t(bits >> (count - 8)));
    };
    int rate = 0;
    while (rate < 12 && SampleRates[rate] != context->sample_rate)
      rate++;
    int result;
    while ((result = avcodec_receive_packet(context, packet)) == 0) {
      if (format == ADIF && !adifWritten) {
        put('A' << 24 | 'D' << 16 | 'I' << 8 | 'F', 32);
        put(1, 4); // no copyright id, copy, not home, variable bit rate
        put(context->bit_rate, 23);
        put(0, 4); // one program config element
        put(0, 4); // its instance tag
        put(context->profile, 2); // object type - 1
        put(rate, 4);
        put(1, 4); // one front element
        put(0, 4 + 4 + 2 + 3 + 4 + 1 + 1 + 1); // no side, back, LFE, data or coupling elements, no mixdown
        put(channels == 2, 1); // a channel pair element for stereo
        put(0, 4 + 2 + 8); // element tag, byte alignment, no comment
        adifWritten = true;
      } else if (format != ADIF) {
        put(0xFFF, 12);
        put(1, 4); // MPEG-4, layer 0, no CRC
        put(context->profile, 2); // object type - 1
        put(rate, 4);
        put(0, 1);
        put(channels == 8 ? 7 : channels, 3);
        put(0, 4);
        put(packet->size + 7, 13);
        put(0x7FF, 11);
        put(0, 2);
      }
      out.insert(out.end(), packet->data, packet->data + packet->size);
      av_packet_unref(packet);
    }
    if (result != AVERROR(EAGAIN) && result != AVERROR_EOF)
      return nullptr;
    uint8_t* bytesOut = new uint8_t[out.size()];
    std::copy(out.begin(), out.end(), bytesOut);
    return new Network::RawPacket{ bytesOut, uint32_t(out.size()) };
  }

  // For example "AAC LC ADTS, 44100 Hz, 2 channels, 16 bits, 128000 bit/s".
  std::string GetString() const
  {
    const char* profiles[] = { "MAIN", "LC", "SSR", "LTP" };
    std::string name = profile >= 1 && profile <= 4 ? profiles[profile - 1] : std::to_string(profile);
    return "AAC " + name + (objectType == UMC::AOT_SBR ? " SBR " : " ") + (format == ADIF ? "ADIF, " : "ADTS, ")
      + std::to_string(sampleFrequency) + " Hz, " + std::to_string(channels) + " channels, "
      + std::to_string(bitsPerSample) + " bits, " + std::to_string(bitrate) + " bit/s";
  }

  static constexpr int SampleRates[] = { 96000, 88200, 64000, 48000, 44100, 32000, 24000, 22050, 16000, 12000, 11025, 8000, 7350 };

  OutputFormats format = ADTS;
  int sampleFrequency = 44100, channels = 2, bitsPerSample = 16, bitrate = 128000;
  AVCodecContext* context = nullptr;
  AVFrame* frame = nullptr;
  AVPacket* packet = nullptr;
  bool adifWritten = false;
  // The managed wrapper writes profile and objectType at fixed offsets; these bytes keep them there.
  unsigned char reserved[87];
  int profile = 2; // numbered as AACProfiles: 1 MAIN, 2 LC, 3 SSR, 4 LTP
  UMC::AudioObjectType objectType = UMC::AOT_UNDEF;
};
static_assert(offsetof(AACEncoder, profile) == 136 && offsetof(AACEncoder, objectType) == 140, "offsets the wrapper writes");
static_assert(sizeof(AACEncoder) == 144, "size of the C# struct Encoder.AACEncoder");
static_assert(sizeof(std::string) == 32, "size of the C# struct std.basic_string");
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
Network::RawPacket* EncodeFrame(AACEncoder* encoder, const uint8_t* data, uint32_t length) { return encoder->EncodeFrame(data, length); }
std::string* GetString(AACEncoder* encoder, std::string* result) { return new (result) std::string(encoder->GetString()); }
const char* StringText(std::string* text) { return text->c_str(); }
void StringDestroy(std::string* text) { text->~basic_string(); }
void DestroyPacket(Network::RawPacket* packet)
{
  delete[] packet->data;
  delete packet;
}
AACEncoder::OutputFormats GetOutputFormat(AACEncoder* encoder) { return encoder->format; }
void SetOutputFormat(AACEncoder* encoder, AACEncoder::OutputFormats format) { encoder->format = format; }
SETTING(OutputBitrate, bitrate)
SETTING(InputBitsPerSample, bitsPerSample)
SETTING(InputChannels, channels)
SETTING(InputSampleFrequency, sampleFrequency)
}
