/*
 * Links two physical rotary knobs to SEM beam settings and to the wafer stage Z axis. Remote
 * requests registered with the notification service select one knob mode at a time. The Start
 * handler for that mode records the current SEM or stage values as a base and starts the driver
 * reading angles. Each angle report then sets the target to that base plus the angle times a
 * per-degree step read from the ECS.Knob configuration. StopRead returns to no mode and clears the
 * angles, while connect, disconnect, initialize and terminate requests are queued as component
 * commands and awaited before a response is posted.
 */
using System;
using Cimetrix.CimControlFramework.Common.Commands;
using Cimetrix.CimControlFramework.Notifications;
using Cimetrix.CimControlFramework.Equipment.Components;
using Cimetrix.Library;
using Cimetrix.Library.Logging;
using RENVADOR.Common.Log;
using RENVADOR.Common.Base;
using Cimetrix.CimControlFramework.Configuration;
using Cimetrix.CimControlFramework.Data;
using Cimetrix.Value;
using RENVADOR.DeviceMangger.Knob;
using RENVADOR.Components.WaferStage;
using RENVADOR.Components.SEM;
using RENVADOR.Common.Equipment;

namespace RENVADOR.Components.Knob
{
    /// <summary>
    /// Holds one active knob mode in currentMode, and Start requests are refused while any mode
    /// other than NONE is held.
    /// </summary>
    public class KnobProxy : BaseComponent
    {
        /// <summary>
        /// Any value other than Disable makes Driver create and use the simulated driver instead of
        /// the real one.
        /// </summary>
        protected SimModeEnum SimMode = SimModeEnum.Disable;

        private readonly WaferStageDriverProxy Stage;
        private readonly SEMProxy Sem;

        /// <summary>
        /// Once a mode has started, only StopRead sets this back to NONE, and every Start handler
        /// refuses to run while another mode is held.
        /// </summary>
        private KnobMode currentMode = KnobMode.NONE;

        /// <summary>
        /// Per-degree steps derived in ReadConfigPars by dividing each configured maximum by 360
        /// (by 360000 for Z), so one full turn of a knob adds the configured maximum (a thousandth
        /// of it for Z).
        /// </summary>
        private double ffCoarseStep;
        private double ffFineStep;
        private double sVaStep;
        private double sVbStep;
        private double bAxStep;
        private double bAyStep;
        private double zCoarseStep;
        private double zFineStep;

        /// <summary>
        /// When true, knob reports only publish the angles, and Start handlers skip reading base
        /// values from Sem and Stage; the name-only constructor turns it on, and that constructor
        /// never sets Stage or Sem.
        /// </summary>
        private bool InTestMode = false;
        /// <summary>
        /// Latest knob angles in degrees, rounded to two decimals; HandleKnobMoving combines both
        /// into every target, and StopRead zeroes them.
        /// </summary>
        private double left = 0d;
        private double right = 0d;

        public double leftAngle { get; private set; }
        public double rightAngle { get; private set; }

        /// <summary>
        /// Read from the ConStr parameter and passed to the driver on connect; it is also included
        /// in the connect failure message.
        /// </summary>
        private string ConectionString;

        private IKnob _driverSim;
        private IKnob _driverReal;
        /// <summary>
        /// Snapshots taken by the Start handlers, rounded to four decimals. Each knob report
        /// computes its target as one of these bases plus an angle offset, so targets are absolute
        /// and do not accumulate from one report to the next.
        /// </summary>
        private double CFBase;
        private double SedFFBase;
        private double SsdHrFFBase;
        private double SsdUhrFFBase;
        private double ZHeightBase;

        private double SedStigmatorABase;
        private double SedStigmatorBBase;
        private double SedAlignerXBase;
        private double SedAlignerYBase;
        private int SedStigmatorNo;

        private double SsdStigmatorABase;
        private double SsdStigmatorBBase;
        private double SsdAlignerXBase;
        private double SsdAlignerYBase;
        private int SsdStigmatorNo;

        public bool IsSsd = false;

        private readonly ILogger _logger;

