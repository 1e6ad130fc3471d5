/*
 * Hands out increasing 64-bit ids starting at 1; the Synchronized attribute makes concurrent Get
 * calls run one at a time.
 */
using System;
using System.Runtime.CompilerServices;

namespace Communication
{
  public static class UniqueIdGenerator
  {
    private static Int64 __LastId;

    [MethodImpl(MethodImplOptions.Synchronized)]
    internal static Int64 Get()
    {
      __LastId++;      
      return __LastId;
    }
  }
}
