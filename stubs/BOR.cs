// Stand-in for the BOR codec (outside code): the store API's binary wire format, handed on to
// System.Formats.Cbor for the bytes. Maps decode to Hashtable, arrays to ArrayList, integers to
// int (long when out of range), floats to float or double.
using System;
using System.Collections;
using System.Formats.Cbor;

public static class BOR
{
    public static byte[] Encode(object value)
    {
        CborWriter writer = new CborWriter();
        Write(writer, value);
        return writer.Encode();
    }

    public static object Decode(byte[] bytes)
    {
        return Read(new CborReader(bytes));
    }

    static void Write(CborWriter writer, object value)
    {
        switch (value)
        {
            case null:
                writer.WriteNull();
                break;
            case string s:
                writer.WriteTextString(s);
                break;
            case bool b:
                writer.WriteBoolean(b);
                break;
            case float f:
                writer.WriteSingle(f);
                break;
            case double d:
                writer.WriteDouble(d);
                break;
            case int or long:
                writer.WriteInt64(Convert.ToInt64(value));
                break;
            case IDictionary map:
                writer.WriteStartMap(map.Count);
                foreach (DictionaryEntry entry in map)
                {
                    Write(writer, entry.Key.ToString());
                    Write(writer, entry.Value);
                }
                writer.WriteEndMap();
                break;
            case ICollection list:
                writer.WriteStartArray(list.Count);
                foreach (object item in list)
                    Write(writer, item);
                writer.WriteEndArray();
                break;
            default:
                throw new ArgumentException("BOR cannot encode " + value.GetType());
        }
    }

    static object Read(CborReader reader)
    {
        switch (reader.PeekState())
        {
            case CborReaderState.StartMap:
                Hashtable map = new Hashtable();
                reader.ReadStartMap();
                while (reader.PeekState() != CborReaderState.EndMap)
                {
                    object key = Read(reader);
                    map[key] = Read(reader);
                }
                reader.ReadEndMap();
                return map;
            case CborReaderState.StartArray:
                ArrayList list = new ArrayList();
                reader.ReadStartArray();
                while (reader.PeekState() != CborReaderState.EndArray)
                    list.Add(Read(reader));
                reader.ReadEndArray();
                return list;
            case CborReaderState.TextString:
                return reader.ReadTextString();
            case CborReaderState.UnsignedInteger:
            case CborReaderState.NegativeInteger:
                long number = reader.ReadInt64();
                return number >= int.MinValue && number <= int.MaxValue ? (object)(int)number : number;
            case CborReaderState.HalfPrecisionFloat:
            case CborReaderState.SinglePrecisionFloat:
                return reader.ReadSingle();
            case CborReaderState.DoublePrecisionFloat:
                return reader.ReadDouble();
            case CborReaderState.Boolean:
                return reader.ReadBoolean();
            case CborReaderState.Null:
                reader.ReadNull();
                return null;
            default:
                throw new FormatException("BOR cannot decode " + reader.PeekState());
        }
    }
}
