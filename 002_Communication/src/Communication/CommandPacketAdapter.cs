/*
 * Maps commands in both directions between the application's plain values and the serializer's
 * DataValue trees. Going out, each parameter is named by its position and converted recursively. A
 * null stays an untyped null, an array becomes an array of element values, a type the class
 * mapping marks as an object becomes one value per public instance field, and anything else is
 * carried as it is. Coming back, the same shapes are rebuilt, and an enum that arrives as a string
 * is parsed by member name.
 */
using System;
using System.Reflection;

namespace Communication
{
  /// <summary>
  /// Converts between CommandPacket (plain .NET values) and DataPacket (typed data values for the serializer):
  /// arrays and objects become nested data values, and enums, which the serializer reads back as member names,
  /// become enum values again.
  /// </summary>
  public class CommandPacketAdapter
  {
    private const string PARAMETER_NAME_PREFIX = "p";

    public DataPacket TransformToDataPacket(CommandPacket command)
    {
      if (command == null)
      {
        throw new ArgumentNullException("command");
      }

      var dataValues = new DataValue[command.Parameters.Length];
      for (int i = 0; i < dataValues.Length; i++)
      {
        // Names follow position only, so the receiver matches parameters by order; the third
        // parameter, for example, is named p2.
        dataValues[i] = ToDataValue(PARAMETER_NAME_PREFIX + i, command.Parameters[i]);
      }

      return new DataPacket(command.CommandName, command.ControllerIndex, command.ChannelIndex, command.DeviceIndex,
        command.IsException, dataValues);
    }

    public CommandPacket TransformToCommandPacket(DataPacket dataPacket)
    {
      if (dataPacket == null)
      {
        throw new ArgumentNullException("dataPacket");
      }

      var parameters = new object[dataPacket.DataValues.Length];
      for (int i = 0; i < parameters.Length; i++)
      {
        parameters[i] = FromDataValue(dataPacket.DataValues[i]);
      }

      return new CommandPacket(dataPacket.CommandName, dataPacket.ControllerIndex, dataPacket.ChannelIndex,
        dataPacket.DeviceIndex, dataPacket.IsException, parameters);
    }

    private static DataValue ToDataValue(string name, object value)
    {
      if (value == null)
      {
        // A null has no runtime type, so it keeps its name and is tagged as object.
        return new DataValue(typeof(object), name, null);
      }

      Type type = value.GetType();
      if (value is Array)
      {
        var array = (Array)value;
        var elements = new DataValue[array.Length];
        for (int i = 0; i < elements.Length; i++)
        {
          elements[i] = ToDataValue(String.Empty, array.GetValue(i));
          // An element's runtime type can differ from the declared element type, as with an int
          // inside an object[]. The element is then retagged with the declared type so that the
          // array type can be rebuilt. Null elements keep their object tag.
          if (elements[i].Type != type.GetElementType() && elements[i].Value != null)
          {
            elements[i] = new DataValue(type.GetElementType(), String.Empty, elements[i].Value);
          }
        }
        return new DataValue(type, name, elements);
      }

      if (CommunicationClassMapping.IsObjectType(type))
      {
        FieldInfo[] fields = type.GetFields(BindingFlags.Public | BindingFlags.Instance);
        var members = new DataValue[fields.Length];
        for (int i = 0; i < fields.Length; i++)
        {
          members[i] = ToDataValue(fields[i].Name, fields[i].GetValue(value));
        }
        return new DataValue(type, name, members);
      }

      return new DataValue(type, name, value);
    }

    private static object FromDataValue(DataValue dataValue)
    {
      object value = dataValue.Value;
      Type type = dataValue.Type;

      if (value == null)
      {
        return null;
      }

      if (type.IsArray && value is DataValue[])
      {
        var elements = (DataValue[])value;
        // The array gets the declared element type and is filled slot by slot, so nested arrays
        // and objects are rebuilt recursively.
        Array array = Array.CreateInstance(type.GetElementType(), elements.Length);
        for (int i = 0; i < elements.Length; i++)
        {
          array.SetValue(FromDataValue(elements[i]), i);
        }
        return array;
      }

      if (value is DataValue[])
      {
        // Needs a struct or a public parameterless constructor. Members with no matching public
        // field are skipped, and fields that were not sent keep their defaults.
        object result = Activator.CreateInstance(type);
        foreach (DataValue member in (DataValue[])value)
        {
          FieldInfo field = type.GetField(member.Name, BindingFlags.Public | BindingFlags.Instance);
          if (field != null)
          {
            field.SetValue(result, FromDataValue(member));
          }
        }
        return result;
      }

      if (type.IsEnum && value is string)
      {
        // Enum.Parse is case-sensitive here and throws for a name that the enum lacks.
        return Enum.Parse(type, (string)value);
      }

      return value;
    }
  }
}
