// Stand-in for Photon's wire protocol (no Photon source): the framing and typed value
// serializer shared by the PUN client stand-in and the relay (stubs/PhotonServer links this
// file). A frame is a 4-byte little-endian length and a serialized object[] whose first item is
// the byte message code. Values keep their exact types: null, bool, byte, short, int, long,
// float, double, string, byte[], int[], string[], object[] and Hashtable (keys typed too).
using System;
using System.IO;
using System.Text;
using ExitGames.Client.Photon;

namespace Photon.Wire
{
    internal static class Msg
    {
        // client -> relay
        public const byte Hello = 1;            // appId, gameVersion, userId
        public const byte Ping = 2;             // clientTime
        public const byte Join = 3;             // JoinMode, roomName, options, filter, expectedMaxPlayers, actorProps
        public const byte Leave = 4;            // becomeInactive
        public const byte SetProps = 5;         // actorNr (0 = room), props, expected
        public const byte SetRoomFlags = 6;     // flags
        public const byte RaiseEvent = 7;       // code, content, receivers, targetActors
        public const byte Instantiate = 8;      // prefab, transform, viewId, group
        public const byte DestroyPlayerObjects = 9; // actorNr
        public const byte DestroyAll = 10;
        public const byte SetScene = 11;        // scene

        // relay -> client
        public const byte Welcome = 101;        // userId, serverTime
        public const byte Pong = 102;           // clientTime, serverTime
        public const byte Joined = 103;         // roomName, roomState, actors, localActor, masterActor, lastViewSubId
        public const byte JoinFailed = 104;     // FailKind, returnCode, message
        public const byte Left = 105;
        public const byte ActorJoined = 106;    // actor
        public const byte ActorLeft = 107;      // actorNr, becameInactive, newMaster (0 = unchanged)
        public const byte MasterSwitched = 108; // actorNr
        public const byte Props = 109;          // actorNr (0 = room), changed
        public const byte RoomFlags = 110;      // flags
        public const byte Event = 111;          // code, content, sender
        public const byte Instantiated = 112;   // creator, prefab, transform, viewId, group
        public const byte PlayerObjectsDestroyed = 113; // actorNr
        public const byte AllDestroyed = 114;
        public const byte Scene = 115;          // scene
        public const byte Kicked = 116;         // DisconnectCause name
        public const byte OpFailed = 117;       // message
    }

    internal static class JoinMode
    {
        public const byte JoinOrCreate = 2;
        public const byte Rejoin = 3;
        public const byte JoinRandomOrCreate = 5;
    }

    internal static class FailKind
    {
        public const byte Create = 0;
        public const byte Join = 1;
        public const byte JoinRandom = 2;
    }

    internal static class Frames
    {
        public const int MaxFrame = 64 * 1024 * 1024;

