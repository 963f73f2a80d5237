/*
 * Gives file handles a distinct type that adds nothing to HandleBase.
 */
namespace PylonC.NET
{
  public class GENAPI_FILE_HANDLE : HandleBase
  {
  }
}
