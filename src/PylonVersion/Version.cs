/*
 * Keeps the version as compile-time constants, giving each part both as an Int32 and as a matching
 * string, plus a comment string.
 */
using System;

namespace PylonVersion
{
  internal class Version
  {
    public const Int32 MAJOR = 5;
    public const Int32 MINOR = 2;
    public const Int32 SUBMINOR = 0;
    public const Int32 BUILD = 13457;
    public const string STRING_MAJOR = "5";
    public const string STRING_MINOR = "2";
    public const string STRING_SUBMINOR = "0";
    public const string STRING_BUILD = "13457";
    public const string STRING_COMMENT = "GVMB0011";
  }
}
