/*
 * Warning flags, each a distinct power of two, so they combine with bitwise OR:
 * SensorHeightDoNotMatch plus RegionsDoNotMatch gives 5.
 */
using System;

namespace TorleTo.DataProcessing
{
    [Flags]
    public enum Warnings
    { None = 0,
      SensorHeightDoNotMatch = 1, 
      SensorWidthtDoNotMatch = 2,  
      RegionsDoNotMatch = 4, 
      BlemishValueOutOfBoundWidth = 8,
      BlemishValueOutOfBoundHeight = 16,
      OrientationNotEqual = 32,
      NoBinning = 64,
      BadData = 128,
      NoRegions = 256,
      SoftwareBinningCanNotUsedInLastFrame = 512
    }
}
