// Stand-in for the simulator's managed SimConnect client, for running the recorder without the
// simulator. It holds only the members that the recorder calls and plays the states of the
// NDJSON file named by SIMCONNECT_FEED: one line a state, held for its "seconds" (default 1),
// its other keys SimVar names with their values. ReceiveMessage delivers the open message first,
// a block for each SIM_FRAME request every frame, a block for each SECOND request once a second,
// and the quit message after the last line. A feed played to its end stands for a simulator that
// has quit: it is not played again in the same process.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace Microsoft.FlightSimulator.SimConnect
{
    public enum SIMCONNECT_DATATYPE { FLOAT64, STRING256 }

    public enum SIMCONNECT_PERIOD { SIM_FRAME, SECOND }

    public enum SIMCONNECT_DATA_REQUEST_FLAG { DEFAULT }

    /// <summary>
    /// NAME_UNRECOGNIZED is the only member here and so has the value 0, which the library's enum
    /// gives to NONE; the number put in dwException differs from the one the managed library
    /// defines for this exception.
    /// </summary>
    public enum SIMCONNECT_EXCEPTION { NAME_UNRECOGNIZED }

    public class SIMCONNECT_RECV { }

    public class SIMCONNECT_RECV_OPEN : SIMCONNECT_RECV
    {
        public string szApplicationName = "";
        public uint dwApplicationVersionMajor;
        public uint dwApplicationVersionMinor;
    }

    public class SIMCONNECT_RECV_EXCEPTION : SIMCONNECT_RECV
    {
        public uint dwException;
        public uint dwSendID;
        public uint dwIndex;
    }

    public class SIMCONNECT_RECV_SIMOBJECT_DATA : SIMCONNECT_RECV
    {
        public uint dwRequestID;
        public object[] dwData = Array.Empty<object>();
    }

    public sealed class SimConnect : IDisposable
    {
        public const uint SIMCONNECT_UNUSED = uint.MaxValue;
        public const uint SIMCONNECT_OBJECT_ID_USER = 0;

        private const int FramesPerSecond = 30;

        private static readonly HashSet<string> Played = new HashSet<string>();

        private readonly string _feed;
        private readonly List<(Dictionary<string, JsonElement> Values, double Until)> _states = new();
        private readonly HashSet<string> _unrecognized = new();
        private readonly Dictionary<uint, List<(string Name, SIMCONNECT_DATATYPE Type)>> _definitions = new();
        private readonly Dictionary<uint, Type> _structs = new();
        private readonly List<(uint Request, uint Definition, SIMCONNECT_PERIOD Period)> _requests = new();
        private readonly Queue<SIMCONNECT_RECV_EXCEPTION> _exceptions = new();
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly Timer _frames;
        private uint _sendId;
        private uint _definitionCalls;
        private bool _opened;
        private bool _quit;
        private double _nextSecond;

        public event Action<SimConnect, SIMCONNECT_RECV_OPEN>? OnRecvOpen;
        public event Action<SimConnect, SIMCONNECT_RECV>? OnRecvQuit;
        public event Action<SimConnect, SIMCONNECT_RECV_EXCEPTION>? OnRecvException;
        public event Action<SimConnect, SIMCONNECT_RECV_SIMOBJECT_DATA>? OnRecvSimobjectData;

        public SimConnect(string name, IntPtr window, uint userEvent, EventWaitHandle messageReady, uint configIndex)
        {
            var feed = Environment.GetEnvironmentVariable("SIMCONNECT_FEED");
            if (string.IsNullOrEmpty(feed) || !File.Exists(feed))
            {
                throw new COMException("The simulator is not running (SIMCONNECT_FEED names no feed file).");
            }

            _feed = Path.GetFullPath(feed);
            lock (Played)
            {
                if (Played.Contains(_feed))
                {
                    throw new COMException("The simulator has quit.");
                }
            }

            double until = 0;
            foreach (var line in File.ReadAllLines(_feed).Where(l => l.Trim().Length > 0))
            {
                using var doc = JsonDocument.Parse(line);
                var values = doc.RootElement.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.Clone());
                if (_states.Count == 0 && values.TryGetValue("unrecognized", out var names))
                {
                    _unrecognized.UnionWith(names.EnumerateArray().Select(n => n.GetString() ?? ""));
                }

                until += values.TryGetValue("seconds", out var seconds) ? seconds.GetDouble() : 1;
                _states.Add((values, until));
            }

            // messageReady is set about every 33 ms whether or not anything is due, and window,
            // userEvent and configIndex go unused; the library sets the handle only when a message
            // is waiting.
            _frames = new Timer(_ => messageReady.Set(), null, 0, 1000 / FramesPerSecond);
        }

        /// <summary>
        /// units and epsilon are ignored, so each value reaches the recorder exactly as written in
        /// the feed; the library converts every datum into the units named.
        /// </summary>
        public void AddToDataDefinition(Enum definition, string datumName, string? units,
            SIMCONNECT_DATATYPE type, float epsilon, uint datumId)
        {
            _sendId++;
            _definitionCalls++;
            var key = Convert.ToUInt32(definition);
            if (!_definitions.TryGetValue(key, out var members))
            {
                _definitions[key] = members = new List<(string, SIMCONNECT_DATATYPE)>();
            }

            members.Add((datumName, type));
            if (_unrecognized.Contains(datumName))
            {
                _exceptions.Enqueue(new SIMCONNECT_RECV_EXCEPTION
                {
                    dwException = (uint)SIMCONNECT_EXCEPTION.NAME_UNRECOGNIZED,
                    dwSendID = _sendId,
                    dwIndex = _definitionCalls,
                });
            }
        }

        public void RegisterDataDefineStruct<T>(Enum definition)
        {
            _sendId++;
            _structs[Convert.ToUInt32(definition)] = typeof(T);
        }

        /// <summary>
        /// objectId, flags, origin, interval and limit are ignored: each request delivers the
        /// feed's values at every tick of its period, where the library honours these arguments.
        /// </summary>
        public void RequestDataOnSimObject(Enum request, Enum definition, uint objectId, SIMCONNECT_PERIOD period,
            SIMCONNECT_DATA_REQUEST_FLAG flags, uint origin, uint interval, uint limit)
        {
            _sendId++;
            _requests.Add((Convert.ToUInt32(request), Convert.ToUInt32(definition), period));
        }

        /// <summary>Delivers, through the events, what is due: called once per signal, that is once a frame.</summary>
        public void ReceiveMessage()
        {
            if (_quit)
            {
                return;
            }

            if (!_opened)
            {
                _opened = true;
                OnRecvOpen?.Invoke(this, new SIMCONNECT_RECV_OPEN
                {
                    szApplicationName = "simulator stand-in (" + Path.GetFileName(_feed) + ")",
                    dwApplicationVersionMajor = 1,
                });
            }

            while (_exceptions.Count > 0)
            {
                OnRecvException?.Invoke(this, _exceptions.Dequeue());
            }

            var now = _clock.Elapsed.TotalSeconds;
            var state = _states.FirstOrDefault(s => now < s.Until).Values;
            if (state is null)
            {
                _quit = true;
                _frames.Dispose();
                lock (Played)
                {
                    Played.Add(_feed);
                }

                OnRecvQuit?.Invoke(this, new SIMCONNECT_RECV());
                return;
            }

            Deliver(SIMCONNECT_PERIOD.SIM_FRAME, state);
            if (now >= _nextSecond)
            {
                _nextSecond = Math.Floor(now) + 1;
                Deliver(SIMCONNECT_PERIOD.SECOND, state);
            }
        }

        private void Deliver(SIMCONNECT_PERIOD period, Dictionary<string, JsonElement> state)
        {
            foreach (var (request, definition, _) in _requests.Where(r => r.Period == period).ToList())
            {
                OnRecvSimobjectData?.Invoke(this, new SIMCONNECT_RECV_SIMOBJECT_DATA
                {
                    dwRequestID = request,
                    dwData = new[] { Block(definition, state) },
                });
            }
        }

        // The definition's members in the order they were added: FLOAT64 as 8 bytes, STRING256 as
        // 256 bytes of zero-padded text, marshalled into the struct registered for the definition.
        private object Block(uint definition, Dictionary<string, JsonElement> state)
        {
            var bytes = new List<byte>();
            foreach (var (name, type) in _definitions[definition])
            {
                state.TryGetValue(name, out var value);
                if (type == SIMCONNECT_DATATYPE.STRING256)
                {
                    var text = value.ValueKind switch
                    {
                        JsonValueKind.String => value.GetString() ?? "",
                        JsonValueKind.Undefined => "",
                        _ => value.GetRawText(),
                    };
                    var field = new byte[256];
                    var encoded = Encoding.UTF8.GetBytes(text);
                    Array.Copy(encoded, field, Math.Min(encoded.Length, 255));
                    bytes.AddRange(field);
                }
                else
                {
                    bytes.AddRange(BitConverter.GetBytes(value.ValueKind switch
                    {
                        JsonValueKind.Number => value.GetDouble(),
                        JsonValueKind.True => 1.0,
                        _ => 0.0,
                    }));
                }
            }

            var pinned = GCHandle.Alloc(bytes.ToArray(), GCHandleType.Pinned);
            try
            {
                return Marshal.PtrToStructure(pinned.AddrOfPinnedObject(), _structs[definition])!;
            }
            finally
            {
                pinned.Free();
            }
        }

        public void Dispose() => _frames.Dispose();
    }
}
