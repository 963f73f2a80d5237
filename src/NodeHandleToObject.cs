/*
 * Holds one static map from native pointers to objects, plus a separate static lock object.
 */
using System;
using System.Collections.Generic;

namespace PylonC.NET
{
  internal static class NodeHandleToObject
  {
    internal static Dictionary<IntPtr, object> map = new Dictionary<IntPtr, object>();
    internal static object map_lock = new object();
  }
}
