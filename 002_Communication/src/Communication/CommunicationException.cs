/*
 * Defines the communication layer's exception type, whose three constructors pass the message and
 * inner exception through to Exception.
 */
using System;

namespace Communication
{
  /// <summary>
  /// Тип исключения
  /// </summary>
  public class CommunicationException : Exception
  {
    public CommunicationException()
    {
    }

    public CommunicationException(string message) : base(message)
    {
    }

    public CommunicationException(string message, Exception innerException) : base(message, innerException)
    {
    }
  }
}
