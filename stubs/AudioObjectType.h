// Stand-in for Intel UMC's AudioObjectType, which can't be had here: only the two values this project uses.
#pragma once

namespace UMC {
enum AudioObjectType { AOT_UNDEF = 0, AOT_SBR = 5 };
}
