/*
 * Wraps an exception's message in a DataValue typed as string and labelled with the Exception
 * type's name; a null exception throws ArgumentNullException.
 */
using System;

using Communication.Tcp;

namespace Communication.Services
{
  internal static class CommunicationHelper
  {
    internal static DataValue CreateExceptionDataValue(Exception exception)
    {
      if(exception == null)
      {
        throw new ArgumentNullException("exception");
      }

      DataValue result = new DataValue(
          typeof(string), 
          typeof(Exception).Name,
          exception.Message);

      return result;
    }
  }
}
