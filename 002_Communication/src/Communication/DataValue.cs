/*
 * Holds one named, typed value, optionally tagged with a reference id, and compares two such
 * values by content. Equality checks type, then name, then value, then reference id, and stops at
 * the first difference. When both values are DataValue arrays, it compares them element by element
 * and recurses through Equals, so nested structures compare by content rather than by array
 * identity.
 */
using System;
using System.Diagnostics;

namespace Communication
{
  [DebuggerDisplay("Type = {Type.Name}, Name = {Name}, ReferenceId = {ReferenceId}, Value = {Value.ToString()}")]
  public sealed class DataValue
  {
    private readonly Type __Type;

	  private readonly String __Name;

	  private readonly Object __Value;

	  private readonly UInt32 __ReferenceId;

    public DataValue(Type type, String name, Object value)
    {
      if (type == null)
      {
        throw new ArgumentNullException("type");
      }

      if (name == null)
      {
        throw new ArgumentNullException("name");
      }

      __Type = type;
      __Name = name;
      __Value = value;
    }

    public DataValue(Type type, String name, Object value, UInt32 referenceId)
      : this(type, name, value)
    {
      // A nonzero reference id is accepted only for reference types. For example, type int with
      // referenceId 3 throws, while int with 0 or string with 3 is accepted. The three-argument
      // constructor leaves the id at 0.
      if (type.IsValueType && referenceId > 0)
      {
        throw new ArgumentException(null, "type/referenceId");
      }

      __ReferenceId = referenceId;
    }

    public Type Type
    {
      get
      {
        return __Type;
      }
    }

    public String Name
    {
      get
      {
        return __Name;
      }
    }

    public Object Value
    {
      get
      {
        return __Value;
      }
    }

    public UInt32 ReferenceId
    {
      get
      {
        return __ReferenceId;
      }
    }

    public override Boolean Equals(Object obj)
    {
      DataValue dataValue = obj as DataValue;

      if (dataValue == null)
      {
        return false;
      }

      if (__Type != dataValue.__Type)
      {
        if (__Type == null)
        {
          return false;
        }

        if (__Type.Equals(dataValue.__Type) == false)
        {
          return false;
        }
      }

      if (__Name == null)
      {
        if (dataValue.__Name != null)
        {
          return false;
        }
      }
      else
      {
        if (__Name.Equals(dataValue.__Name) == false)
        {
          return false;
        }
      }

      // Two different array objects of the same length with pairwise-equal elements count as
      // equal. Arrays of different lengths fail at once.
      if (__Value is DataValue[] && dataValue.__Value is DataValue[])
      {
        DataValue[] oldArray = (DataValue[])__Value;
        DataValue[] newArray = (DataValue[])dataValue.__Value;

        if (oldArray.Length != newArray.Length)
        {
          return false;
        }

        for (int i = 0; i < oldArray.Length; i++)
        {
          if (oldArray[i].Equals(newArray[i]) == false)
          {
            return false;
          }
        }
      }
      else
      {
        // The reference check comes first and the left value's Equals second, so two separately
        // boxed 5s are unequal by reference but still compare equal.
        if (__Value != dataValue.__Value)
        {
          if (__Value == null)
          {
            return false;
          }

          if (__Value.Equals(dataValue.__Value) == false)
          {
            return false;
          }
        }
      }

      if (__ReferenceId != dataValue.__ReferenceId)
      {
        return false;
      }

      return true;
    }
  }
}
