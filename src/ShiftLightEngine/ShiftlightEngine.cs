/*
 * Coordinates a USB shift light unit: it tracks whether the board is disconnected, in normal mode
 * or in boot mode, reads and writes its settings, and drives firmware updates. Each command is
 * built and executed on its own. Any exception it throws is swallowed and routed to CheckState,
 * which compares the current BoardState with the last one seen and moves State through
 * BoardStateChanged when they differ. The three controls report back through the public ended and
 * progress methods, which decide the next step. Init must run before Start, and UpdateFirmware
 * stores the file name used once boot mode is reached.
 */
using System;

namespace ShiftLightEngine
{
    /// <summary>
    /// Progress of a firmware update in percent, forwarded from UpdateControl.
    /// </summary>
    public class UpdateProgressArgs : EventArgs
    {
        public int Percent;
    }
    /// <summary>
    /// Outcome of a firmware update. It is raised only while the board is still in boot mode.
    /// </summary>
    public class UpdateEndedArgs : EventArgs
    {
        public bool succes;
    }


    public class ShiftlightEngine
    {
        /// <summary>
        /// Last board state the engine acted on. Only Init and BoardStateChanged change it, and
        /// CheckState compares against it.
        /// </summary>
        private BoardState boardState;
        /// <summary>
        /// Engine-level state, which adds transitional and test modes on top of the board states.
        /// </summary>
        private State state;
        private ConnectivityControl connectivityControl;
        private InfoControl infoControl;
        private UpdateControl updateControl;
        /// <summary>
        /// Notified on every call to BoardStateChanged.
        /// </summary>
        private ShiftlightState observer;
        /// <summary>
        /// Keeps Init from running twice and keeps Stop from acting when the engine was never
        /// started.
        /// </summary>
        private bool running;
        /// <summary>
        /// Held between UpdateFirmware and the moment the board reports boot mode.
        /// </summary>
        private string hexFileName;
        

        public event EventHandler<InfoParameters> InfoEvent;
        public event EventHandler<UpdateProgressArgs> UpdateEvent;
        public event EventHandler<UpdateEndedArgs> UpdateEndedEvent;

        /// <summary>
        /// Builds the three controls with a back reference so they can report through the public
        /// callback methods.
        /// </summary>
        public ShiftlightEngine(ShiftlightState observer) 
        {
            this.observer = observer;

            connectivityControl = new ConnectivityControl(this);
            infoControl = new InfoControl(this);
            updateControl = new UpdateControl(this);
        }

        /// <summary>
        /// Does nothing when there are no subscribers.
        /// </summary>
        public void NewInfo(InfoParameters info)
        {
            if (InfoEvent != null)
            {
                InfoEvent(this, info);
            }
        }

        /// <summary>
        /// Rechecks the board when live readings stop. If it is still in normal mode, the driver is
        /// reset and readings restart; boot mode changes nothing. A disconnect is reported only
        /// from NORMAL or COLOR_MODE.
        /// </summary>
        public void InfoControlEnded()
        {
            BoardState conState = connectivityControl.GetState();
            switch (conState)
            {
                case BoardState.BOARD_NORMAL:
                    MPUSBDriver.Instance.Reset();
                    infoControl.Start();
                    break;
                case BoardState.BOARD_BOOT:
                    break;
                case BoardState.BOARD_DISCONNECTED:
                    if ((state == State.NORMAL) || (state == State.COLOR_MODE))
                    {
                        BoardStateChanged(BoardState.BOARD_DISCONNECTED);
                    }
                    else if (state == State.ENTERING_BOOT)
                    {
                        //Ignore in case we have just uploaded 
                        //and need to rediscover.
                    }
                    break;
            }
        }

