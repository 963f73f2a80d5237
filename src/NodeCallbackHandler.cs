/*
 * Turns native node callbacks into a managed event: the constructor wraps NodeCallbackHandlerImpl
 * in a GenApi.NodeCallback delegate, and each call wraps the raw pointer in a new NODE_HANDLE and
 * raises CallbackEvent.
 */
namespace PylonC.NET
{
  public class NodeCallbackHandler
  {
    internal GenApi.NodeCallback m_nodeCallbackApi;

    public NodeCallbackHandler()
    {
      m_nodeCallbackApi = new GenApi.NodeCallback(NodeCallbackHandlerImpl);
    }

    public delegate void NodeCallback(NODE_HANDLE hNode);
    public event NodeCallback CallbackEvent;
    
    internal void NodeCallbackHandlerImpl(System.IntPtr hNode)
    {
      NODE_HANDLE h = new NODE_HANDLE();
      h.handle = hNode;
      OnCallbackEvent(h);
    }

    protected void OnCallbackEvent(NODE_HANDLE hNode) 
    {
      // With no subscribers, the call does nothing.
      if (null != CallbackEvent)
      {
          CallbackEvent(hNode);
      }
    }
  }
}
