/*
 * Plain exception type with an optional message and no extra data.
 */
using System;

namespace Communication.Tcp
{
  public class MissingGatewayException : Exception
  {
    public MissingGatewayException()
    {
    }  

    public MissingGatewayException(String message)
      : base(message)
    {
    }  
  }
}
