/*
 * Checks the wire format used between client and unit. RoundTrip turns a CommandPacket into a
 * DataPacket with CommandPacketAdapter, serializes it with BinaryDataFormatter, and then reverses
 * both steps, so a test can compare what was sent with what comes back. The static constructor
 * registers the assembly and the class-name mappings before any test runs, because mapped enum and
 * class parameters are written under their remote names and resolved back through them. Quick
 * commands from QuickCommandSerializer carry bare values after the base data, and the formatter's
 * Take methods read them back in the same order. The CRC-32 helper is checked against the standard
 * check value.
 */
using System;
using System.Collections.Generic;
using Communication;
using Communication.Tcp;
using Xunit;

namespace Tests.Communication
{
    public enum Mode { Idle, Busy }

    public class Geometry
    {
        public int Cylinders;
        public string Model;
        public byte[] Serial;
    }

    public class SerializerTests
    {
        static SerializerTests()
        {
            // The receiving side resolves mapped host class names through the assemblies it was given.
            CommunicationClassMapping.AddAssembly("Tests.dll");
            // Maps a local type's full name to the name it carries on the wire; both the enum and
            // the class parameter type need a mapping to be sent.
            CommunicationClassMapping.AddClassMapping(typeof(Mode).FullName, "atadevices.enums.Mode");
            CommunicationClassMapping.AddClassMapping(typeof(Geometry).FullName, "atadevices.Geometry");
        }

        /// <summary>
        /// A fresh adapter and formatter are used for each step, so no state carries over from
        /// serializing into deserializing.
        /// </summary>
        static CommandPacket RoundTrip(CommandPacket command)
        {
            var adapter = new CommandPacketAdapter();
            byte[] bytes = new BinaryDataFormatter().Serialize(adapter.TransformToDataPacket(command));
            return adapter.TransformToCommandPacket(new BinaryDataFormatter().Deserialize(bytes));
        }

        [Fact]
        public void EveryParameterKindSurvivesTheWire()
        {
            var when = new DateTime(2026, 12, 10, 14, 0, 0);
            var id = Guid.NewGuid();
            var geometry = new Geometry { Cylinders = 1024, Model = "WD", Serial = new byte[] { 1, 2 } };
            // One value of each supported parameter kind: non-ASCII text, negative and boundary
            // integers, a mapped enum, arrays, a mapped class instance and a trailing null.
            object[] sent = { "text", "Grüße €", 'x', -5, (byte)200, (sbyte)-3, (short)-300, (ushort)60000, 4000000000u, -1L << 40,
                ulong.MaxValue, true, when, 12.5m, 3.25, id, 1.5f, TimeSpan.FromSeconds(90), Mode.Busy,
                new byte[] { 0, 255, 7 }, new[] { "a", "b" }, geometry, null };

            CommandPacket back = RoundTrip(new CommandPacket("KINDS", 1, 2, 3, false, sent));

            Assert.Equal("KINDS", back.CommandName);
            // The three indices come back as bytes, so they are compared as one byte array.
            Assert.Equal(new byte[] { 1, 2, 3 }, new[] { back.ControllerIndex, back.ChannelIndex, back.DeviceIndex });
            Assert.Equal(sent.Length, back.Parameters.Length);
            // The last two entries are checked separately: Geometry does not override Equals, so
            // its fields are compared one by one, and the null is checked last.
            for (int i = 0; i < sent.Length - 2; i++)
                Assert.Equal(sent[i], back.Parameters[i]);
            var g = Assert.IsType<Geometry>(back.Parameters[sent.Length - 2]);
            Assert.Equal((1024, "WD"), (g.Cylinders, g.Model));
            Assert.Equal(new byte[] { 1, 2 }, g.Serial);
            Assert.Null(back.Parameters[sent.Length - 1]);
        }