        public static byte[] Encode(object[] message)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms, Encoding.UTF8);
            w.Write(0);
            WriteValue(w, message);
            w.Flush();
            byte[] bytes = ms.ToArray();
            BitConverter.TryWriteBytes(new Span<byte>(bytes, 0, 4), bytes.Length - 4);
            return bytes;
        }

        /// Reads one frame; null at the end of the stream.
        public static object[] Read(Stream stream)
        {
            byte[] head = new byte[4];
            if (!ReadExactly(stream, head))
                return null;
            int length = BitConverter.ToInt32(head, 0);
            if (length < 0 || length > MaxFrame)
                throw new IOException("bad frame length " + length);
            byte[] body = new byte[length];
            if (!ReadExactly(stream, body))
                throw new EndOfStreamException();
            var r = new BinaryReader(new MemoryStream(body), Encoding.UTF8);
            return (object[])ReadValue(r);
        }

        static bool ReadExactly(Stream stream, byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = stream.Read(buffer, read, buffer.Length - read);
                if (n <= 0)
                {
                    if (read == 0)
                        return false;
                    throw new EndOfStreamException();
                }
                read += n;
            }
            return true;
        }

        public static void WriteValue(BinaryWriter w, object value)
        {
            switch (value)
            {
                case null: w.Write((byte)0); break;
                case bool b: w.Write((byte)1); w.Write(b); break;
                case byte b: w.Write((byte)2); w.Write(b); break;
                case short s: w.Write((byte)3); w.Write(s); break;
                case int i: w.Write((byte)4); w.Write(i); break;
                case long l: w.Write((byte)5); w.Write(l); break;
                case float f: w.Write((byte)6); w.Write(f); break;
                case double d: w.Write((byte)7); w.Write(d); break;
                case string s: w.Write((byte)8); w.Write(s); break;
                case byte[] bytes: w.Write((byte)9); w.Write(bytes.Length); w.Write(bytes); break;
                case int[] ints:
                    w.Write((byte)10); w.Write(ints.Length);
                    foreach (int i in ints) w.Write(i);
                    break;
                case string[] strings:
                    w.Write((byte)11); w.Write(strings.Length);
                    foreach (string s in strings) WriteValue(w, s);
                    break;
                case object[] objects:
                    w.Write((byte)12); w.Write(objects.Length);
                    foreach (object o in objects) WriteValue(w, o);
                    break;
                case Hashtable table:
                    w.Write((byte)13); w.Write(table.Count);
                    foreach (var pair in table)
                    {
                        WriteValue(w, pair.Key);
                        WriteValue(w, pair.Value);
                    }
                    break;
                default:
                    // Values of any type not matched above make this stub throw ArgumentException,
                    // while Photon's own serializer also accepts further types, such as
                    // Dictionary<,> and custom types registered through PhotonPeer.RegisterType.
                    throw new ArgumentException("Photon cannot serialize a value of type " + value.GetType().FullName);
            }
        }

        public static object ReadValue(BinaryReader r)
        {
            byte type = r.ReadByte();
            switch (type)
            {
                case 0: return null;
                case 1: return r.ReadBoolean();
                case 2: return r.ReadByte();
                case 3: return r.ReadInt16();
                case 4: return r.ReadInt32();
                case 5: return r.ReadInt64();
                case 6: return r.ReadSingle();
                case 7: return r.ReadDouble();
                case 8: return r.ReadString();
                case 9: return r.ReadBytes(r.ReadInt32());
                case 10:
                {
                    var ints = new int[r.ReadInt32()];
                    for (int i = 0; i < ints.Length; i++) ints[i] = r.ReadInt32();
                    return ints;
                }
                case 11:
                {
                    var strings = new string[r.ReadInt32()];
                    for (int i = 0; i < strings.Length; i++) strings[i] = (string)ReadValue(r);
                    return strings;
                }
                case 12:
                {
                    var objects = new object[r.ReadInt32()];
                    for (int i = 0; i < objects.Length; i++) objects[i] = ReadValue(r);
                    return objects;
                }
                case 13:
                {
                    int count = r.ReadInt32();
                    var table = new Hashtable(count);
                    for (int i = 0; i < count; i++)
                    {
                        object key = ReadValue(r);
                        table[key] = ReadValue(r);
                    }
                    return table;
                }
                default:
                    throw new IOException("unknown value type " + type);
            }
        }

        /// Deep copy through the serializer, so a table handed to the game is its own.
        public static object Clone(object value)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms, Encoding.UTF8);
            WriteValue(w, value);
            w.Flush();
            ms.Position = 0;
            return ReadValue(new BinaryReader(ms, Encoding.UTF8));
        }

        /// Value equality as the relay compares expected properties: same type and same content.
        public static bool ValueEquals(object a, object b)
        {
            if (a == null || b == null)
                return a == null && b == null;
            if (a.GetType() != b.GetType())
                return false;
            if (a is Hashtable || a is Array)
            {
                var wa = new MemoryStream();
                var wb = new MemoryStream();
                var bwa = new BinaryWriter(wa, Encoding.UTF8);
                var bwb = new BinaryWriter(wb, Encoding.UTF8);
                WriteValue(bwa, a);
                WriteValue(bwb, b);
                bwa.Flush();
                bwb.Flush();
                return wa.ToArray().AsSpan().SequenceEqual(wb.ToArray());
            }
            return a.Equals(b);
        }
    }
}