        /// <summary>
        /// Angle values published on every knob report; the status variables below carry the
        /// configured per-turn maximums.
        /// </summary>
        private DataVariable _LeftAngle = null;
        private DataVariable _RightAngle = null;
        private StatusVariable _CoarseFFMax = null;
        private StatusVariable _FineFFMax = null;
        private StatusVariable _SVMax = null;
        private StatusVariable _BAMax = null;
        private StatusVariable _CoarseZMax = null;
        private StatusVariable _FineZMax = null;

        /// <summary>
        /// Number of decimal places used when rounding SEM bases and angle-derived offsets.
        /// </summary>
        private const int DotNumber = 4;
        /// <summary>
        /// Passed to StartReadAngle in Z height mode, in place of the 100 used by the other modes.
        /// </summary>
        private const int ZStageTimeOut = 300;

        /// <summary>
        /// Creates the driver for the current SimMode on first use and reuses it afterwards; each
        /// mode keeps its own instance, and only the real driver has HandleKnobMoving subscribed
        /// here.
        /// </summary>
        public IKnob Driver
        {
            get
            {
                switch (SimMode)
                {
                    case SimModeEnum.Disable:
                        if (_driverReal == null)
                        {
                            _driverReal = new KnobDriver();
                            _driverReal.OnKnobMovingAction += HandleKnobMoving;
                        }
                        return _driverReal;
                    default:
                        if (_driverSim == null)
                        {
                            _driverSim = new KnobDriverSim();
                        }
                        return _driverSim;
                }
            }
        }

        /// <summary>
        /// Maps each remote service name to its handler; the TestMode service goes to
        /// StartTestMode, and every other service shares its handler's name.
        /// </summary>
        protected override void RegisterNotificationServiceServices()
        {
            using (LogEntryExit logEntryExit = new LogEntryExit())
            {
                ServiceLocator<INotificationClientService, NotificationClientService>.Service.RegisterService(base.Name, "Initialize", "none", "Initialize", Initialize);
                ServiceLocator<INotificationClientService, NotificationClientService>.Service.RegisterService(base.Name, "Terminate", "none", "Terminate", Terminate);
                ServiceLocator<INotificationClientService, NotificationClientService>.Service.RegisterService(base.Name, "ConnectServer", "none", "ConnectServer", ConnectServer);
                ServiceLocator<INotificationClientService, NotificationClientService>.Service.RegisterService(base.Name, "DisconnectServer", "none", "DisconnectServer", DisconnectServer);

                ServiceLocator<INotificationClientService, NotificationClientService>.Service.RegisterService(base.Name, "StartFineFocus", "none", "StartFineFocus", StartFineFocus);
                ServiceLocator<INotificationClientService, NotificationClientService>.Service.RegisterService(base.Name, "StartStigmator", "none", "StartStigmator", StartStigmator);
                ServiceLocator<INotificationClientService, NotificationClientService>.Service.RegisterService(base.Name, "StartAligner", "none", "StartAligner", StartAligner);
                ServiceLocator<INotificationClientService, NotificationClientService>.Service.RegisterService(base.Name, "StartZHeight", "none", "StartZHeight", StartZHeight);
                ServiceLocator<INotificationClientService, NotificationClientService>.Service.RegisterService(base.Name, "StopRead", "none", "StopRead", StopRead);
                ServiceLocator<INotificationClientService, NotificationClientService>.Service.RegisterService(base.Name, "TestMode", "none", "TestMode", StartTestMode);
                base.RegisterNotificationServiceServices();
            }
        }
        /// <summary>
        /// Creates and registers the two angle data variables and the six status variables that
        /// ReadConfigPars later fills in.
        /// </summary>
        protected override void CreateVariables()
        {
            _LeftAngle = new DataVariable(base.Name, "LeftAngle", DataType.Double, "Left knob's Angle.");
            _RightAngle = new DataVariable(base.Name, "RightAngle", DataType.Double, "Right knob's Angle.");

            _CoarseFFMax = new StatusVariable(base.Name, "CoarseFFMax", DataType.Double, "Coarse FineFocus Current every Circle.");
            _FineFFMax = new StatusVariable(base.Name, "FineFFMax", DataType.Double, "Fine FineFocus Current every Circle.");

            _SVMax = new StatusVariable(base.Name, "SVMax", DataType.Double, "Stigmator Voltage every Circle.");
            _BAMax = new StatusVariable(base.Name, "BAMax", DataType.Double, "Aligner Voltage every Circle.");

            _CoarseZMax = new StatusVariable(base.Name, "CoarseZMax", DataType.Double, "Coarse Z Height every Circle.");
            _FineZMax = new StatusVariable(base.Name, "FineZMax", DataType.Double, "Fine Z Height every Circle.");

            ServiceLocator<IDataClientService, DataClientService>.Service.RegisterVariables(
                _LeftAngle, _RightAngle, _CoarseFFMax, _FineFFMax, _SVMax, _BAMax, _CoarseZMax, _FineZMax);
            base.CreateVariables();
        }
        /// <summary>
        /// ReadConfigPars runs after the base events are created and writes into the status
        /// variables from CreateVariables, so those variables must already exist at this point.
        /// </summary>
        protected override void CreateEvents()
        {
            base.CreateEvents();
            ReadConfigPars();
        }