        /// <summary>
        /// Ends a timed wait for a mode change started by EnterBootMode or Reset. The local
        /// boardState shadows the field, which stays unchanged unless BoardStateChanged runs. When
        /// no such wait is pending, it falls back to CheckState.
        /// </summary>
        public void ConnectivityControlEnded()
        {
            BoardState boardState = connectivityControl.GetState();
            switch (state)
            {
                case State.ENTERING_BOOT:
                    if (boardState == BoardState.BOARD_BOOT)
                    {
                        BoardStateChanged(BoardState.BOARD_BOOT);
                        // StartUpdate uses hexFileName, so UpdateFirmware must have set it before
                        // entering boot mode.
                        StartUpdate();
                    }
                    else if (boardState == BoardState.BOARD_DISCONNECTED)
                    {
                        BoardStateChanged(BoardState.BOARD_DISCONNECTED);
                    }
                    else
                    {
                        // Timed out still in normal mode, where live readings go on.
                        state = State.NORMAL;
                    }
                    break;
                case State.ENTERING_NORMAL:
                    if (boardState == BoardState.BOARD_NORMAL)
                    {
                        BoardStateChanged(BoardState.BOARD_NORMAL);
                    }
                    else if (boardState == BoardState.BOARD_DISCONNECTED)
                    {
                        BoardStateChanged(BoardState.BOARD_DISCONNECTED);
                    }
                    else
                    {
                        // Timed out still in boot mode.
                        state = State.BOOT;
                    }
                    break;
                default:
                    CheckState();
                    break;
            }
        }

        public void UpdateProgress(int percent)
        {
            if (UpdateEvent != null)
            {
                
                UpdateProgressArgs args = new UpdateProgressArgs();
                args.Percent = percent;
                UpdateEvent(this, args);
            }
        }

        /// <summary>
        /// The result reaches UpdateEndedEvent only if the board is still in boot mode. A
        /// disconnect is reported as a state change instead, and in any other board state the
        /// result is dropped.
        /// </summary>
        public void UpdateEnded(bool succes)
        {
            BoardState boardState = connectivityControl.GetState();
            if (boardState == BoardState.BOARD_BOOT)
            {

                UpdateEndedArgs args = new UpdateEndedArgs();
                args.succes = succes;
                if (UpdateEndedEvent != null)
                {
                    UpdateEndedEvent(this, args);
                }
            }
            else if (boardState == BoardState.BOARD_DISCONNECTED)
            {
                BoardStateChanged(BoardState.BOARD_DISCONNECTED);
	        }
        }

        /// <summary>
        /// Acts only once until Stop is called. The driver choice is set before the first
        /// connectivity query, whose result picks the starting State.
        /// </summary>
        public void Init(bool useOldDriver)
        {
            if (!running)
            {
                running = true;

                MPUSBDriver.Instance.UseOldDriver = useOldDriver;

                boardState = connectivityControl.GetState();
                switch (boardState)
                {
                    case BoardState.BOARD_DISCONNECTED:
                        state = State.DISCONNECTED;
                        break;
                    case BoardState.BOARD_NORMAL:
                        state = State.NORMAL;
                        break;
                    case BoardState.BOARD_BOOT:
                        state = State.BOOT;
                        break;
                }
            }
        }

        /// <summary>
        /// Resumes the activity that belongs to the current state. While disconnected it watches
        /// for a change of board state; in normal mode it loads scaling factors and starts live
        /// readings. Other states start nothing.
        /// </summary>
        public void Start()
        {
            switch (state)
            {
                case State.DISCONNECTED:
                connectivityControl.StartTrackChangeState(boardState);
                    break;
                case State.NORMAL:
                    Configuration configuration;
                    GetConfiguration(out configuration);

                    // A failed read keeps the factors of the last import. Where it found the unit
                    // gone, the engine has already moved on and follows the plug-in instead.
                    if (configuration != null)
                    {
                        infoControl.UpdateScalingFactors(configuration.rpmScalingFactorA, configuration.rpmScalingFactorB, 
                            configuration.mphScalingFactorA, configuration.mphScalingFactorB);
                    }

                    if (state == State.NORMAL)
                    {
                        infoControl.Start();
                    }
                    break;
            }
        }

        /// <summary>
        /// Stops whichever control the current state runs. In BOOT and the ENTERING states nothing
        /// is stopped, and UpdateControl is not stopped here.
        /// </summary>
        public void Stop()
        {
            if (running)
            {
                running = false;

                switch (state)
                {
                    case State.DISCONNECTED:
                        connectivityControl.Stop();
                        break;
                    case State.NORMAL:
                    case State.COLOR_MODE:
                    case State.OUTPUT_MODE:
                        infoControl.Stop();
                        break;
                }
            }
        }

