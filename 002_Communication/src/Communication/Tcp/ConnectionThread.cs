/*
 * Background job that keeps TCP gateways to known units connected by polling a map it shares with
 * its creator, roughly every 200 ms. Every access to the map takes the lock object passed in. Each
 * pass copies the keys and tries to connect each disconnected gateway outside the lock, then
 * removes under the lock every unit whose attempt threw.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Common;
using Common.EthernetUnitsDiscovery;

namespace Communication.Tcp
{
  [ManageableJobStopableAttribute()]
  internal class ConnectionThread : ManagableThreadJob
  {
    private Dictionary<FoundEthernetUnit, OneUnitTcpPacketGateway> __UnitToGatewayMap;

    private readonly object __UnitToGatewayMapLock;

    internal ConnectionThread(Dictionary<FoundEthernetUnit, OneUnitTcpPacketGateway> unitToGatewayMap, object lockObject)
    {
      if (unitToGatewayMap == null)
      {
        throw new ArgumentNullException("unitToGatewayMap");
      }

      __UnitToGatewayMap = unitToGatewayMap;
      __UnitToGatewayMapLock = lockObject;
    }

    protected override void JobProc(object Context)
    {
      List<FoundEthernetUnit> unitsToRemove = new List<FoundEthernetUnit>();
      List<FoundEthernetUnit> units = new List<FoundEthernetUnit>();

      // Any error from a whole pass is swallowed, so the loop keeps running until the completion
      // status becomes Stop.
      while (CompleteonStatus != JobCompleteonStatus.Stop)
      {
        try
        {
          // Keys are copied under the lock, so the map can change during slow connect calls
          // without breaking the enumeration.
          lock (__UnitToGatewayMapLock)
          {
            units.Clear();
            foreach (FoundEthernetUnit unit in __UnitToGatewayMap.Keys)
            {
              units.Add(unit); // Done this way to avoid creating a copy of the internal Dictionary Key collection.
            }
          }

          foreach (FoundEthernetUnit unit in units)
          {
            try
            {
              OneUnitTcpPacketGateway gateway;
              lock (__UnitToGatewayMapLock)
              {
                gateway = __UnitToGatewayMap[unit];
              }

              // Null gateways are skipped and stay in the map. If another thread removed the unit
              // meanwhile, the lookup throws, the unit is queued, and the later Remove does
              // nothing.
              if (gateway != null && gateway.IsConnected == false)
              {
                gateway.ConnectToServer();
              }
            }
            catch (TcpCommunicationException)
            {
              unitsToRemove.Add(unit);
            }
            catch (Exception)
            {
              unitsToRemove.Add(unit);
            }
          }

          lock (__UnitToGatewayMapLock)
          {
            foreach (FoundEthernetUnit unit in unitsToRemove)
            {
              __UnitToGatewayMap.Remove(unit);
            }
          }

          unitsToRemove.Clear();
        }
        catch (Exception)
        {
        }

        Thread.Sleep(200);
      }
    }

    internal void Start()
    {
      Start(null);
    }

    public override void Stop()
    {
      // Aborts the worker thread first; base Stop is skipped when the job was never initialized.
      __TargetThread.Abort();

      if (__State != ManageableThreadJobState.Unititialized)
      {
        base.Stop();
      }
    }
  }
}