        /// <summary>
        /// Sets or clears InTestMode from the boolean TestMode parameter; without that parameter it
        /// posts an error and leaves the flag as it was. The flag can change while a mode is
        /// running, which at once changes whether knob reports move hardware.
        /// </summary>
        private void StartTestMode(object sender, RequestPostedEventArgs e)
        {
            Response rsp = null;
            Request req = e.Request;
            _logger.Info("StartTestMode --->>> ");

            CxValue value;
            bool isValid = req.Parameters.TryGetValue("TestMode", out value);
            if (isValid)
            {
                InTestMode = (Boolean)value.GetValue();
            }
            else
            {
                rsp = new Response(req, ResponseCode.Error, "Wrong Parameter");
                ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(rsp);
                _logger.Error("StartTestMode Failed: {Wrong Parameter} ---<<<");
                return;
            }

            rsp = new Response(req, ResponseCode.Success, string.Empty);
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(rsp);
            _logger.Info("StartTestMode ---<<< ");
        }

        /// <summary>
        /// Refuses if another mode is active; otherwise it records the current stage Z position as
        /// the base, so later knob angles move Z relative to where it was.
        /// </summary>
        private void StartZHeight(object sender, RequestPostedEventArgs e)
        {
            _logger.Info("StartZHeight --->>> ");
            Response rsp = null;
            if (currentMode != KnobMode.NONE)
            {
                rsp = new Response(e.Request, ResponseCode.Error, "Other Konb Mode is not yet stopped!");
                ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(rsp);
                _logger.Error("StartZHeight Failed:Other Konb Mode is not yet stopped! ---<<<");
                return;
            }

            currentMode = KnobMode.KM_ZHEIGHT;

            if (!InTestMode)
            {
                ZHeightBase = Stage.ZPosition;
            }
            Driver.StartReadAngle(ZStageTimeOut);

            rsp = new Response(e.Request, ResponseCode.Success, string.Empty);
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(rsp);
            _logger.Info("StartZHeight ---<<< ");
        }
        /// <summary>
        /// Aligner mode turns the knobs into beam alignment X and Y, but it also records the
        /// stigmator values, because HandleKnobMoving writes all four values in one
        /// PerformStigmatorParsSet call and resends the stigmator bases unchanged.
        /// </summary>
        private void StartAligner(object sender, RequestPostedEventArgs e)
        {
            _logger.Info("StartAligner --->>> ");
            Response rsp = null;
            if (currentMode != KnobMode.NONE)
            {
                rsp = new Response(e.Request, ResponseCode.Error, "Other Konb Mode is not yet stopped!");
                ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(rsp);
                _logger.Error("StartAligner Failed:Other Konb Mode is not yet stopped! ---<<<");
                return;
            }

            // Both the SSD and SED sets are captured, since HandleKnobMoving chooses between them
            // by Sem.IsSsd at each report and not at this point.
            if (!InTestMode)
            {
                SsdStigmatorNo = Sem.SsdStigmatorNo;
                SsdStigmatorABase = Math.Round(Sem.SsdStigmatorVa, DotNumber);
                SsdStigmatorBBase = Math.Round(Sem.SsdStigmatorVb, DotNumber);
                SsdAlignerXBase = Math.Round(Sem.SsdBeamAlignmentVx, DotNumber);
                SsdAlignerYBase = Math.Round(Sem.SsdBeamAlignmentVy, DotNumber);

                SedStigmatorNo = Sem.SedStigmatorNo;
                SedStigmatorABase = Math.Round(Sem.SedStigmatorVa, DotNumber);
                SedStigmatorBBase = Math.Round(Sem.SedStigmatorVb, DotNumber);
                SedAlignerXBase = Math.Round(Sem.SedBeamAlignmentVx, DotNumber);
                SedAlignerYBase = Math.Round(Sem.SedBeamAlignmentVy, DotNumber);
            }

            currentMode = KnobMode.KM_ALIGNER;
            Driver.StartReadAngle(100);

            rsp = new Response(e.Request, ResponseCode.Success, string.Empty);
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(rsp);
            _logger.Info("StartAligner ---<<< ");
        }

