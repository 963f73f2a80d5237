/*
 * Gives node callback handles a distinct type that adds nothing to HandleBase.
 */
namespace PylonC.NET
{
  public class NODE_CALLBACK_HANDLE : HandleBase
  {
  }
}