        [Fact]
        public void MappedEnumIsReadBackUnderItsHostName()
        {
            Assert.Equal("atadevices.enums.Mode", CommunicationClassMapping.GetRemoteClassName(typeof(Mode).FullName));
            // The mapping works both ways: the remote name resolves to the local type through the
            // registered assembly.
            Assert.Equal(typeof(Mode), CommunicationClassMapping.GetServerClass("atadevices.enums.Mode"));

            CommandPacket back = RoundTrip(new CommandPacket("E", Mode.Idle));
            Assert.Equal(Mode.Idle, back.Parameters[0]);
            // A name that no mapping covers is refused with CommunicationException.
            Assert.Throws<CommunicationException>(() => CommunicationClassMapping.GetServerClass("atadevices.Unknown"));
            // A loaded type that is not mapped is refused too.
            Assert.Throws<CommunicationException>(() => CommunicationClassMapping.GetServerClass(typeof(SerializerTests).FullName));
            // An object of an unmapped class cannot be sent at all.
            Assert.Throws<CommunicationException>(() => RoundTrip(new CommandPacket("U", new SerializerTests())));
        }

        [Fact]
        public void NullArrayKeepsTheNextValueInPlace()
        {
            // A null byte array followed by an int checks that the null takes its own place on the
            // wire and the int is still read as the second value.
            var packet = new DataPacket("N", 0, 0, 0, false,
                new[] { new DataValue(typeof(byte[]), "a", null), new DataValue(typeof(int), "b", 5) });
            DataPacket back = new BinaryDataFormatter().Deserialize(new BinaryDataFormatter().Serialize(packet));
            Assert.Null(back.DataValues[0].Value);
            Assert.Equal(5, back.DataValues[1].Value);
        }

        [Fact]
        public void QuickCommandFieldsAreReadInOrder()
        {
            var serializer = new QuickCommandSerializer();
            // Quick commands write each parameter bare, with no name or type tag, so the reader
            // must know the order and types: here byte, long, int, byte array, string, enum.
            byte[] bytes = serializer.TransformToBytes(new CommandPacket("SPRIC", (byte)1, 123456789012L, 8, new byte[] { 9, 8 }, "pattern", Mode.Busy));

            var formatter = new BinaryDataFormatter();
            string name; byte controller, channel, device; bool isException;
            // The base data comes first and is consumed before any parameter; each Take call then
            // advances the formatter's position, so reordering these calls breaks the reads.
            formatter.DeserializeBaseData(bytes, out name, out controller, out channel, out device, out isException);
            Assert.Equal("SPRIC", name);
            Assert.Equal(1, formatter.TakeByte(bytes));
            Assert.Equal(123456789012L, formatter.TakeLongBytes(bytes));
            Assert.Equal(8, formatter.TakeIntegerBytes(bytes));
            Assert.Equal(new byte[] { 9, 8 }, formatter.TakeByteArray(bytes));
            Assert.Equal("pattern", formatter.DeserializeName(bytes));
            Assert.Equal(Mode.Busy, formatter.TakeEnum(bytes));

            // A null parameter and an unsupported type are both rejected while writing.
            Assert.Throws<ArgumentNullException>(() => serializer.TransformToBytes(new CommandPacket("X", new object[] { null })));
            Assert.Throws<NotSupportedException>(() => serializer.TransformToBytes(new CommandPacket("X", new List<int>())));
        }

        [Fact]
        public void QuickExceptionAnswerRaisesCommunicationException()
        {
            var formatter = new BinaryDataFormatter();
            var answer = new List<byte>();
            // An exception answer is the base data with the exception flag set, followed by the
            // message written as a name; ToCommonAnswer turns it into a CommunicationException
            // whose message carries a fixed prefix.
            formatter.SerializeBaseData("SCRIPT_UPDATE_FIRMWARE_START", 0, 0, 0, true, answer);
            answer.AddRange(formatter.SerializeName("busy"));
            var e = Assert.Throws<CommunicationException>(() => new QuickCommandSerializer().ToCommonAnswer(answer.ToArray()));
            Assert.Equal("[DSEthernet] busy", e.Message);
        }

        [Fact]
        public void Crc32MatchesTheStandardCheckValue()
        {
            // This is the standard CRC-32 check value of the ASCII text "123456789".
            Assert.Equal(0xCBF43926u, Crc32Calculator.Process(System.Text.Encoding.ASCII.GetBytes("123456789")));
            // The offset-and-count overload: offset 2 and count 9 skip "xx" and must give the same
            // value.
            Assert.Equal(0xCBF43926u, Crc32Calculator.Process(System.Text.Encoding.ASCII.GetBytes("xx123456789"), 2, 9));
        }
    }
}