        /// <summary>
        /// Takes the same snapshot as StartAligner; here the knobs drive stigmator A and B, while
        /// the captured aligner X and Y are resent unchanged.
        /// </summary>
        private void StartStigmator(object sender, RequestPostedEventArgs e)
        {
            _logger.Info("StartStigmator --->>> ");
            Response rsp = null;
            if (currentMode != KnobMode.NONE)
            {
                rsp = new Response(e.Request, ResponseCode.Error, "Other Konb Mode is not yet stopped!");
                ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(rsp);
                _logger.Error("StartStigmator Failed:Other Konb Mode is not yet stopped! ---<<<");
                return;
            }

            if (!InTestMode)
            {
                SsdStigmatorNo = Sem.SsdStigmatorNo;
                SsdStigmatorABase = Math.Round(Sem.SsdStigmatorVa, DotNumber);
                SsdStigmatorBBase = Math.Round(Sem.SsdStigmatorVb, DotNumber);
                SsdAlignerXBase = Math.Round(Sem.SsdBeamAlignmentVx, DotNumber);
                SsdAlignerYBase = Math.Round(Sem.SsdBeamAlignmentVy, DotNumber);

                SedStigmatorNo = Sem.SedStigmatorNo;
                SedStigmatorABase = Math.Round(Sem.SedStigmatorVa, DotNumber);
                SedStigmatorBBase = Math.Round(Sem.SedStigmatorVb, DotNumber);
                SedAlignerXBase = Math.Round(Sem.SedBeamAlignmentVx, DotNumber);
                SedAlignerYBase = Math.Round(Sem.SedBeamAlignmentVy, DotNumber);
            }

            currentMode = KnobMode.KM_STIGMATOR;
            Driver.StartReadAngle(100);

            rsp = new Response(e.Request, ResponseCode.Success, string.Empty);
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(rsp);
            _logger.Info("StartStigmator ---<<< ");
        }

        /// <summary>
        /// Captures the coarse focus base and the three fine focus bases; which of them is used is
        /// decided at each report from Sem.IsSsd and Sem.LenMode.
        /// </summary>
        private void StartFineFocus(object sender, RequestPostedEventArgs e)
        {
            _logger.Info("StartFineFocus --->>> ");
            Response rsp = null;
            if (currentMode != KnobMode.NONE)
            {
                rsp = new Response(e.Request, ResponseCode.Error, "Other Konb Mode is not yet stopped!");
                ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(rsp);
                _logger.Error("StartFineFocus Failed:Other Konb Mode is not yet stopped! ---<<<");
                return;
            }

            if (!InTestMode)
            {
                CFBase = Math.Round(Sem.SsdUhrCoarseFocusCurrent, DotNumber);
                SsdHrFFBase = Math.Round(Sem.SsdHrFineFocusCurrent, DotNumber);
                SsdUhrFFBase = Math.Round(Sem.SsdUhrFineFocusCurrent, DotNumber);
                SedFFBase = Math.Round(Sem.SedHrFineFocusCurrent, DotNumber);
            }

            currentMode = KnobMode.KM_FINEFOCUS;
            Driver.StartReadAngle(100);

            rsp = new Response(e.Request, ResponseCode.Success, string.Empty);
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(rsp);
            _logger.Info("StartFineFocus ---<<< ");
        }

        /// <summary>
        /// Always succeeds, even when no mode is active. Zeroing the angles means a later mode
        /// starts from its fresh base, and a knob that sends no new report keeps contributing 0.
        /// </summary>
        private void StopRead(object sender, RequestPostedEventArgs e)
        {
            _logger.Info("StopRead --->>> ");
            currentMode = KnobMode.NONE;
            Driver.StopReadAngle();
            left = right = 0;
            Response rsp = new Response(e.Request, ResponseCode.Success, string.Empty);
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(rsp);
            _logger.Info("StopRead ---<<< ");
        }

