/*
 * Abstract base for an ATA controller that holds its channels, its nested sub-controllers, and a
 * description and friendly name fixed at construction. RescanDevices walks this tree depth-first:
 * each of its own channels is initialised with the master location and then rescanned, and only
 * after that is each sub-controller asked to do the same. The lists are handed out directly, so
 * callers fill them.
 */
using System.Collections.Generic;

namespace ATADevices
{
  public abstract class ATAController
  {
    List<ATAChannel> __Channels;
    List<ATAController> __SubControllers;
    string __Description;
    string __FriendlyName ;

    public ATAController(string ADescription, string AFriendlyName)
    {
      __Channels = new List<ATAChannel>();
      __Description = ADescription;
      __FriendlyName = AFriendlyName;
      __SubControllers = new List<ATAController>();
    }

    public string FriendlyName
    {
      get { return __FriendlyName; }
    }

    public string Description
    {
      get { return __Description; }
    }

    public List<ATAChannel> Channels
    {
      get { return __Channels; }
    }

    public List<ATAController> SubControllers
    {
      get { return __SubControllers; }
    }
    public void RescanDevices()
    {
      foreach (ATAChannel Channel in this.Channels)
      {
        Channel.InitChannel(ATADeviceLocation.dlMaster);
        Channel.Rescan();
      }
      foreach (ATAController ctrl in this.SubControllers)
        ctrl.RescanDevices();
    }
  }
}
