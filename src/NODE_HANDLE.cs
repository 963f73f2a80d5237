/*
 * Gives node handles a distinct type that adds nothing to HandleBase.
 */
namespace PylonC.NET
{
  public class NODE_HANDLE : HandleBase
  {
  }
}
