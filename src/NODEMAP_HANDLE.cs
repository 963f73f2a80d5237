/*
 * Gives node map handles a distinct type that adds nothing to HandleBase.
 */
namespace PylonC.NET
{
  public class NODEMAP_HANDLE : HandleBase
  {
  }
}