        /// <summary>
        /// Blocks on the queued DisconnectServer command, then posts either its error code or
        /// success.
        /// </summary>
        private void DisconnectServer(object sender, RequestPostedEventArgs e)
        {
            _logger.Info("DisconnectServer --->>>");
            Response rsp = null;
            ICommandResult result = DisconnectServer().WaitForCompletion();

            if (result.Failed)
            {
                rsp = new Response(e.Request, ResponseCode.Error, result.ErrorCode);
                ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(rsp);
                _logger.Error("DisconnectServer Failed:" + result.ErrorCode + " ---<<<");
                return;
            }
            rsp = new Response(e.Request, ResponseCode.Success, string.Empty);
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(rsp);
            _logger.Info("DisconnectServer ---<<<");
        }
        public ICommandProxy DisconnectServer()
        {
            return base.EnqueueCommand(() => this.PerformDisconnectServer(), "DisconnectServer");
        }

        /// <summary>
        /// Stops angle reading before disconnecting and marks the component NotInitialized.
        /// currentMode is not reset, so a mode left running still blocks Start requests until
        /// StopRead.
        /// </summary>
        protected ICommandResult PerformDisconnectServer()
        {
            Driver.StopReadAngle();
            Driver.DisconnectServer();
            base.SetModuleState(ComponentStates.NotInitialized);
            return CommandResults.Succeeded;
        }

        private void ConnectServer(object sender, RequestPostedEventArgs e)
        {
            _logger.Info("ConnectServer --->>>");
            Response rsp = null;
            ICommandResult result = ConnectServer().WaitForCompletion();

            if (result.Failed)
            {
                rsp = new Response(e.Request, ResponseCode.Error, result.ErrorCode);
                ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(rsp);
                _logger.Error("ConnectServer Failed:" + result.ErrorCode + "---<<<");
                return;
            }
            rsp = new Response(e.Request, ResponseCode.Success, string.Empty);
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(rsp);
            _logger.Info("ConnectServer ---<<<");
        }
        public ICommandProxy ConnectServer()
        {
            return base.EnqueueCommand(() => this.PerformConnectServer(), "ConnectServer");
        }
        /// <summary>
        /// Reports Initializing while connecting, then Idle or Faulted depending on
        /// Driver.IsConnected afterwards; the failure text carries the connection string.
        /// </summary>
        protected ICommandResult PerformConnectServer()
        {
            base.SetModuleState(ComponentStates.Initializing);
            Driver.ConnectServer(ConectionString);
            if (Driver.IsConnected)
            {
                base.SetModuleState(ComponentStates.Idle);
                return CommandResults.Succeeded;
            }
            base.SetModuleState(ComponentStates.Faulted);
            return CommandResults.Failed("PerformConnectServer Failed:" + ConectionString);
        }

        private void Terminate(object sender, RequestPostedEventArgs e)
        {
            _logger.Info("Terminate --->>>");
            Response rsp = null;
            ICommandResult result = this.Terminate().WaitForCompletion();

            if (result.Failed)
            {
                rsp = new Response(e.Request, ResponseCode.Error, result.ErrorCode);
                ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(rsp);
                _logger.Error("Terminate Failed:" + result.ErrorCode + "---<<<");
                return;
            }
            rsp = new Response(e.Request, ResponseCode.Success, string.Empty);
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(rsp);
            _logger.Info("Terminate ---<<<");
        }
        public ICommandProxy Terminate()
        {
            return base.EnqueueCommand(() => this.PerformTerminate(), "Terminate");
        }
        /// <summary>
        /// Terminating performs the same steps as disconnecting.
        /// </summary>
        protected ICommandResult PerformTerminate()
        {
            return PerformDisconnectServer();
        }

