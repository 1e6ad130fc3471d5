/*
 * Declares the event handler signatures and the handler interface CommandPacketRouter routes
 * incoming packets to.
 */
namespace Communication
{
	public delegate void CommandReceivedEventHandler(object sender, CommandReceivedEventArgs e);

	public delegate void DataReceivedEventHandler(object sender, DataReceivedEventArgs e);

	public interface IServerNotificationHandler
	{
		CommandPacket Route(CommandPacket command);
	}
}
