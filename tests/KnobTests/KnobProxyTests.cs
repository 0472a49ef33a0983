/*
 * Runs the knob component end to end against an in-process knob server on the port from ECS.xml,
 * with SEM and stage proxies whose fields the tests preset and then read back. Every request goes
 * through the shared notification service the way the host posts it, and published values are
 * collected from the shared data service. Each test gets a fresh server, proxies and component;
 * Dispose stops reading, terminates and closes the server, so the next test can listen on the same
 * port. A test turns the server's knobs, then polls with WaitFor to see the component react
 * asynchronously.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Cimetrix.CimControlFramework.Data;
using Cimetrix.CimControlFramework.Equipment.Components;
using Cimetrix.CimControlFramework.Notifications;
using Cimetrix.Library;
using Cimetrix.Value;
using RENVADOR.Components.Knob;
using RENVADOR.Components.SEM;
using RENVADOR.Components.WaferStage;
using RENVADOR.Stubs.KnobServer;
using Xunit;

// The host's services are shared by every component: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RENVADOR.Tests.Knob
{
    // Through KnobProxy as the host joins it; ECS.xml: FFCoarseMax 1, FFFineMax 0.1, SVMax 10, BAMax 20, ZCoarseMax 1000, ZFineMax 100.
    public class KnobProxyTests : IDisposable
    {
        /// <summary>
        /// Static, so every test instance reaches the same service objects.
        /// </summary>
        private static readonly INotificationClientService Notifications = ServiceLocator<INotificationClientService, NotificationClientService>.Service;
        private static readonly IDataClientService Data = ServiceLocator<IDataClientService, DataClientService>.Service;

        /// <summary>
        /// Listens as soon as the test object is built; TcpListener.Start throws if the port is
        /// taken, so the previous test's Dispose must already have stopped its server.
        /// </summary>
        private readonly KnobServer _server = new KnobServer(KnobServer.PortFromSettings());
        private readonly SEMProxy _sem = new SEMProxy();
        private readonly WaferStageDriverProxy _stage = new WaferStageDriverProxy();
        private readonly KnobProxy _knob;
        /// <summary>
        /// Newest value per variable name; written from whatever thread triggers the event, hence
        /// concurrent.
        /// </summary>
        private readonly ConcurrentDictionary<string, object> _published = new ConcurrentDictionary<string, object>();

        public KnobProxyTests()
        {
            _knob = new KnobProxy("Knob", _stage, _sem);
            _knob.Start();
            Data.EventTriggered += Record;
        }

        public void Dispose()
        {
            // Unsubscribing first keeps later tests' events out of this instance.
            Data.EventTriggered -= Record;
            // Sent whether or not the test initialized or already stopped; the responses are not
            // checked.
            Post("StopRead");
            Post("Terminate");
            _server.Dispose();
        }

        [Fact]
        public void Initialize_ConnectsAndPublishesTheSettings()
        {
            Assert.Equal(ResponseCode.Success, Post("Initialize").Code);
            Assert.Equal(ComponentStates.Idle, _knob.State);
            string[] names = { "CoarseFFMax", "FineFFMax", "SVMax", "BAMax", "CoarseZMax", "FineZMax" };
            Assert.Equal(new[] { 1.0, 0.1, 10, 20, 1000, 100 }, names.Select(n => Convert.ToDouble(Data.GetValue("Knob", n))));
        }

        [Fact]
        public void Initialize_WithoutServer_Faults()
        {
            // Closing the server before Initialize makes the connect fail.
            _server.Dispose();
            Response response = Post("Initialize");
            Assert.Equal(ResponseCode.Error, response.Code);
            // The error text must name the connection string from ECS.xml.
            Assert.Contains("127.0.0.1:5100", response.Text);
            Assert.Equal(ComponentStates.Faulted, _knob.State);
        }

        [Fact]
        public void DisconnectAndTerminate_LeaveNotInitialized_ConnectServerReconnects()
        {
            Post("Initialize");
            // Each service must drop the state to NotInitialized, and ConnectServer alone must
            // bring it back to Idle.
            foreach (string service in new[] { "DisconnectServer", "Terminate" })
            {
                Assert.Equal(ResponseCode.Success, Post(service).Code);
                Assert.Equal(ComponentStates.NotInitialized, _knob.State);
                Assert.Equal(ResponseCode.Success, Post("ConnectServer").Code);
                Assert.Equal(ComponentStates.Idle, _knob.State);
            }
        }

        [Fact]
        public void Turns_PublishTheAnglesRounded()
        {
            Post("Initialize");
            Post("StartFineFocus");
            // 33.333 is expected back as 33.33, two decimals; -400 shows angles are not wrapped
            // into one turn.
            _server.Turn(true, 33.333);
            _server.Turn(false, -400);
            WaitFor(() => _published.GetValueOrDefault("LeftAngle"), 33.33);
            WaitFor(() => _published.GetValueOrDefault("RightAngle"), -400);
        }

        [Fact]
        public void ServerClosing_EndsTheReading_AndAModeStillStarts()
        {
            Post("Initialize");
            Post("StartFineFocus");
            _server.Dispose();
            // Gives the polling loop time to find the closed connection before StopRead.
            Thread.Sleep(300);
            Post("StopRead");
            // A mode must still start after reading ended on its own.
            Assert.Equal(ResponseCode.Success, Post("StartFineFocus").Code);
        }

        [Fact]
        public void StartFineFocus_MovesTheFocusOfTheDetectorAndLensInUse()
        {
            _sem.SedHrFineFocusCurrent = 2;
            _sem.SsdHrFineFocusCurrent = 3;
            _sem.SsdUhrFineFocusCurrent = 4;
            _sem.SsdUhrCoarseFocusCurrent = 5;
            Post("Initialize");

            Assert.Equal(ResponseCode.Success, Post("StartFineFocus").Code);
            _server.Turn(true, 90);
            _server.Turn(false, 36);
            // The expected values count only turns made after this start. 2.26 matches 2 + 90/360
            // × FFCoarseMax 1 + 36/360 × FFFineMax 0.1; SED is in use because IsSsd is still
            // false.
            WaitFor(() => _sem.SedHrFineFocusCurrent, 2.26);
            Post("StopRead");

            _sem.IsSsd = true;
            // SSD with a lens mode other than 0x01 is expected on the HR fine focus: 3 + 90/360 ×
            // 1 = 3.25.
            _sem.LenMode = 0x02;
            Post("StartFineFocus");
            _server.Turn(true, 90);
            WaitFor(() => _sem.SsdHrFineFocusCurrent, 3.25);
            Post("StopRead");

            // UHR: a right turn of 360 adds FFFineMax, 4 → 4.1, while the coarse current and the
            // SED value from the first step must stay put.
            _sem.LenMode = 0x01;
            Post("StartFineFocus");
            _server.Turn(false, 360);
            WaitFor(() => _sem.SsdUhrFineFocusCurrent, 4.1);
            Assert.Equal(5, _sem.SsdUhrCoarseFocusCurrent);
            Assert.Equal(2.26, _sem.SedHrFineFocusCurrent, 9);
        }

        [Fact]
        public void StartStigmator_LeftMovesVaRightMovesVb()
        {
            _sem.SedStigmatorVa = 1;
            _sem.SedStigmatorVb = 2;
            _sem.SedBeamAlignmentVx = 3;
            _sem.SedBeamAlignmentVy = 4;
            Post("Initialize");

            Assert.Equal(ResponseCode.Success, Post("StartStigmator").Code);
            _server.Turn(true, 36);
            _server.Turn(false, -72);
            // SVMax 10: 36/360 × 10 = 1 takes Va from 1 to 2, and -72/360 × 10 = -2 takes Vb from
            // 2 to 0.
            WaitFor(() => _sem.SedStigmatorVa, 2);
            WaitFor(() => _sem.SedStigmatorVb, 0);
            Assert.Equal(3, _sem.SedBeamAlignmentVx);
            Assert.Equal(4, _sem.SedBeamAlignmentVy);
        }

        [Fact]
        public void StartAligner_LeftMovesVxRightMovesVy()
        {
            _sem.IsSsd = true;
            _sem.SsdStigmatorVa = 1;
            _sem.SsdStigmatorVb = 2;
            _sem.SsdBeamAlignmentVx = 3;
            _sem.SsdBeamAlignmentVy = 4;
            Post("Initialize");

            Assert.Equal(ResponseCode.Success, Post("StartAligner").Code);
            _server.Turn(true, 18);
            _server.Turn(false, 36);
            // BAMax 20: 18/360 × 20 = 1 takes Vx from 3 to 4, 36/360 × 20 = 2 takes Vy from 4 to
            // 6; IsSsd selects the SSD set.
            WaitFor(() => _sem.SsdBeamAlignmentVx, 4);
            WaitFor(() => _sem.SsdBeamAlignmentVy, 6);
            Assert.Equal(1, _sem.SsdStigmatorVa);
            Assert.Equal(2, _sem.SsdStigmatorVb);
        }

        [Fact]
        public void StartZHeight_MovesTheStageZ()
        {
            _stage.ZPosition = 5;
            Post("Initialize");

            Assert.Equal(ResponseCode.Success, Post("StartZHeight").Code);
            _server.Turn(true, 90);
            _server.Turn(false, 36);
            // The stage proxy sets ZPosition as soon as it is told to move Z, so the field can be
            // polled directly.
            WaitFor(() => _stage.ZPosition, 5.26);
        }

        [Fact]
        public void StartMode_WhileAnotherRuns_FailsUntilStopRead()
        {
            Post("Initialize");
            Post("StartFineFocus");

            Response response = Post("StartZHeight");
            Assert.Equal(ResponseCode.Error, response.Code);
            Assert.Equal("Other Konb Mode is not yet stopped!", response.Text);

            Assert.Equal(ResponseCode.Success, Post("StopRead").Code);
            // Once StopRead ends the first mode, the other is accepted.
            Assert.Equal(ResponseCode.Success, Post("StartZHeight").Code);
        }

        [Fact]
        public void TestMode_PublishesTheAnglesOnly_AndNeedsItsParameter()
        {
            _sem.SedHrFineFocusCurrent = 2;
            Post("Initialize");
            Request request = new Request("Knob", "TestMode");
            request.Parameters["TestMode"] = new CxValue(true);
            // With TestMode true, angles are still published but the SEM is left alone, so SED
            // focus stays 2; the same request without the parameter must fail.
            Assert.Equal(ResponseCode.Success, Notifications.PostRequest(request).Code);

            Post("StartFineFocus");
            _server.Turn(true, 90);
            WaitFor(() => _published.GetValueOrDefault("LeftAngle"), 90);
            _server.Turn(false, 90);
            WaitFor(() => _published.GetValueOrDefault("RightAngle"), 90);
            Assert.Equal(2, _sem.SedHrFineFocusCurrent);

            Response response = Post("TestMode");
            Assert.Equal(ResponseCode.Error, response.Code);
            Assert.Equal("Wrong Parameter", response.Text);
        }

        private static Response Post(string service)
        {
            // A request with no parameters to the component named "Knob".
            return Notifications.PostRequest(new Request("Knob", service));
        }

        private void Record(DataEvent dataEvent, string variable, object value)
        {
            // Only OperateCompleted events count.
            if (dataEvent.Name == "OperateCompleted")
            {
                _published[variable] = value;
            }
        }

        // The knobs are read every 100 ms (Z: 300 ms): waits up to 5 s for the expected value.
        private static void WaitFor(Func<object> actual, double expected)
        {
            // Polls every 50 ms, up to 100 times, and stops early once a double within 1e-9 of the
            // expected value appears; a value of another type never stops it early.
            for (int i = 0; i < 100 && !(actual() is double value && Math.Abs(value - expected) < 1e-9); i++)
            {
                Thread.Sleep(50);
            }
            // Converts whatever is there, so an int is still compared and null counts as 0; a miss
            // fails here, showing the actual value.
            Assert.Equal(expected, Convert.ToDouble(actual()), 9);
        }
    }
}