        /// <summary>
        /// Waits for the queued Initialize command, which connects first, and posts its result.
        /// </summary>
        private void Initialize(object sender, RequestPostedEventArgs e)
        {
            _logger.Info("Initialize --->>>");
            Response rsp = null;
            ICommandResult result = this.Initialize().WaitForCompletion();

            if (result.Failed)
            {
                rsp = new Response(e.Request, ResponseCode.Error, result.ErrorCode);
                ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(rsp);
                _logger.Error("Initialize Failed:" + result.ErrorCode + "---<<<");
                return;
            }
            rsp = new Response(e.Request, ResponseCode.Success, string.Empty);
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(rsp);
            _logger.Info("Initialize ---<<<");
        }

        public override ICommandProxy Initialize()
        {
            return base.EnqueueCommand(() => this.PerformInitialize(), "Initialize");
        }

        /// <summary>
        /// The connection comes first; if it fails, the base initialization is skipped and the
        /// connection error code is passed on.
        /// </summary>
        protected override ICommandResult PerformInitialize()
        {
            ICommandResult result = PerformConnectServer();
            if (result.Failed)
            {
                return CommandResults.Failed(result.ErrorCode);
            }

            base.PerformInitialize();
            return CommandResults.Succeeded;
        }
        /// <summary>
        /// Runs once for each angle report from the driver. Id 1 updates the left angle, and any
        /// other Id updates the right. The angle is published first; then, outside test mode, the
        /// active mode's target is recomputed from both current angles.
        /// </summary>
        private void HandleKnobMoving(KnobAngleInfo Value)
        {
            bool isLeft = Value.Id == 1;
            double angel = Value.AngleVal;

            if (isLeft)
            {
                left = Math.Round(angel, 2);
                _LeftAngle.Value = left;
                ServiceLocator<IDataClientService, DataClientService>.Service.TriggerEvent(mOperateCompleted, _LeftAngle);
            }
            else
            {
                right = Math.Round(angel, 2);
                _RightAngle.Value = right;
                ServiceLocator<IDataClientService, DataClientService>.Service.TriggerEvent(mOperateCompleted, _RightAngle);
            }

            if (InTestMode) return;

            switch (currentMode)
            {
                case KnobMode.KM_FINEFOCUS:
                    // SSD with LenMode 0x01 uses the UHR fine focus base, other SSD lens modes use
                    // the HR base, and SED uses its own base. Example: base 1.2, left 30 with
                    // ffCoarseStep 0.01 and right 90 with ffFineStep 0.001 gives 1.2 + 0.39 =
                    // 1.59.
                    double basic = Sem.IsSsd ? ((Sem.LenMode == 0x01) ? SsdUhrFFBase : SsdHrFFBase) : SedFFBase;
                    double step = basic + Math.Round(left * ffCoarseStep + right * ffFineStep, DotNumber);

                    // In SSD with LenMode 0x01 the recorded coarse focus base is sent along with
                    // the fine value; otherwise only the fine value is set.
                    if (Sem.IsSsd && Sem.LenMode == 0x01)
                    {
                        Sem.PerformCoarseVsFineFocus(CFBase, step);
                    }
                    else
                        Sem.PerformHrModeFineFocus(step);
                    break;
                case KnobMode.KM_STIGMATOR:
                    // The left knob offsets VA and the right knob offsets VB, while X and Y stay
                    // at the captured aligner bases.
                    double VA = (Sem.IsSsd ? SsdStigmatorABase : SedStigmatorABase) + Math.Round(left * sVaStep, DotNumber);
                    double VB = (Sem.IsSsd ? SsdStigmatorBBase : SedStigmatorBBase) + Math.Round(right * sVbStep, DotNumber);
                    double X = Sem.IsSsd ? SsdAlignerXBase : SedAlignerXBase;
                    double Y = Sem.IsSsd ? SsdAlignerYBase : SedAlignerYBase;
                    Sem.PerformStigmatorParsSet(SsdStigmatorNo, new double[] { VA, VB, X, Y });
                    break;
                case KnobMode.KM_ALIGNER:
                    double vaBasic = Sem.IsSsd ? SsdStigmatorABase : SedStigmatorABase;
                    double vbBasic = Sem.IsSsd ? SsdStigmatorBBase : SedStigmatorBBase;
                    // The left knob offsets X and the right knob offsets Y, while VA and VB stay
                    // at their bases. Example: base X 0.5 with bAxStep 0.01 and left 45 gives
                    // 0.95.
                    double xstep = (Sem.IsSsd ? SsdAlignerXBase : SedAlignerXBase) + Math.Round(left * bAxStep, DotNumber);
                    double ystep = (Sem.IsSsd ? SsdAlignerYBase : SedAlignerYBase) + Math.Round(right * bAyStep, DotNumber);
                    Sem.PerformStigmatorParsSet(SsdStigmatorNo, new double[] { vaBasic, vbBasic, xstep, ystep });
                    break;
                case KnobMode.KM_ZHEIGHT:
                    // Reports that arrive while Z is moving are dropped; because the target is
                    // absolute, the next report after motion stops uses the latest angles.
                    // Example: ZCoarseMax 500 gives zCoarseStep 500/360000, so left 720 and right
                    // 0 target ZHeightBase + 1.0.
                    if (!Stage.ZStage.IsZMoving)
                    {
                        double zstep = Math.Round(left * zCoarseStep + right * zFineStep, DotNumber);
                        Stage.AxisStageMoveToPosition(AxisStage.Z, ZHeightBase + zstep);
                    }
                    break;
                case KnobMode.NONE:
                    break;
            }
        }

