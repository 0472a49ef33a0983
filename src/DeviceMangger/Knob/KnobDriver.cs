/*
 * Talks to a knob server over TCP and raises an event for each knob whose angle changed, in
 * degrees relative to the angles when reading started. StartReadAngle does nothing while
 * disconnected; otherwise it takes the origin and starts a polling task, which StopReadAngle
 * cancels. Connection and reading fields change under _sync, and each poll round holds it too, so
 * a round never overlaps a start, stop or disconnect. When the server closes the connection, the
 * read logs it, disconnects, and polling ends.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using RENVADOR.Common.Log;

namespace RENVADOR.DeviceMangger.Knob
{
    // Reads the knobs from the knob server at "host:port": the driver sends the line "ANGLE",
    // the server answers "<left> <right>", each knob's angle in degrees.
    public class KnobDriver : IKnob
    {
        private readonly object _sync = new object();
        private readonly ILogger _logger = LoggerManager.GetLogger("KnobDriver");

        private TcpClient _client;
        private StreamReader _reader;
        private StreamWriter _writer;
        private CancellationTokenSource _reading;
        private double[] _origin;
        private double[] _last;

        public event Action<KnobAngleInfo> OnKnobMovingAction;

        public bool IsConnected => _client != null && _client.Connected;

        public void ConnectServer(string connectionString)
        {
            _logger.Info("ConnectServer --->>> " + connectionString);
            // Drops any earlier connection first, so a failed connect leaves the driver
            // disconnected.
            DisconnectServer();
            string[] address = connectionString.Split(':');
            TcpClient client = new TcpClient();
            try
            {
                // Only SocketException is caught; a string without ":" or with a non-numeric port
                // throws to the caller.
                client.Connect(address[0], Int32.Parse(address[1]));
            }
            catch (SocketException ex)
            {
                client.Dispose();
                _logger.Error("ConnectServer Failed:" + ex.Message + " ---<<<");
                return;
            }
            lock (_sync)
            {
                _client = client;
                _reader = new StreamReader(client.GetStream());
                // AutoFlush sends each request line at once; otherwise ReadLine would wait for a
                // reply to data still in the buffer.
                _writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
            }
            _logger.Info("ConnectServer ---<<<");
        }

        public void DisconnectServer()
        {
            lock (_sync)
            {
                _client?.Dispose();
                _client = null;
            }
        }

        // Takes the angles now as the origin, then every interval (ms) reports each knob
        // whose angle changed, with the degrees turned since the origin.
        public void StartReadAngle(int interval)
        {
            lock (_sync)
            {
                if (!IsConnected)
                {
                    return;
                }
                _reading?.Cancel();
                _origin = ReadAngles();
                if (_origin == null)
                {
                    return;
                }
                // A copy, so updating _last never shifts the origin.
                _last = (double[])_origin.Clone();
                _reading = new CancellationTokenSource();
                CancellationToken token = _reading.Token;
                Task.Run(() => ReadLoop(interval, token));
            }
        }

        public void StopReadAngle()
        {
            lock (_sync)
            {
                _reading?.Cancel();
                _reading = null;
            }
        }

        private void ReadLoop(int interval, CancellationToken token)
        {
            // WaitOne returns true once the token is cancelled, which ends the loop; otherwise it
            // waits interval ms, so with 100 a round starts about every 100 ms plus the read time.
            while (!token.WaitHandle.WaitOne(interval))
            {
                lock (_sync)
                {
                    // Stop may cancel between the wait and taking the lock.
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }
                    double[] angles = ReadAngles();
                    if (angles == null)
                    {
                        return;
                    }
                    for (int i = 0; i < angles.Length; i++)
                    {
                        if (angles[i] != _last[i])
                        {
                            _last[i] = angles[i];
                            // Index 0 becomes Id 1, the left knob. With origin [10, 0] and a
                            // reading [40, 0], only Id 1 is raised, with AngleVal 30. Handlers run
                            // on the polling task with _sync held.
                            OnKnobMovingAction?.Invoke(new KnobAngleInfo { Id = i + 1, AngleVal = angles[i] - _origin[i] });
                        }
                    }
                }
            }
        }

        private double[] ReadAngles()
        {
            _writer.WriteLine("ANGLE");
            string line = _reader.ReadLine();
            if (line == null)
            {
                _logger.Error("ReadAngle Failed:the knob server closed the connection ---<<<");
                DisconnectServer();
                return null;
            }
            // The reply must hold as many values as the origin, since the loop indexes both
            // alongside it.
            return line.Split(' ').Select(a => Double.Parse(a, CultureInfo.InvariantCulture)).ToArray();
        }
    }
}
