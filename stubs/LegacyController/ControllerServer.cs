// Stand-in for a legacy boiler controller device (SPS4000 / LTC3200), which cannot be had here.
// It listens on 127.0.0.1 and answers the legacy frame protocol as 003's message builders and
// parsers define it: a request is unescaped and its checksum checked, and each reply is built from
// the state of a small controller, then checksummed and escaped the same way.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace LegacyController
{
    /// <summary>
    /// A small controller: version and time, customer data, access codes, a menu with a few
    /// components, parameters, current values that move over time, texts, heating times, an error
    /// log, configuration codes and forcing. Every connection is served on a thread of its own; the
    /// controller state is shared by all of them.
    /// </summary>
    public sealed class ControllerServer : IDisposable
    {
        #region Fields

        private static readonly Encoding TEXT = Encoding.Latin1;

        /// <summary>
        /// Commands an SPS4000 does not know; it leaves them unanswered.
        /// </summary>
        private static readonly byte[] SPS_REFUSED = { 0x01, 0x50, 0x56, 0x5B, 0x5C, 0x68 };

        private readonly bool _Ltc;
        private readonly TcpListener _Listener;
        private readonly List<TcpClient> _Clients = new List<TcpClient>();
        private readonly object _Lock = new object();
        private readonly DateTime _Started = DateTime.Now;
        private TimeSpan _TimeOffset = TimeSpan.Zero;
        private bool _Disposed;

        private uint _CustomerNumber = 100234;
        private uint _BoilerNumber = 5567;
        private uint _EquipmentNumberSap = 900001;
        private ushort _RemoteControl = 1;
        private bool _Forcing;
        private readonly Dictionary<(byte, short), byte> _ForcedModes = new Dictionary<(byte, short), byte>();
        private readonly Dictionary<int, byte> _CircuitStates = new Dictionary<int, byte>();

        /// <summary>
        /// Indices into the error log, one for each entry that arrived or changed; a connection
        /// reports those after its own position as new errors.
        /// </summary>
        private readonly List<int> _ErrorEvents = new List<int>();

        #endregion

        public ControllerServer(bool ltc, int port = 0)
        {
            _Ltc = ltc;
            _Listener = new TcpListener(IPAddress.Loopback, port);
            _Listener.Start();
            Port = ((IPEndPoint)_Listener.LocalEndpoint).Port;
            new Thread(AcceptLoop) { IsBackground = true, Name = "LegacyController-Accept" }.Start();
        }

        public int Port { get; }

        /// <summary>
        /// A new error arrives at the controller; connected clients get it with their next poll.
        /// </summary>
        public void AddError(short number = 51, string text = "Flue gas temperature too high")
        {
            lock (_Lock)
            {
                _Errors.Add(new ErrorEntry { Number = number, Area = AREA_BOILER | AREA_ERROR, Status = EVENT_ARRIVED, Time = Now, Text = text });
                _ErrorEvents.Add(_Errors.Count - 1);
            }
        }

        public void Dispose()
        {
            lock (_Lock)
            {
                if (_Disposed)
                {
                    return;
                }

                _Disposed = true;
                _Listener.Stop();
                _Clients.ForEach(c => c.Close());
            }
        }

        private DateTime Now => DateTime.Now + _TimeOffset;

        #region Connections and frames

        private void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    var client = _Listener.AcceptTcpClient();
                    lock (_Lock)
                    {
                        _Clients.Add(client);
                    }

                    new Thread(() => Serve(client)) { IsBackground = true, Name = "LegacyController-Connection" }.Start();
                }
            }
            catch (SocketException)
            {
                // the listener was stopped
            }
            catch (Exception e) when (e is ObjectDisposedException || e is InvalidOperationException)
            {
                // the stand-in was disposed before the loop began to listen
            }
        }

        /// <summary>
        /// Reads the byte stream as 003's parser does: a raw 02 FD starts a frame, escape pairs are
        /// replaced from the length byte on, and a frame is complete after LEN + 5 unescaped bytes.
        /// </summary>
        private void Serve(TcpClient client)
        {
            var session = new Session();
            lock (_Lock)
            {
                session.ErrorEventPosition = _ErrorEvents.Count;
            }

            var frame = new List<byte>();
            var buffer = new byte[1024];
            byte previous = 0;
            var escape = -1;
            try
            {
                var stream = client.GetStream();
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    for (var i = 0; i < read; i++)
                    {
                        var b = buffer[i];
                        if (previous == 0x02 && b == 0xFD)
                        {
                            frame.Clear();
                            frame.Add(0x02);
                            frame.Add(0xFD);
                            previous = b;
                            escape = -1;
                            continue;
                        }

                        previous = b;
                        if (frame.Count == 0)
                        {
                            continue;
                        }

                        if (escape >= 0)
                        {
                            var pair = ESCAPES.FirstOrDefault(x => x.First == escape && x.Second == b);
                            escape = -1;
                            if (pair.First == 0)
                            {
                                frame.Clear();
                                continue;
                            }

                            b = pair.Value;
                        }
                        else if (ESCAPES.Any(x => x.First == b))
                        {
                            escape = b;
                            continue;
                        }

                        frame.Add(b);
                        if (frame.Count == 3 && b != 0x00)
                        {
                            frame.Clear();
                        }
                        else if (frame.Count > 4 && frame.Count == frame[3] + 5)
                        {
                            var crc = Checksum(frame.Take(frame.Count - 1));
                            if (crc == frame[^1])
                            {
                                var replies = new List<byte[]>();
                                lock (_Lock)
                                {
                                    try
                                    {
                                        replies = Handle(session, frame[4], frame.Skip(5).Take(frame.Count - 6).ToArray());
                                    }
                                    catch (Exception e) when (e is InvalidOperationException || e is IndexOutOfRangeException || e is ArgumentException)
                                    {
                                        // an unknown id or a malformed request stays unanswered
                                    }
                                }

                                foreach (var reply in replies)
                                {
                                    stream.Write(reply);
                                }
                            }

                            frame.Clear();
                        }
                    }
                }
            }
            catch (Exception e) when (e is System.IO.IOException || e is ObjectDisposedException || e is SocketException)
            {
                // the client went away or the server was disposed
            }
            finally
            {
                client.Close();
                lock (_Lock)
                {
                    _Clients.Remove(client);
                }
            }
        }

        private static readonly (byte Value, byte First, byte Second)[] ESCAPES =
        {
            (0x02, 0x02, 0x00), (0xFE, 0xFE, 0x00), (0x11, 0xFE, 0x12), (0x13, 0xFE, 0x14), (0x2B, 0x2B, 0x00)
        };

        private static byte Checksum(IEnumerable<byte> bytes)
        {
            byte crc = 0;
            foreach (var b in bytes)
            {
                crc = (byte)(crc ^ b ^ (byte)(b << 1));
            }

            return crc;
        }

        /// <summary>
        /// Frames a reply: 02 FD 00 LEN ID payload CRC, the checksum over the unescaped bytes, then
        /// every byte from the length on escaped.
        /// </summary>
        private static byte[] Frame(byte id, IReadOnlyCollection<byte> payload)
        {
            var raw = new List<byte> { 0x02, 0xFD, 0x00, (byte)(1 + payload.Count), id };
            raw.AddRange(payload);
            raw.Add(Checksum(raw));

            var framed = new List<byte> { 0x02, 0xFD };
            foreach (var b in raw.Skip(2))
            {
                var escape = ESCAPES.FirstOrDefault(x => x.Value == b);
                if (escape.First != 0)
                {
                    framed.Add(escape.First);
                    framed.Add(escape.Second);
                }
                else
                {
                    framed.Add(b);
                }
            }

            return framed.ToArray();
        }

        private sealed class Session
        {
            public readonly Dictionary<byte, (List<byte[]> Entries, int Index)> Lists = new Dictionary<byte, (List<byte[]>, int)>();
            public int ErrorEventPosition;
        }

        #endregion

        #region Requests

        private List<byte[]> Handle(Session session, byte id, byte[] request)
        {
            var replies = new List<byte[]>();
            if (!_Ltc && SPS_REFUSED.Contains(id))
            {
                return replies;
            }

            var p = new List<byte>();
            var replyId = id;
            switch (id)
            {
                case 0x20: // ping
                    replyId = 0x21;
                    break;
                case 0x22: // echo
                    p.AddRange(request);
                    break;
                case 0x37: // first list entries
                case 0x35:
                case 0x31:
                case 0x42:
                case 0x52:
                case 0x47:
                case 0x61:
                case 0x81:
                    session.Lists[id] = (BuildList(id), 0);
                    p.AddRange(ListEntry(session, id));
                    break;
                case 0x38: // next entry (01) or the same again (00)
                case 0x36:
                case 0x32:
                case 0x43:
                case 0x53:
                case 0x48:
                case 0x62:
                case 0x82:
                    replyId = (byte)(id - 1);
                    if (session.Lists.TryGetValue(replyId, out var list) && request.Length > 0 && request[0] == 1)
                    {
                        session.Lists[replyId] = (list.Entries, list.Index + 1);
                    }

                    p.AddRange(ListEntry(session, replyId));
                    break;
                case 0x56: // one new error a poll (the others stay pending), continued with the error list's next entry
                    var news = _ErrorEvents.Skip(session.ErrorEventPosition).Take(1).Select(i => ErrorBytes(_Errors[i])).ToList();
                    session.ErrorEventPosition += news.Count;
                    session.Lists[0x47] = (news, 0);
                    p.AddRange(ListEntry(session, 0x47));
                    break;
                case 0x83 when !_Ltc: // SPS configuration code list
                case 0x84 when !_Ltc:
                    if (id == 0x83)
                    {
                        session.Lists[0x83] = (Enumerable.Range(0, _ConfigCodes.Length).Select(ConfigEntry).ToList(), 0);
                    }
                    else if (session.Lists.TryGetValue(0x83, out var codes) && request.Length > 0 && request[0] == 1)
                    {
                        session.Lists[0x83] = (codes.Entries, codes.Index + 1);
                    }

                    replyId = 0x83;
                    p.AddRange(ListEntry(session, 0x83));
                    break;
                case 0x83: // LTC heating circuit state [nr] or [nr, state]
                case 0x84: // LTC water boiler state [nr] or [nr, state]
                    var key = (id << 8) | (request.Length > 0 ? request[0] : 0);
                    if (request.Length > 1)
                    {
                        _CircuitStates[key] = request[1];
                    }

                    p.Add((byte)(request.Length > 1 ? 1 : 0));
                    p.Add(_CircuitStates.TryGetValue(key, out var state) ? state : (byte)1);
                    break;
                case 0x30: // current values by id
                    foreach (var valueId in Ids(request))
                    {
                        var value = _CurrentValues.FirstOrDefault(x => x.Id == valueId);
                        Put(p, value == null ? 0 : (int)Math.Round(value.At(Seconds) * Math.Pow(10, value.Decimals)), 2);
                    }

                    break;
                case 0x44: // digital outputs, analog outputs, digital inputs, manual operation by id
                case 0x45:
                case 0x46:
                case 0x6E:
                    foreach (var ioId in Ids(request))
                    {
                        p.AddRange(IoState(id, ioId));
                    }

                    break;
                case 0x58: // force a digital output, analog output, digital input or manual operation
                case 0x59:
                case 0x5A:
                case 0x6D:
                    _ForcedModes[(id, ToShort(request, 0))] = request[2];
                    p.Add(request[2]);
                    break;
                case 0x55: // parameter by id
                    p.AddRange(ParameterEntry(_Parameters.First(x => x.Id == ToShort(request, 0)), false));
                    break;
                case 0x39: // set parameter
                    var parameter = _Parameters.First(x => x.Id == ToShort(request, 0));
                    parameter.Value = Math.Clamp(ToShort(request, 2), parameter.Min, parameter.Max);
                    Put(p, parameter.Id, 2);
                    Put(p, parameter.Value, 2);
                    break;
                case 0x57: // heating time by id
                    p.AddRange(HeatingEntry(ToShort(request, 0), false));
                    break;
                case 0x50: // set heating time
                    _HeatingTimes[ToShort(request, 0)] = request.Skip(2).Take(8).ToArray();
                    p.AddRange(HeatingEntry(ToShort(request, 0), false));
                    break;
                case 0x68: // reset to default values
                    var method = ToShort(request, 0);
                    if (method == 659 || method == 786 || method == 1377 || method == 1378)
                    {
                        _Parameters.ForEach(x => x.Value = x.Default);
                        p.AddRange(request.Take(2));
                        p.Add(1);
                    }
                    else
                    {
                        p.Add(0);
                    }

                    break;
                case 0x51: // system and boiler condition from the operation mode and the remote control
                    var mode = _Parameters.First(x => x.Id == 11).Value;
                    var boiler = (byte)(mode == 0 || _RemoteControl == REMOTE_OFF ? 0 : 2);
                    p.Add((byte)mode);
                    p.Add(boiler);
                    p.AddRange(TEXT.GetBytes(StringText(7, mode) + ";" + StringText(31, boiler)));
                    break;
                case 0x41: // version and system time
                    var now = Now;
                    p.AddRange(_Ltc ? new byte[] { 0x53, 0x04, 0x05, 0x20 } : new byte[] { 0x02, 0x10, 0x00, 0x03 });
                    p.AddRange(new[] { (byte)now.Second, (byte)now.Minute, (byte)now.Hour, (byte)now.Day, (byte)now.Month, (byte)now.DayOfWeek, (byte)(now.Year - 2000) });
                    p.AddRange(TEXT.GetBytes("15.03.24"));
                    break;
                case 0x54: // set system time: second, minute, hour, day, month, weekday, year; no reply
                    _TimeOffset = new DateTime(2000 + request[6], request[4], request[3], request[2], request[1], request[0]) - DateTime.Now;
                    return replies;
                case 0x89: // touch display version; one display, the first
                    p.AddRange(TEXT.GetBytes(request.Length > 0 && request[0] == 1 ? "V 7.2.802" : ""));
                    break;
                case 0x5E: // status flags: bit 0 errors, bit 7 forcing
                    p.Add((byte)((_Errors.Any(x => x.Status == EVENT_ARRIVED) ? 0x01 : 0) | (_Forcing ? 0x80 : 0)));
                    break;
                case 0x60: // customer and boiler data, read or set
                    if (request.Length >= 8)
                    {
                        _CustomerNumber = ToUInt(request, 0);
                        _BoilerNumber = ToUInt(request, 4);
                        _EquipmentNumberSap = request.Length >= 12 ? ToUInt(request, 8) : _EquipmentNumberSap;
                    }

                    Put(p, _CustomerNumber, 4);
                    Put(p, _BoilerNumber, 4);
                    Put(p, _EquipmentNumberSap, 4);
                    break;
                case 0x5D: // requested texts language
                    p.Add(request[0]);
                    break;
                case 0x72: // controller language
                    p.Add(request[0]);
                    p.Add(1);
                    break;
                case 0x5F: // access level by user code
                    var code = request.Aggregate(0, (sum, b) => (sum << 8) | b);
                    p.Add(ACCESS_CODES.TryGetValue(code, out var permission) ? permission : (byte)0);
                    break;
                case 0x64: // boiler remote control
                    _RemoteControl = (ushort)ToShort(request, 0);
                    Put(p, _RemoteControl, 2);
                    break;
                case 0x40: // configuration codes, one entry a group
                    foreach (var entry in _ConfigCodes)
                    {
                        Put(p, entry[0], 4);
                        Put(p, entry[1], 4);
                    }

                    break;
                case 0x5B: // set configuration code [group, code, options to set, options to clear]
                    var group = _ConfigCodes[request[0]];
                    group[0] = ToUInt(request, 1);
                    group[1] = (group[1] | ToUInt(request, 5)) & ~ToUInt(request, 9);
                    p.Add(request[0]);
                    Put(p, group[0], 4);
                    Put(p, group[1], 4);
                    break;
                case 0x7E: // forcing (test mode) on or off
                    var command = TEXT.GetString(request);
                    if (command == "P4TEST-2604" || command == "P4TEST-STOP")
                    {
                        _Forcing = command == "P4TEST-2604";
                        if (!_Forcing)
                        {
                            _ForcedModes.Clear();
                        }
                    }

                    p.AddRange(TEXT.GetBytes(_Forcing ? "OK;TEST START" : "OK;TEST STOP"));
                    break;
                case 0x63: // external command: 1 acknowledge error, 2 display button, 3 release code
                    if (request[0] == 1)
                    {
                        var number = ToShort(request, 1);
                        for (var i = 0; i < _Errors.Count; i++)
                        {
                            if (_Errors[i].Number == number && _Errors[i].Status == EVENT_ARRIVED)
                            {
                                _Errors[i].Status = EVENT_ACK;
                                _ErrorEvents.Add(i);
                            }
                        }
                    }

                    p.AddRange(request);
                    break;
                case 0x5C: // counters: [100] reads the counter table, anything else sets a counter
                    if (request.Length == 1 && request[0] == 100)
                    {
                        break;
                    }

                    var counterId = request[0] == 6 ? ToShort(request, 1) : COUNTER_IDS.GetValueOrDefault(request[0]);
                    var counter = _CurrentValues.FirstOrDefault(x => x.Id == counterId);
                    if (counter != null)
                    {
                        counter.Base = (ushort)ToShort(request, request.Length - 2);
                    }

                    p.Add((byte)(counter != null ? 1 : 0));
                    break;
                default:
                    return replies;
            }

            replies.Add(Frame(replyId, p));
            return replies;
        }

        private double Seconds => (DateTime.Now - _Started).TotalSeconds;

        private static IEnumerable<short> Ids(byte[] request)
        {
            for (var i = 0; i + 1 < request.Length; i += 2)
            {
                yield return ToShort(request, i);
            }
        }

        private static short ToShort(byte[] bytes, int offset) => (short)((bytes[offset] << 8) | bytes[offset + 1]);

        private static uint ToUInt(byte[] bytes, int offset) => (uint)((bytes[offset] << 24) | (bytes[offset + 1] << 16) | (bytes[offset + 2] << 8) | bytes[offset + 3]);

        private static void Put(List<byte> payload, long value, int count)
        {
            for (var i = count - 1; i >= 0; i--)
            {
                payload.Add((byte)(value >> (8 * i)));
            }
        }

        /// <summary>
        /// The entry at the list's position with its Next byte, or the one-byte end marker past the
        /// last entry.
        /// </summary>
        private static byte[] ListEntry(Session session, byte baseId)
        {
            if (!session.Lists.TryGetValue(baseId, out var list) || list.Index >= list.Entries.Count)
            {
                return new byte[] { 0 };
            }

            var next = (byte)(list.Index < list.Entries.Count - 1 ? 1 : 0);
            return new[] { next }.Concat(list.Entries[list.Index]).ToArray();
        }

        private List<byte[]> BuildList(byte baseId)
        {
            switch (baseId)
            {
                case 0x37:
                    return _Menu.Select(MenuEntry).ToList();
                case 0x35:
                    return _Parameters.Select(x => ParameterEntry(x, true)).ToList();
                case 0x31:
                    return _CurrentValues.Select(CurrentValueEntry).ToList();
                case 0x42:
                    return _HeatingTimes.Keys.Select(x => HeatingEntry(x, true)).ToList();
                case 0x52:
                    return INFO_TEXTS.Select(x => Bytes(p => Put(p, x.Id, 2), x.Text)).ToList();
                case 0x47:
                    return _Errors.Select(ErrorBytes).ToList();
                case 0x61:
                    return STRING_TEXTS.Select(x => Bytes(p => { Put(p, x.List, 2); Put(p, x.Value, 2); }, x.Text)).ToList();
                default:
                    return UNIT_TEXTS.Select((text, i) => Bytes(p => p.Add((byte)(i + 1)), text)).ToList();
            }
        }

        private static byte[] Bytes(Action<List<byte>> fields, string text)
        {
            var p = new List<byte>();
            fields(p);
            p.AddRange(TEXT.GetBytes(text));
            return p.ToArray();
        }

        private static byte[] MenuEntry(Menu m)
        {
            return Bytes(p =>
            {
                p.Add(m.Type);
                p.Add(m.Image);
                Put(p, m.Level, 2);
                Put(p, m.NextLevel, 2);
                p.Add(m.Group);
                Put(p, m.Code, 4);
                Put(p, m.OptionSet, 4);
                Put(p, 0, 8); // option and, option clear
                p.Add(m.Permission);
                Put(p, m.ParamId, 2);
                Put(p, m.InfoId, 2);
            }, m.Caption);
        }

        /// <summary>
        /// LTC: Next, id, unit, decimals, scale, value, min, max, default, limiter, limit (18 bytes);
        /// SPS: the same up to the default, then the two limit offsets (19 bytes).
        /// </summary>
        private byte[] ParameterEntry(Parameter x, bool inList)
        {
            var p = new List<byte>();
            Put(p, x.Id, 2);
            p.Add(x.Unit);
            p.Add(x.Decimals);
            Put(p, (long)Math.Pow(10, x.Decimals), 2);
            Put(p, x.Value, 2);
            Put(p, x.Min, 2);
            Put(p, x.Max, 2);
            Put(p, x.Default, 2);
            Put(p, 0, _Ltc ? 3 : 4);
            return inList ? p.ToArray() : new byte[] { 0 }.Concat(p).ToArray();
        }

        private static byte[] CurrentValueEntry(CurrentValue x)
        {
            var p = new List<byte>();
            var scale = (long)Math.Pow(10, x.Decimals);
            Put(p, scale, 2);
            Put(p, scale, 2);
            p.Add(x.Decimals);
            p.Add(x.Unit);
            Put(p, x.Id, 2);
            return p.ToArray();
        }

        private byte[] HeatingEntry(short id, bool inList)
        {
            var p = new List<byte>();
            if (!inList)
            {
                p.Add(0);
            }

            Put(p, id, 2);
            p.AddRange(_HeatingTimes.TryGetValue(id, out var slots) ? slots : Enumerable.Repeat((byte)241, 8));
            return p.ToArray();
        }

        private static byte[] ErrorBytes(ErrorEntry x)
        {
            return Bytes(p =>
            {
                Put(p, x.Number, 2);
                p.Add(x.Area);
                p.Add(x.Status);
                p.AddRange(new[] { (byte)x.Time.Second, (byte)x.Time.Minute, (byte)x.Time.Hour, (byte)x.Time.Day, (byte)x.Time.Month, (byte)(x.Time.Year - 2000) });
            }, x.Text);
        }

        private byte[] ConfigEntry(int group)
        {
            var p = new List<byte> { (byte)group };
            Put(p, _ConfigCodes[group][0], 4);
            Put(p, _ConfigCodes[group][1], 4);
            return p.ToArray();
        }

        /// <summary>
        /// Automatic mode reports the value the controller chose itself; a forced mode reports the
        /// forced value.
        /// </summary>
        private IEnumerable<byte> IoState(byte getId, short ioId)
        {
            byte setId = getId switch { 0x44 => 0x58, 0x45 => 0x59, 0x46 => 0x5A, _ => 0x6D };
            var auto = Math.Sin(Seconds / 20 + ioId) > 0;
            var forced = _ForcedModes.TryGetValue((setId, ioId), out var mode);
            switch (getId)
            {
                case 0x45:
                    return forced && mode != 0xFF ? new[] { mode, (byte)0 } : new byte[] { 0xFF, (byte)(auto ? 60 : 30) };
                case 0x6E:
                    return new[] { forced ? mode : (byte)'0' };
                default:
                    return forced && mode != 'A' ? new[] { mode, (byte)0 } : new[] { (byte)'A', (byte)(auto ? 1 : 0) };
            }
        }

        private static string StringText(int list, int value)
        {
            return STRING_TEXTS.FirstOrDefault(x => x.List == list && x.Value == value).Text ?? "";
        }

        #endregion

        #region Controller data

        private const byte ALL = 0, CUSTOMER = 1, EXPERT = 3, SERVICE = 4;
        private const byte SELECTION_MENU = 1, INTEGER_READONLY = 3, INTEGER_PARAMETER = 7, BINARY_OUTPUT = 17,
                           ANALOG_OUTPUT = 18, OPERATION_MODE = 47, UNSIGNED_READONLY = 70;
        private const byte HEATING_TIME_IMAGE = 31;
        private const ushort REMOTE_OFF = 2;
        private const byte AREA_BOILER = 0x01, AREA_WARNING = 0x10, AREA_ERROR = 0x20;
        private const byte EVENT_ARRIVED = 1, EVENT_ACK = 2, EVENT_GONE = 3;

        /// <summary>
        /// User codes and the access level each one gives; any other code gives the lowest level.
        /// </summary>
        private static readonly Dictionary<int, byte> ACCESS_CODES = new Dictionary<int, byte>
        {
            { 1111, CUSTOMER }, { 1234, EXPERT }, { 4321, SERVICE }
        };

        /// <summary>
        /// Counter modes of a set counter request and the current value each one sets.
        /// </summary>
        private static readonly Dictionary<byte, short> COUNTER_IDS = new Dictionary<byte, short>
        {
            { 1, 114 }, { 2, 204 }, { 3, 115 }, { 5, 98 }, { 7, 113 }
        };

        private sealed record Menu(byte Type, byte Image, short Level, short NextLevel, byte Group, uint Code, uint OptionSet,
                                   byte Permission, short ParamId, short InfoId, string Caption);

        private sealed record Parameter(short Id, byte Unit, byte Decimals, short Min, short Max, short Default)
        {
            public short Value = Default;
        }

        private sealed record CurrentValue(short Id, byte Unit, byte Decimals, double Start, double Swing)
        {
            public double Base = Start;

            public double At(double seconds) => Base + Swing * Math.Sin(seconds / 15 + Id);
        }

        private sealed class ErrorEntry
        {
            public short Number;
            public byte Area;
            public byte Status;
            public DateTime Time;
            public string Text;
        }

        /// <summary>
        /// Levels link the entries: an entry belongs under the one whose next level is its level.
        /// Group 255 is always visible; heating circuit 1 needs configuration group 0 code bit 1
        /// and option bit 1.
        /// </summary>
        private readonly List<Menu> _Menu = new List<Menu>
        {
            new Menu(SELECTION_MENU, 0, 1, 100, 255, 0, 0, ALL, 0, 0, "Overview"),
            new Menu(INTEGER_READONLY, 0, 100, 0, 255, 0, 0, ALL, 1, 0, "Boiler temperature"),
            new Menu(INTEGER_READONLY, 0, 100, 0, 255, 0, 0, ALL, 2, 0, "Flue gas temperature"),
            new Menu(INTEGER_READONLY, 0, 100, 0, 255, 0, 0, ALL, 3, 0, "Outside temperature"),
            new Menu(UNSIGNED_READONLY, 0, 100, 0, 255, 0, 0, CUSTOMER, 98, 0, "Operating hours"),
            new Menu(SELECTION_MENU, 0, 1, 200, 255, 0, 0, ALL, 0, 0, "Boilers"),
            new Menu(SELECTION_MENU, 0, 200, 2100, 255, 0, 0, ALL, 0, 0, "Boiler 1"),
            new Menu(INTEGER_PARAMETER, 0, 2100, 0, 255, 0, 0, CUSTOMER, 10, 1, "Boiler set temperature"),
            new Menu(OPERATION_MODE, 0, 2100, 0, 255, 0, 0, CUSTOMER, 11, 2, "Operation mode"),
            new Menu(BINARY_OUTPUT, 0, 2100, 0, 255, 0, 0, SERVICE, 1, 0, "Ignition"),
            new Menu(ANALOG_OUTPUT, 0, 2100, 0, 255, 0, 0, SERVICE, 2, 0, "Flue gas fan"),
            new Menu(SELECTION_MENU, 0, 1, 300, 255, 0, 0, ALL, 0, 0, "Heating circuits"),
            new Menu(SELECTION_MENU, 0, 300, 3100, 0, 1, 1, ALL, 0, 0, "Heating circuit 1"),
            new Menu(INTEGER_PARAMETER, 0, 3100, 0, 255, 0, 0, CUSTOMER, 20, 3, "Room set temperature"),
            new Menu(INTEGER_PARAMETER, 0, 3100, 0, 255, 0, 0, EXPERT, 21, 0, "Minimum flow temperature"),
            new Menu(INTEGER_READONLY, 0, 3100, 0, 255, 0, 0, ALL, 4, 0, "Flow temperature"),
            new Menu(SELECTION_MENU, HEATING_TIME_IMAGE, 3100, 350, 255, 0, 0, CUSTOMER, 0, 0, "Heating times"),
        };

        private readonly List<Parameter> _Parameters = new List<Parameter>
        {
            new Parameter(10, 1, 0, 60, 90, 75),
            new Parameter(11, 0, 0, 0, 2, 1),
            new Parameter(20, 1, 1, 100, 300, 215),
            new Parameter(21, 1, 1, 200, 500, 250),
        };

        private readonly List<CurrentValue> _CurrentValues = new List<CurrentValue>
        {
            new CurrentValue(1, 1, 1, 65, 4),
            new CurrentValue(2, 1, 0, 140, 10),
            new CurrentValue(3, 1, 1, 8, 2),
            new CurrentValue(4, 1, 1, 45, 3),
            new CurrentValue(98, 3, 0, 1520, 0),
        };

        /// <summary>
        /// Heating circuit 1's week, Monday to Sunday (ids 56 to 62): four phases of start and end,
        /// hour * 10 + minutes / 10; 241 is off.
        /// </summary>
        private readonly Dictionary<short, byte[]> _HeatingTimes = Enumerable.Range(56, 7).ToDictionary(
            x => (short)x, x => new byte[] { 60, 80, 160, 220, 241, 241, 241, 241 });

        private readonly List<ErrorEntry> _Errors = new List<ErrorEntry>
        {
            new ErrorEntry { Number = 12, Area = AREA_BOILER | AREA_ERROR, Status = EVENT_GONE, Time = DateTime.Now.AddDays(-2), Text = "Flue gas sensor broken" },
            new ErrorEntry { Number = 35, Area = AREA_BOILER | AREA_WARNING, Status = EVENT_ARRIVED, Time = DateTime.Now.AddHours(-3), Text = "Water pressure low" },
        };

        /// <summary>
        /// Code and options of each configuration group; the position is the group.
        /// </summary>
        private readonly uint[][] _ConfigCodes = { new uint[] { 0x01, 0x01 }, new uint[] { 0x04, 0x00 } };

        private static readonly string[] UNIT_TEXTS = { "°C", "%", "h" };

        private static readonly (short Id, string Text)[] INFO_TEXTS =
        {
            (1, "Temperature the boiler is held at"), (2, "How the boiler works"), (3, "Room temperature in comfort time")
        };

        /// <summary>
        /// List 7: operation modes; 30: heating circuit states; 31: boiler states.
        /// </summary>
        private static readonly (short List, short Value, string Text)[] STRING_TEXTS =
        {
            (7, 0, "Off"), (7, 1, "Automatic"), (7, 2, "Heating"),
            (30, 0, "Off"), (30, 1, "Automatic"), (30, 2, "Extra heating"), (30, 3, "Lowering"),
            (31, 0, "Off"), (31, 1, "Ignition"), (31, 2, "Heating"),
        };

        #endregion
    }
}
