/*
 * Routes command packets to discovered Ethernet units through one MultipleTcpPacketManager and
 * turns errors reported by a unit into exceptions. Send picks a path by command name. Names in the
 * quick-command list are turned into raw bytes by QuickCommandSerializer, and all others are
 * turned into DataPackets by CommandPacketAdapter; both paths convert the answer back into a
 * CommandPacket. Initialize makes the manager listen once, and Stop and Reconnect pass straight
 * through to it. The manager's discovery and port-conflict events are forwarded to this class's
 * own subscribers.
 */
using System;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Net.Sockets;
using Common.EthernetUnitsDiscovery;
using Communication.Tcp;

namespace Communication
{
  public class MultipleCommandPacketRouter
  {
    private readonly MultipleTcpPacketManager __PacketManager;

    private bool __IsInitialized;

    /// <summary>
    /// Command names that take the raw byte path; Contains matches them by exact, case-sensitive
    /// string equality.
    /// </summary>
    private readonly string[] __QuickCommands;

    public event UnitFoundDelegate UnitFound;

    public event PortInUseDelegate PortInUse;

    public MultipleCommandPacketRouter(string[] quickCommands)
    {
      if (quickCommands == null)
      {
        throw new ArgumentNullException("quickCommands");
      }

      __QuickCommands = quickCommands;
      __PacketManager = new MultipleTcpPacketManager();
      __PacketManager.UnitFound += new UnitFoundDelegate(PacketManager_UnitFound);
      __PacketManager.PortInUse += new PortInUseDelegate(PacketManager_PortInUse);
      __IsInitialized = false;
    }

    public FoundEthernetUnit[] AvailableUnits
    {
      get
      {
        // Returns a new array of the units currently in the manager's map, so later changes to the
        // map do not alter it.
        return __PacketManager.UnitToGatewayMap.Keys.ToArray();
      }
    }

    #region SendCommand() methods

    protected CommandPacket SendQuickCommand(FoundEthernetUnit unit, CommandPacket command)
    {
      QuickCommandSerializer commandAdapter = new QuickCommandSerializer();
      byte[] quickCommandData = commandAdapter.TransformToBytes(command);
      byte[] answerQuickCommandData = __PacketManager.SendQuickCommand(unit, quickCommandData);

      // A null answer from the manager is returned as null rather than thrown, so callers of Send
      // can receive null.
      if (answerQuickCommandData == null)
      {
        return null;
      }

      CommandPacket answerCommand = commandAdapter.ToCommonAnswer(answerQuickCommandData);

      // An answer flagged as an exception becomes ErrorOnUnitException. Its message is the fixed
      // prefix followed by the first parameter when that parameter is a string; any other
      // parameter type leaves only the prefix.
      if (answerCommand.IsException)
      {
        string exceptionMessage = "[Cossack Unit] ";

        if (answerCommand.Parameters.Length > 0 && answerCommand.Parameters[0] is String)
        {
          exceptionMessage += (String)answerCommand.Parameters[0];
        }

        throw new ErrorOnUnitException(exceptionMessage);
      }

      return answerCommand;      
    }

    protected CommandPacket SendStandardCommand(FoundEthernetUnit unit, CommandPacket command)
    {
      CommandPacketAdapter commandAdapter = new CommandPacketAdapter();
      DataPacket dataPacket = commandAdapter.TransformToDataPacket(command);
      DataPacket answerDataPacket = __PacketManager.Send(unit, dataPacket); 

      if (answerDataPacket == null)
      {
        // The standard path has the same null-answer and exception rules as the quick path; only
        // the serialization differs.
        return null;
      }

      CommandPacket answerCommand = commandAdapter.TransformToCommandPacket(answerDataPacket);

      if (answerCommand.IsException)
      {
        string exceptionMessage = "[Cossack Unit] ";

        if (answerCommand.Parameters.Length > 0 && answerCommand.Parameters[0] is String)
        {
          exceptionMessage += (String)answerCommand.Parameters[0];
        }

        throw new ErrorOnUnitException(exceptionMessage);
      }

      return answerCommand;
    }

    #endregion

    #region MultipleCommandRouter Public

    public void Initialize()
    {
      // The flag lets Listen run at most once. Stop does not reset it, so calling Initialize after
      // Stop does not listen again.
      if (__IsInitialized)
      {
        return;
      }

      __PacketManager.Listen();
      __IsInitialized = true;
    }

    public bool IsConnected(FoundEthernetUnit unit)
    {
      Contract.Requires<ArgumentNullException>(unit != null);

      // Unknown units report false, and so do units mapped to a null gateway.
      if (!__PacketManager.UnitToGatewayMap.ContainsKey(unit))
      {
        return false;
      }

      OneUnitTcpPacketGateway gateway = __PacketManager.UnitToGatewayMap[unit];

      if (gateway != null)
      {
        return gateway.IsConnected;
      }

      return false;
    }
    
    public CommandPacket Send(FoundEthernetUnit unit, CommandPacket command)
    {
      // two types of command are routed here:
      //   - common commands that are marshalled by CommandPacketAdapter class and are sent as DataPackets; 
      //   - quick commands that are marshalled by QuickCommandSerializer class and are sent as raw byte packets.

      CommandPacket answerCommand;
    
      // Only an exact name match selects the quick path; every other name, including unknown ones,
      // takes the DataPacket path.
      if (__QuickCommands.Contains(command.CommandName))
      { 
        answerCommand = SendQuickCommand(unit, command);
      }
      else
      {
        answerCommand = SendStandardCommand(unit, command);
      }

      return answerCommand;
    }

    public void Stop()
    {
      __PacketManager.Stop();
    }

    public void UpdateIPFilter(string newIPFilter)
    {
      if (newIPFilter == null)
      {
        throw new ArgumentNullException("newIPFilter");
      }

      __PacketManager.UpdateIPFilter(newIPFilter);
    }

    public void Reconnect()
    {
      __PacketManager.Reconnect();
    }

    #endregion

    #region Event listeners

    private void PacketManager_UnitFound(FoundEthernetUnit unit)
    {
      if (UnitFound != null)
      {
        UnitFound(unit);
      }
    }

    private Boolean PacketManager_PortInUse(ProtocolType protocol, int portNumber)
    {
      // With no subscriber the answer is false. With several subscribers, the multicast delegate
      // returns the last handler's result.
      if (PortInUse != null)
      {
        return PortInUse(protocol, portNumber);
      }

      return false;
    }

    #endregion
  }
}