        /// <summary>
        /// Name-only form: Stage and Sem stay unset and InTestMode starts true, so Start handlers
        /// and knob reports do not touch them unless TestMode is later turned off.
        /// </summary>
        public KnobProxy(string name) : base(name)
        {
            _logger = LoggerManager.GetLogger("KnobProxy");
            ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.RegisterParameterTree("ECS");

            InTestMode = true;
            left = right = 0;
        }
        /// <summary>
        /// Normal form, with the stage and SEM proxies that the knob modes act on; InTestMode keeps
        /// its false default.
        /// </summary>
        public KnobProxy(string name, WaferStageDriverProxy stage, SEMProxy sem) : base(name)
        {
            _logger = LoggerManager.GetLogger("KnobProxy");
            ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.RegisterParameterTree("ECS");

            Stage = stage;
            Sem = sem;
            currentMode = KnobMode.NONE;
            left = right = 0;
        }

        /// <summary>
        /// Reads the ECS.Knob parameters and converts each maximum into a per-degree step. Example:
        /// FFCoarseMax 3.6 gives ffCoarseStep 0.01, so a left angle of 90 adds 0.9. Parse throws on
        /// a non-numeric value, and the Z maximums must be integers.
        /// </summary>
        private void ReadConfigPars()
        {
            ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.RegisterParameters("ECS.Knob");
            Branch branch = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetBranch("ECS.Knob");
            ConectionString = branch.GetParameter("ConStr").Value;

            double ffCoarseMaxValue = Double.Parse(branch.GetParameter("FFCoarseMax").Value);
            double ffFineMaxValue = Double.Parse(branch.GetParameter("FFFineMax").Value);
            ffCoarseStep = ffCoarseMaxValue / 360;
            ffFineStep = ffFineMaxValue / 360;

            // Stigmator A and B share one maximum, and aligner X and Y share another.
            double svMaxValue = Double.Parse(branch.GetParameter("SVMax").Value);
            sVaStep = svMaxValue / 360;
            sVbStep = svMaxValue / 360;
            
            double baMaxValue = Double.Parse(branch.GetParameter("BAMax").Value);
            bAxStep = baMaxValue / 360;
            bAyStep = baMaxValue / 360;
            
            int coarseZMaxValue = Int32.Parse(branch.GetParameter("ZCoarseMax").Value);
            int FineZMaxValue = Int32.Parse(branch.GetParameter("ZFineMax").Value);
            // Z divides by 360000.0 rather than 360; the floating-point literal keeps the integer
            // maximums from being truncated by integer division.
            zCoarseStep = coarseZMaxValue / 360000.0;
            zFineStep = FineZMaxValue / 360000.0;

            // The configured maximums, not the derived steps, are published as status variables.
            _CoarseFFMax.Value = ffCoarseMaxValue;
            _FineFFMax.Value = ffFineMaxValue;
            _SVMax.Value = svMaxValue;
            _BAMax.Value = baMaxValue;
            _CoarseZMax.Value = coarseZMaxValue;
            _FineZMax.Value = FineZMaxValue;
            ServiceLocator<IDataClientService, DataClientService>.Service.SetVariables(_CoarseFFMax, _FineFFMax, _SVMax, _BAMax, _CoarseZMax, _FineZMax);
        }
    }
}