        public State EngineState
        {
            get { return state; }
        }

        /// <summary>
        /// The serial number is four bytes written as two-digit hex and joined by dots; for
        /// example, 0x1A, 0x02, 0xFF and 0x00 give "1A.02.FF.00". On any failure all three outputs
        /// are null.
        /// </summary>
        public void GetInfo(out string version, out string productId, out string serialNumber)
        {
            try
            {
               ReadInfoCommand c = new ReadInfoCommand();
                c.Execute();

                version = string.Format("{0}.{1}", c.majorRevision, c.minorRevision);
                productId = string.Format("{0}.{1}", c.majorProductId, c.minorProductId);
                serialNumber = string.Format("{0}.{1}.{2}.{3}", c.serialNumber[0].ToString("X2"), 
                                             c.serialNumber[1].ToString("X2"), c.serialNumber[2].ToString("X2"), 
                                             c.serialNumber[3].ToString("X2"));
            }
            catch (Exception)
            {
                CheckState();
                version = null;
                productId = null;
                serialNumber = null;
            }
        }

        /// <summary>
        /// The configuration is read first because the limits and output-settings reads take it.
        /// Any read that fails leaves its field null, and drive ratios and scaling factors are
        /// refreshed only when the configuration was read.
        /// </summary>
        public void ImportData(out ShiftlightData data)
        {
            data = new ShiftlightData();
            GetConfiguration(out data.configuration);
            GetLimits(data.configuration, out data.limits);
            GetDisplayWarning(out data.warning);
            GetDisplayAlarm(out data.alarm);
            GetDisplayRedline(out data.redline);
            GetOutputSettings(data.configuration, out data.outputs);
            if (data.configuration != null)
            {
                infoControl.UpdateReferenceDriveRatios(data.configuration);
                infoControl.UpdateScalingFactors(data.configuration.rpmScalingFactorA, data.configuration.rpmScalingFactorB,
                            data.configuration.mphScalingFactorA, data.configuration.mphScalingFactorB);
            }
        }

        /// <summary>
        /// Writes each block, reads it back and compares, retrying up to 10 times per block.
        /// Configuration goes first because the limits and output writes take it. The first block
        /// that never matches makes the method return false, and later blocks are not written.
        /// </summary>
        public bool ExportData(ShiftlightData data)
        {
            int retry = 10;
            Configuration rConfiguration = null;
            for (int i = 0; i < retry; i++)
            {
                SetConfiguration(data.configuration);
                GetConfiguration(out rConfiguration);                
                if (data.configuration == rConfiguration)
                {
                    break;
                }
                // On the tenth failed attempt (i = 9) the export gives up.
                if (i == retry - 1)
                {
                    return false;
                }
            }

            Limits limits;
            for (int i = 0; i < retry; i++)
            {
                SetLimits(data.limits, data.configuration);
                // The read-back uses the configuration just read from the unit, while the write
                // used the caller's copy.
                GetLimits(rConfiguration, out limits);
                if (data.limits == limits)
                {
                    break;
                }
                if (i == retry - 1)
                {
                    return false;
                }
            }

            Display warning;
            for (int i = 0; i < retry; i++)
            {
                SetDisplayWarning(data.warning);
                GetDisplayWarning(out warning);
                if (data.warning == warning)
                {
                    break;
                }
                if (i == retry - 1)
                {
                    return false;
                }
            }

            Display alarm;
            for (int i = 0; i < retry; i++)
            {
                SetDisplayAlarm(data.alarm);
                GetDisplayAlarm(out alarm);
                if (data.alarm == alarm)
                {
                    break;
                }
                if (i == retry - 1)
                {
                    return false;
                }
            }

            Display redline;
            for (int i = 0; i < retry; i++)
            {
                SetDisplayRedline(data.redline);
                GetDisplayRedline(out redline);
                if (data.redline == redline)
                {
                    break;
                }
                if (i == retry - 1)
                {
                    return false;
                }
            }

            OutputSettings settings;
            for (int i = 0; i < retry; i++)
            {
                SetOutputSettings(data.configuration, data.outputs);
                GetOutputSettings(data.configuration, out settings);
                if (data.outputs == settings)
                {
                    break;
                }
                if (i == retry - 1)
                {
                    return false;
                }
            }

            // Scaling factors and gear thresholds change only after every block has been verified.
            infoControl.UpdateReferenceDriveRatios(data.configuration);
            infoControl.UpdateScalingFactors(data.configuration.rpmScalingFactorA, data.configuration.rpmScalingFactorB,
                        data.configuration.mphScalingFactorA, data.configuration.mphScalingFactorB);

            return true;
        }

