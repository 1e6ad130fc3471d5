/*
 * CommunicationException subtype that ConnectionThread catches from connect attempts; its
 * constructors pass message and inner exception unchanged to the base.
 */
using System;

namespace Communication.Tcp
{
  public class TcpCommunicationException : CommunicationException
  {
    public TcpCommunicationException()
    {
    }

    public TcpCommunicationException(String message)
      : base(message)
    {
    }

    public TcpCommunicationException(String message, Exception innerException)
      : base(message, innerException)
    {
    }
  }
}
