/*
 * Turns native device callbacks into a managed event: the constructor wraps
 * DeviceCallbackHandlerImpl in a Pylon.DeviceCallback delegate, and each call wraps the raw
 * pointer in a new PYLON_DEVICE_HANDLE and raises CallbackEvent.
 */
namespace PylonC.NET
{
  public class DeviceCallbackHandler
  {
    /// <summary>
    /// Delegate given to the native side; it lives as long as this handler does.
    /// </summary>
    internal Pylon.DeviceCallback m_deviceCallbackApi;

    public DeviceCallbackHandler()
    {
      m_deviceCallbackApi = new Pylon.DeviceCallback(DeviceCallbackHandlerImpl);
    }

    public delegate void DeviceCallback(PYLON_DEVICE_HANDLE hDev);
    public event DeviceCallback CallbackEvent;
    
    internal void DeviceCallbackHandlerImpl(System.IntPtr hDev)
    {
      PYLON_DEVICE_HANDLE h = new PYLON_DEVICE_HANDLE();
      h.handle = hDev;
      OnCallbackEvent(h);
    }

    protected void OnCallbackEvent(PYLON_DEVICE_HANDLE hDev) 
    {
      // With no subscribers, the call does nothing.
      if (null != CallbackEvent)
      {
          CallbackEvent(hDev);
      }
    }
  }
}
