// Stand-in for Intel UMC's AudioObjectType, which can't be had here: only the two values this project uses.
namespace UMC
{
  internal enum AudioObjectType : int
  {
    AOT_UNDEF = 0,

    AOT_SBR = 5
  }
}