        public void SetDemoMode(int mode)
        {
            try
            {
                WriteDemoModeCommand c = new WriteDemoModeCommand(mode);
                c.Execute();
            }
            catch (Exception)
            {
                CheckState();
            }
        }

        /// <summary>
        /// Acts only in boot mode. After the reset command it starts a search for normal mode with
        /// a 5000 limit, and ConnectivityControlEnded completes the transition.
        /// </summary>
        public void Reset()
        {
            BoardState boardState = connectivityControl.GetState();
            if (boardState == BoardState.BOARD_BOOT)
            {
                try
                {
                ResetCommand c = new ResetCommand();
                    c.Execute();
                    state = State.ENTERING_NORMAL;
                    connectivityControl.StartLookForState(BoardState.BOARD_NORMAL, 5000);
                }
                catch
                {
                    CheckState();
                }
            }
        }

        /// <summary>
        /// State changes only after the command succeeds. On failure it keeps its old value unless
        /// CheckState finds that the board itself changed.
        /// </summary>
        public void SetColorMode(bool enable)
        {
            try
            {
                SetColorModeCommand c = new SetColorModeCommand(enable);
                c.Execute();
                state = enable ? State.COLOR_MODE : State.NORMAL;
            }
            catch (Exception)
            {
                CheckState();
            }
        }

        public void TestColor(RgbColor color)
        {
            try
            {
                TestColorCommand c = new TestColorCommand(color);
                c.Execute();
            }
            catch (Exception)
            {
                CheckState();
            }
        }

        /// <summary>
        /// Follows the same pattern as SetColorMode, switching between OUTPUT_MODE and NORMAL.
        /// </summary>
        public void SetOutputTestMode(bool enable)
        {
            try
            {
                SetOutputTestModeCommand c = new SetOutputTestModeCommand(enable);
                c.Execute();
                state = enable ? State.OUTPUT_MODE : State.NORMAL;
            }
            catch (Exception)
            {
                CheckState();
            }
        }

        public void TestSetOutputs(bool[] outputStatus)
        {
            try
            {
                SetOutputsCommand c = new SetOutputsCommand(outputStatus);
                c.Execute();
            }
            catch (Exception)
            {
                CheckState();
            }
        }

        /// <summary>
        /// Outside boot mode the update waits until ConnectivityControlEnded sees the board in boot
        /// mode. Already in boot mode, it starts at once.
        /// </summary>
        public void UpdateFirmware(String fileName)
        {
            hexFileName = fileName;
            if (state != State.BOOT)
            {
                EnterBootMode();
            }
            else
            {
                StartUpdate();
            }
        }

        /// <summary>
        /// Each Get and Set method below wraps one command. A failure runs CheckState, and the
        /// reads then yield null.
        /// </summary>
        private void GetLimits(Configuration configuration, out Limits limits)
        {
            try
            {
                ReadLimitsCommand c = new ReadLimitsCommand(configuration);
                c.Execute();
                limits = c.limits;
            }
            catch (Exception)
            {
                CheckState();
                limits =  null;
            }
        }

        private void SetLimits(Limits limits, Configuration configuration)
        {
            try
            {
                WriteLimitsCommand c = new WriteLimitsCommand(limits, configuration);
                c.Execute();
            }
            catch (Exception)
            {
                CheckState();
            }
        }

        private void GetDisplayWarning(out Display display)
        {
            try
            {
                ReadDisplayWarningCommand c = new ReadDisplayWarningCommand();
                c.Execute();
                display = c.display;
            }
            catch (Exception)
            {
                CheckState();
                display = null;
            }
        }

        private void SetDisplayWarning(Display display)
        {
            try
            {
                WriteDisplayWarningCommand c = new WriteDisplayWarningCommand(display);
                c.Execute();
            }
            catch (Exception)
            {
                CheckState();
            }
        }

        private void GetDisplayAlarm(out Display display)
        {
            try
            {
                ReadDisplayAlarmCommand c = new ReadDisplayAlarmCommand();
                c.Execute();
                display = c.display;
            }
            catch (Exception)
            {
                CheckState();
                display = null;
            }
        }

        private void SetDisplayAlarm(Display display)
        {
            try
            {
                WriteDisplayAlarmCommand c = new WriteDisplayAlarmCommand(display);
                c.Execute();
            }
            catch (Exception)
            {
                CheckState();
            }
        }

        private void GetDisplayRedline(out Display display)
        {
            try
            {
                ReadDisplayRedlineCommand c = new ReadDisplayRedlineCommand();
                c.Execute();
                display = c.display;
            }
            catch (Exception)
            {
                CheckState();
                display = null;
            }
        }

        private void SetDisplayRedline(Display display)
        {
            try
            {
                WriteDisplayRedlineCommand c = new WriteDisplayRedlineCommand(display);
                c.Execute();
            }
            catch (Exception)
            {
                CheckState();
            }
        }

        private void GetConfiguration(out Configuration configuration)
        {
            try
            {
                ReadConfigurationCommand c = new ReadConfigurationCommand();
                c.Execute();
                configuration = c.configuration;
            }
            catch (Exception)
            {
                CheckState();
                configuration = null;
            }
        }

        private void SetConfiguration(Configuration configuration)
        {
            try
            {
                WriteConfigurationCommand c = new WriteConfigurationCommand(configuration);
                c.Execute();
            }
            catch (Exception)
            {
                CheckState();
            }
        }

        private void GetOutputSettings(Configuration configuration, out OutputSettings settings)
        {
            try
            {
                ReadOutputSettingsCommand c = new ReadOutputSettingsCommand(configuration);
                c.Execute();
                settings = c.settings;
            }
            catch (Exception)
            {
                CheckState();
                settings = null;
            }
        }

        private void SetOutputSettings(Configuration configuration, OutputSettings settings)
        {
            try
            {
                WriteOutputSettingsCommand c = new WriteOutputSettingsCommand(settings, configuration);
                c.Execute();
            }
            catch (Exception)
            {
                CheckState();
            }
        }

        /// <summary>
        /// ENTERING_BOOT is set only after the command succeeds. The engine then searches, with a
        /// 5000 limit, for the board to reappear in boot mode.
        /// </summary>
        private void EnterBootMode()
        {
            try
            {
                EnterBootCommand c = new EnterBootCommand();
                c.Execute();
                state = State.ENTERING_BOOT;
                connectivityControl.StartLookForState(BoardState.BOARD_BOOT, 5000);
            }
            catch (Exception)
            {
                CheckState();
            }
            
        }

        private void StartUpdate()
        {
            updateControl.Start(hexFileName);
        }

        /// <summary>
        /// Central transition: stores the board state, maps it to State, and starts live readings
        /// on normal or change tracking on disconnect. It notifies the observer on every call, even
        /// when State stays the same.
        /// </summary>
        private void BoardStateChanged(BoardState boardState)
        {
            this.boardState = boardState;
            switch (boardState)
            {
                case BoardState.BOARD_NORMAL:
                    state = State.NORMAL;
                    infoControl.Start();
                    break;
                case BoardState.BOARD_BOOT:
                    state = State.BOOT;
                    break;
                case BoardState.BOARD_DISCONNECTED:
                    state = State.DISCONNECTED;
					connectivityControl.StartTrackChangeState(boardState);
                    break;
            }
            observer.StateChanged(state);
        }

        /// <summary>
        /// Called after every failed command, so a failure caused by the unit being unplugged or
        /// rebooted moves the engine to the matching state. An unchanged board state does nothing.
        /// </summary>
        private void CheckState()
        {
            BoardState conState = connectivityControl.GetState();
            if (conState != boardState)
            {
                BoardStateChanged(conState);
            }
        }
    }
}
