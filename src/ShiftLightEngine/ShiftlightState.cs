using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace ShiftLightEngine {

	[Serializable]
	public class ShiftlightData {
		public Limits limits = new Limits();
		public Display warning = new Display();
		public Display alarm = new Display();
		public Display redline = new Display();
		public Configuration configuration = new Configuration();
		public OutputSettings outputs = new OutputSettings();

		public ShiftlightData() { }

		public void LoadDefaults() {
			if(limits == null) { limits = new Limits(); }
			if(warning == null) { warning = new Display(); }
			if(alarm == null) { alarm = new Display(); }
			if(redline == null) { redline = new Display(); }
			if(configuration == null) { configuration = new Configuration(); }
			if(outputs == null) { outputs = new OutputSettings(); }
		}

		public ShiftlightData(ShiftlightData data) {
			limits = new Limits(data.limits);
			warning = new Display(data.warning);
			alarm = new Display(data.alarm);
			redline = new Display(data.redline);
			configuration = new Configuration(data.configuration);
			outputs = new OutputSettings(data.outputs);
		}

		/// <summary>
		/// Compares member by member, using each member type's own operator.
		/// </summary>
		public static bool operator == (ShiftlightData a, ShiftlightData b) {
			if(ReferenceEquals(a, b)) { return true; }
			if(((object)a == null) || ((object)b == null)) { return false; }
			return  a.limits == b.limits
				 && a.warning == b.warning
				 && a.alarm == b.alarm
				 && a.redline == b.redline
				 && a.configuration == b.configuration
				 && a.outputs == b.outputs;
		}

		public static bool operator != (ShiftlightData a, ShiftlightData b) { return !(a == b); }

		/*
		 * Validate
		 * Purpose:  Validate the current data to be uploaded to the device
		 * Receives: [out] string* error -> Error message if validation fails
		 * Returns:  bool -> True if input is valid
		 */
		public bool Validate(out string error) {
			// Validation stops at the first failure, so error holds that one message. Limits
			// receives configuration because speedSignal and transmissionType decide which limits
			// apply.
			return limits.Validate(configuration, out error)
				&& warning.Validate("warning", out error)
				&& alarm.Validate("alarm", out error)
				&& redline.Validate("redline", out error)
				&& configuration.Validate(out error)
				&& outputs.Validate(out error);
		}
	}

	[Serializable]
	public class Limits {
		public LimitsOnGear[] limitsOnGear;
		public ushort redLine = 6000;
		public ushort alarmOnNg = 5000;
		public ushort warningOnNg = 4000;

		public const ushort MaxRpm = 9999;
		public const ushort MinRpm = 750;

		public Limits() {
			limitsOnGear = new LimitsOnGear[Settings.MaxGearPosition];
			for(int i = 0; i < Settings.MaxGearPosition; i++) {
				limitsOnGear[i] = new LimitsOnGear();
			}
		}

		public Limits(Limits limits) {
			// The source must hold at least Settings.MaxGearPosition entries.
			limitsOnGear = new LimitsOnGear[Settings.MaxGearPosition];
			for(int i = 0; i < Settings.MaxGearPosition; i++) {
				limitsOnGear[i] = new LimitsOnGear(limits.limitsOnGear[i]);
			}
			redLine = limits.redLine;
			alarmOnNg = limits.alarmOnNg;
			warningOnNg = limits.warningOnNg;
		}

		public static bool operator == (Limits a, Limits b) {
			if(ReferenceEquals(a, b)) { return true; }
			if(((object)a == null) || ((object)b == null)) { return false; }
			for(int i = 0; i < Settings.MaxGearPosition; i++) {
				if(a.limitsOnGear[i] != b.limitsOnGear[i]) { return false; }
			}
			return a.redLine == b.redLine
				&& a.alarmOnNg == b.alarmOnNg
				&& a.warningOnNg == b.warningOnNg;
		}

		public static bool operator != (Limits a, Limits b) { return !(a == b); }

		/*
		 * Validate
		 * Purpose:  Validate the current limits to be uploaded to the device
		 * Receives: [in] Configuration configuration -> Current configuration
		 *           [out] string* error -> Error message if validation fails
		 * Returns:  bool -> True if input is valid
		 */
		public bool Validate(Configuration configuration, out string error) {
			// Check configuration.speedSignal to know which parameters to verify
			if(configuration.speedSignal == Configuration.SpeedSignal.NotUsed) {
				// Without a speed signal only the alarmOnNg/warningOnNg pair is checked. With one,
				// the per-gear limits below are checked instead.
				if(alarmOnNg < MinRpm || alarmOnNg > MaxRpm) {
					error = String.Format("RPM Value out of range. Must be between {0} and {1}!", MinRpm, MaxRpm);
					return false;
				}
				if(warningOnNg < MinRpm || warningOnNg > MaxRpm) {
					error = String.Format("RPM Value out of range. Must be between {0} and {1}!", MinRpm, MaxRpm);
					return false;
				}
				// Equal warning and alarm values pass; only a warning above the alarm fails.
				if(warningOnNg > alarmOnNg) {
					error = String.Format("Warning Limit must be less than Alarm Limit!");
					return false;
				}
				if(alarmOnNg > redLine) {
					error = String.Format("Alarm Limit must be less than Engine Redline Limit!");
					return false;
				}
			} else {
				for(int i = 0; i < Settings.MaxGearPosition; i++) {
					if(!limitsOnGear[i].Validate(i + 1, out error)) { return false; }
					if(limitsOnGear[i].alarmOn > redLine) {
						error = String.Format("Gear Position {0}:\nAlarm Limit must be less than Engine Redline Limit!", (i + 1));
						return false;
					}
					// A five-speed transmission stops after position 5 (index 4), so position 6 is
					// never checked.
					if(i == 4 && configuration.transmissionType == Configuration.TransmissionType.Speed5) {
						break;
					}
				}
			}

			// redLine is range-checked last, so an alarm-versus-redline error can be reported
			// before a redline range error.
			if(redLine < MinRpm || redLine > MaxRpm) {
				error = String.Format("RPM Value out of range. Must be between {0} and {1}!", MinRpm, MaxRpm);
				return false;
			}

			error = null;
			return true;
		}

		[Serializable]
		public class LimitsOnGear {
			public ushort alarmOn = 5000;
			public ushort warningOn = 4000;

			public LimitsOnGear() { }

			public LimitsOnGear(LimitsOnGear limitsOnGear) {
				alarmOn = limitsOnGear.alarmOn;
				warningOn = limitsOnGear.warningOn;
			}

			public static bool operator == (LimitsOnGear a, LimitsOnGear b) {
				if(ReferenceEquals(a, b)) { return true; }
				if(((object)a == null) || ((object)b == null)) { return false; }
				return a.alarmOn == b.alarmOn && a.warningOn == b.warningOn;
			}

			public static bool operator != (LimitsOnGear a, LimitsOnGear b) { return !(a == b); }

			/*
			 * Validate
			 * Purpose:  Validate the current limits on gear for gear position to be uploaded to the device
			 * Receives: [in] int position -> Gear position
			 *           [out] string* error -> Error message if validation fails
			 * Returns:  bool -> True if input is valid
			 */
			public bool Validate(int position, out string error) {
				if(warningOn < MinRpm || warningOn > MaxRpm) {
					error = String.Format("Gear Position {0}:\nRPM Value out of range. Must be between {1} and {2}!", position, MinRpm, MaxRpm);
					return false;
				}
				if(alarmOn < MinRpm || alarmOn > MaxRpm) {
					error = String.Format("Gear Position {0}:\nRPM Value out of range. Must be between {1} and {2}!", position, MinRpm, MaxRpm);
					return false;
				}
				if(warningOn > alarmOn) {
					error = String.Format("Gear Position {0}:\nWarning Limit must be less than Alarm Limit!", position);
					return false;
				}
				error = null;
				return true;
			}
		}
	}

	[Serializable]
	public class RgbColor {
		public byte red;
		public byte green;
		public byte blue;

		public RgbColor() { }

		public RgbColor(RgbColor rgb) {
			red = rgb.red;
			green = rgb.green;
			blue = rgb.blue;
		}

		public static bool operator == (RgbColor a, RgbColor b) {
			if(ReferenceEquals(a, b)) { return true; }
			if(((object)a == null) || ((object)b == null)) { return false; }
			return a.red == b.red && a.green == b.green && a.blue == b.blue;
		}

		public static bool operator != (RgbColor a, RgbColor b) { return !(a == b); }
	}

	[Serializable]
	public class Display {
		public Config config;
		public RgbColor color;
		public RgbColor secondColor;
		public Action[] actions;

		public const int MaxLedActions = 6;

		/*
		 * Max /Min values used in NumericUDT_Validated control
		 */
		public const ushort MaxTime = 1000;
		public const ushort MinTime = 100;

		public Display() {
			actions = new Action[MaxLedActions];
			for(int i = 0; i < MaxLedActions; i++) {
				actions[i] = new Action();
			}
			color = new RgbColor();
			secondColor = new RgbColor();
		}

		public Display(Display display) {
			config = display.config;
			color = new RgbColor(display.color);
			secondColor = new RgbColor(display.secondColor);
			actions = new Action[MaxLedActions];
			for(int i = 0; i < MaxLedActions; i++) {
				// The source must hold MaxLedActions actions and non-null colours.
				actions[i] = new Action(display.actions[i]);
			}
		}

		[Serializable]
		public class Action {
			public bool state;
			public ushort time;
			public byte red;
			public byte green;
			public byte blue;

			public Action() { }

			public Action(Action action) {
				state = action.state;
				time = action.time;
				red = action.red;
				green = action.green;
				blue = action.blue;
			}

			public static bool operator == (Action a, Action b) {
				if(ReferenceEquals(a, b)) { return true; }
				if(((object)a == null) || ((object)b == null)) { return false; }
				// Two actions that both have time 0 count as equal whatever their state and
				// colour, because a zero time ends the action sequence.
				if(a.time == b.time && a.time == 0) { return true; }
				return a.state == b.state
					&& a.time == b.time
					&& a.red == b.red
					&& a.green == b.green
					&& a.blue == b.blue;
			}
			public static bool operator != (Action a, Action b) { return !(a == b); }
		}

		public enum Config { UserDefined, SolidColor, BlinkingOneColor, FastBlinkingOneColor, BlinkingTwoColors, FastBlinkingTwoColors };

		public static bool operator == (Display a, Display b) {
			if(ReferenceEquals(a, b)) { return true; }
			if(((object)a == null) || ((object)b == null)) { return false; }
			if(a.config != b.config) { return false; }
			// Only the fields the chosen config uses are compared. For example, two SolidColor
			// displays that differ only in secondColor or actions are still equal.
			switch(a.config) {
				case Config.SolidColor:
				case Config.BlinkingOneColor:
				case Config.FastBlinkingOneColor:
					if(a.color != b.color) { return false; }
					break;
				case Config.BlinkingTwoColors:
				case Config.FastBlinkingTwoColors:
					if(a.color != b.color || a.secondColor != b.secondColor) { return false; }
					break;
				case Config.UserDefined:
					for(int i = 0; i < MaxLedActions; i++) {
						if(a.actions[i] != b.actions[i]) { return false; }
						// Reaching this line means both actions matched, so a zero time on a
						// implies a zero time on b as well. Actions after that terminator are left
						// out of the comparison.
						if(a.actions[i].time == 0) { break; }
					}
					break;
			}
			return true;
		}

		public static bool operator != (Display a, Display b) { return !(a == b); }

		/*
		 * Validate
		 * Purpose:  Validate the current display to be uploaded to the device
		 * Receives: [in] string display -> Display name [warning, alarm, redline]
		 *           [out] string* error -> Error message if validation fails
		 * Returns:  bool -> True if input is valid
		 */
		public bool Validate(string display, out string error) {
			// Every display is accepted as it stands.
			error = null;
			return true;
		}
	}

	[Serializable]
	public class Configuration {
		public float[] gearRatios = new float[] { 11.425f, 7.181f, 5.397f, 4.407f, 3.656f, 2.986f };
		public float tireDiameter = 24.000f;
		public float rpmScalingFactorA = 30.00f;
		public float rpmScalingFactorB = 0;
		public float mphScalingFactorA = 0.099f;
		public float mphScalingFactorB = 1.243f;
		public ushort rpmOffLimit = 300;
		public ushort mphOffLimit = 5;
		public TransmissionType transmissionType;
		public SpeedSignal speedSignal;

		/*
		 * Max / Min Constants of Configuration used in NumericUDT_Validated controls
		 */
		public const float MaxOverallGearRatio = 100.000f;
		public const float MinOverallGearRatio = 0.001f;
		public const float MaxTireDiameter = 100.000f;
		public const float MinTireDiameter = 0.1f;

		public Configuration() { }

		public Configuration(Configuration configuration) {
			// The copy always has Settings.MaxGearPosition entries, so the source must have at
			// least that many.
			gearRatios = new float[Settings.MaxGearPosition];
			for(int i = 0; i < Settings.MaxGearPosition; i++) {
				gearRatios[i] = configuration.gearRatios[i];
			}
			tireDiameter = configuration.tireDiameter;
			rpmScalingFactorA = configuration.rpmScalingFactorA;
			rpmScalingFactorB = configuration.rpmScalingFactorB;
			mphScalingFactorA = configuration.mphScalingFactorA;
			mphScalingFactorB = configuration.mphScalingFactorB;
			rpmOffLimit = configuration.rpmOffLimit;
			mphOffLimit = configuration.mphOffLimit;
			transmissionType = configuration.transmissionType;
			speedSignal = configuration.speedSignal;
		}

		public ushort GetCounterTicksByRpm(ushort rpm) {
			// With the defaults A = 30 and B = 0, 6000 rpm gives 1500000 / 6000 * 30 = 7500 ticks.
			// MinRpm 750 gives 60000, which still fits in a ushort.
			return (ushort)((1500000.0 / (rpm - rpmScalingFactorB)) * rpmScalingFactorA);
		}

		public ushort GetRpmByCounterTicks(ushort counterTicks) {
			// This is the inverse of GetCounterTicksByRpm. With the defaults, 7500 ticks gives
			// 1500000 / 7500 * 30 = 6000 rpm, and the cast truncates toward zero.
			return (ushort)(((1500000.0 / counterTicks) * rpmScalingFactorA) + rpmScalingFactorB);
		}

		public ushort GetCounterTicksByMph(ushort mph) {
			// With the defaults A = 0.099 and B = 1.243, 60 mph gives 297000 / 58.757 ≈ 5054.7,
			// which is truncated to 5054 ticks.
			return (ushort)(mphScalingFactorA * 3000000 / (mph - mphScalingFactorB));
		}

		public ushort GetMphByCounterTicks(ushort counterTicks) {
			// Round trip of the example above: 297000 / 5054 + 1.243 ≈ 60.008, which truncates
			// back to 60 mph.
			return (ushort)(mphScalingFactorA * 3000000 / counterTicks + mphScalingFactorB);
		}

		public enum TransmissionType { Speed6, Speed5 };
		public enum SpeedSignal { Used, NotUsed };

		public static bool operator == (Configuration a, Configuration b) {
			if(ReferenceEquals(a, b)) { return true; }
			if(((object)a == null) || ((object)b == null)) { return false; }
			for(int i = 0; i < Settings.MaxGearPosition; i++) {
				if(a.gearRatios[i] != b.gearRatios[i]) { return false; }
			}
			return a.tireDiameter == b.tireDiameter
				&& a.rpmScalingFactorA == b.rpmScalingFactorA
				&& a.rpmScalingFactorB == b.rpmScalingFactorB
				&& a.mphScalingFactorA == b.mphScalingFactorA
				&& a.mphScalingFactorB == b.mphScalingFactorB
				&& a.rpmOffLimit == b.rpmOffLimit
				&& a.mphOffLimit == b.mphOffLimit
				&& a.transmissionType == b.transmissionType
				&& a.speedSignal == b.speedSignal;
		}

		public static bool operator != (Configuration a, Configuration b) { return !(a == b); }

		/*
		 * Validate
		 * Purpose:  Validate the current configuration to be uploaded to the device
		 * Receives: [out] string* error -> Error message if validation fails
		 * Returns:  bool -> True if input is valid
		 */
		public bool Validate(out string error) {
			if(tireDiameter < MinTireDiameter || tireDiameter > MaxTireDiameter) {
				error = String.Format("Tire Diameter Value out of range. Must be between {0} and {1}!", MinTireDiameter, MaxTireDiameter);
				return false;
			}

			// Gear ratios are checked only when the speed signal is used, while tire diameter is
			// always checked.
			if(speedSignal == SpeedSignal.Used) {
				float prev = 0;
				for(int i = 0; i < Settings.MaxGearPosition; i++) {
					if(gearRatios[i] < MinOverallGearRatio || gearRatios[i] > MaxOverallGearRatio) {
						error = String.Format("Gear Position {0}:\nOverall gear ratio out of range. Must be between {1} and {2}", (i + 1), MinOverallGearRatio, MaxOverallGearRatio);
						return false;
					}
					// Ratios must not increase from one position to the next, and equal neighbours
					// pass.
					if(i > 0 && gearRatios[i] > prev) {
						error = String.Format("Overall Gear Ratio on position {0} must be less than Overall Gear Ratio on position {1}", (i + 1), i);
						return false;
					}
					prev = gearRatios[i];
					if(i == 4 && transmissionType == TransmissionType.Speed5) {
						break;
					}
				}
			}
			error = null;
			return true;
		}
	}

	[Serializable]
	public class OutputSettings {
		public bool status = true;
		public ushort[] rpmLimits = { 750, 750, 750, 750 };
		public ushort[] mphLimits = { 10, 10, 10, 10 };
		public Condition[] rpmLimitConditions = { Condition.GreaterEqual, Condition.GreaterEqual, Condition.GreaterEqual, Condition.GreaterEqual };
		public Condition[] mphLimitConditions = { Condition.GreaterEqual, Condition.GreaterEqual, Condition.GreaterEqual, Condition.GreaterEqual };

		public const int Count = 4;
		public const ushort MaxMph = 200;
		public const ushort MinMph = 10;

		public enum Condition { Greater, Less, GreaterEqual, LessEqual };

		public OutputSettings() { }

		public OutputSettings(OutputSettings settings) {
			status = settings.status;
			// Clone makes a shallow copy, but ushort and enum elements are values, so the copies
			// are independent.
			rpmLimits = (ushort[])settings.rpmLimits.Clone();
			mphLimits = (ushort[])settings.mphLimits.Clone();
			rpmLimitConditions = (Condition[])settings.rpmLimitConditions.Clone();
			mphLimitConditions = (Condition[])settings.mphLimitConditions.Clone();
		}

		public static bool operator == (OutputSettings a, OutputSettings b) {
			if(ReferenceEquals(a, b)) { return true; }
			if(((object)a == null) || ((object)b == null)) { return false; }
			// status is compared inside the loop, and the arrays must hold at least Count entries.
			for(int i = 0; i < Count; i++) {
				if(  a.status != b.status
					 || a.rpmLimits[i] != b.rpmLimits[i]
					 || a.mphLimits[i] != b.mphLimits[i]
					 || a.rpmLimitConditions[i] != b.rpmLimitConditions[i]
					 || a.mphLimitConditions[i] != b.mphLimitConditions[i]) {
					return false;
				}
			}
			return true;
		}

		public static bool operator != (OutputSettings a, OutputSettings b) { return !(a == b); }

		/*
		 * Validate
		 * Purpose:  Validate the current output settings to be uploaded to the device
		 * Receives: [out] string* error -> Error message if validation fails
		 * Returns:  bool -> True if input is valid
		 */
		public bool Validate(out string error) {
			// A disabled output set is accepted without checking its limits, and the conditions
			// are never checked.
			if(!status) {
				error = null;
				return true;
			}

			for(int i = 0; i < Count; i++) {
				if(rpmLimits[i] < Limits.MinRpm || rpmLimits[i] > Limits.MaxRpm) {
					error = String.Format("Output {0}:\nRPM Limit out of range. Must be between {1} and {2}!", (i + 1), Limits.MinRpm, Limits.MaxRpm);
					return false;
				}
				if(mphLimits[i] < MinMph || mphLimits[i] > MaxMph) {
					error = String.Format("Output {0}:\nMPH Limit out of range. Must be between {1} and {2}!", (i + 1), MinMph, MaxMph);
					return false;
				}
			}

			error = null;
			return true;
		}
	}

	/*
	 *	ShiftlightState class (singleton)
	 *	Purpose: Keep track of the current data of the Shiftlight
	 */
	public class ShiftlightState {
		private const string defaultFilePath = "DefaultShiftlightData.bin";
		private static ShiftlightState instance;
		//boardData is the data currently written to the board
		private ShiftlightData boardData = new ShiftlightData();
		//currentData is the data which the user set within the UI
		private ShiftlightData currentData = new ShiftlightData();
		private string currentFilePath;
		//Board synchronization flag to know whether the internal data is the same as the board
		//For most cases it keeps track for data out of sync between C# and the board
		private bool boardSync = true;
		public ShiftlightEngine engine;
		//Tells if the ShiftlightState was initialized by the MainForm class
		private bool initialized;
		private SaveChangedDataDelegate saveChangedDataDelegate;
		private ExportChangedDataDelegate exportChangedDataDelegate;
		private GetCurrentDataDelegate getCurrentDataDelegate;
		private BoardSyncDelegate boardSyncDelegate;
		private ImportDataDelegate importDataDelegate;
		private ReportErrorDelegate reportErrorDelegate;

		public event EventHandler<StateArgs> StateChangedEvent;

		/*
		 *	Instance
		 *	Purpose: Singleton instance
		 */
		public static ShiftlightState Instance {
			get {
				if(instance == null) {
					// The instance is created on first access, and the private constructor keeps
					// it the only one.
					instance = new ShiftlightState();
				}
				return instance;
			}
		}

		/*
		 *	Constructor
		 *	Purpose: Instantiate shiftlightEngine
		 */

		private ShiftlightState() {
			// The engine receives this instance during construction, before InitDelegates has run.
			engine = new ShiftlightEngine(this);
		}

		/*
		 *	InitDelegates
		 *	Purpose: To initialize the Delegates, or else the varibles will be null
		 *  Receives: MainForm delegate variables
		 */

		public void InitDelegates(SaveChangedDataDelegate saveChangedDataDelegate,
								  ExportChangedDataDelegate exportChangedDataDelegate,
								  GetCurrentDataDelegate getCurrentDataDelegate,
								  BoardSyncDelegate boardSyncDelegate,
								  ImportDataDelegate importDataDelegate,
								  ReportErrorDelegate reportErrorDelegate) {
			// Init, Stop, Export, Import, Save, Load and StateChanged invoke these delegates
			// without null checks, so this must be called before them.
			this.saveChangedDataDelegate = saveChangedDataDelegate;
			this.exportChangedDataDelegate = exportChangedDataDelegate;
			this.getCurrentDataDelegate = getCurrentDataDelegate;
			this.boardSyncDelegate = boardSyncDelegate;
			this.importDataDelegate = importDataDelegate;
			this.reportErrorDelegate = reportErrorDelegate;
		}

		/*
		 *	CurrentFilePath
		 *	Purpose: Return current file path for user reference
		 *	Returns:  String -> current file path
		 */
		public String CurrentFilePath {
			get { return currentFilePath; }
		}

		/*
		 *	Init
		 *	Purpose: Initialize state accordingly with new (or changed) Shiftlight State
		 *  Receives: bool -> True if a specific communication driver must be used
		 */
		public void Init(bool useOldDriver) {

			// Init runs once until Stop clears the flag, so repeated calls do nothing.
			if(initialized) { return; }

			// engine.Init must run before EngineState is read, since the branch below depends on
			// the state it leaves.
			engine.Init(useOldDriver);

			switch(engine.EngineState) {
				case State.NORMAL:
					// Start of Shiftlight Currently at NORMAL State 
					engine.ImportData(out boardData);
					// This is a separate copy, so edits to currentData never alter boardData.
					currentData = new ShiftlightData(boardData);
					currentFilePath = defaultFilePath;
					boardSync = true;
					boardSyncDelegate(boardSync);
					break;
				case State.DISCONNECTED:
					// Loads the last saved file or loads the default save which resets all the settings
					currentFilePath = AppSettings.GetNodeValue("/Settings/LastSaved");
					// An empty value means no file has been recorded, so defaults are used without
					// touching the file system.
					if(currentFilePath.Length == 0) { 
						//There is no file saved on user's App.config file (reinstalls, file deletion... )
						currentData = new ShiftlightData();
						currentFilePath = defaultFilePath;
					} else {
						//helps user with the files by restoring last saved file
						if(!Load(currentFilePath, true)) {
							// error loading last file, or file path is empty... so it resets to default values
							currentData = new ShiftlightData();
							currentFilePath = defaultFilePath;
						}
					}
					break;
			}
			// States other than NORMAL and DISCONNECTED load nothing but are still marked as
			// initialized.
			initialized = true;
		}


		/*
		 *	Start
		 *	Purpose: Starts state
		 */
		public void Start() {
			engine.Start();
		}

		/*
		 *	Stop
		 *	Purpose: Stops state and it's sub-classes
		 */
		public void Stop() {
			// Pending edits are offered for export and file save before the engine stops.
			SaveChanges(true);
			engine.Stop();
			initialized = false;
		}

		/*
		 *	SaveChanges
		 *	Purpose: Checks for changed data
		 *  Receives: bool -> True if data differing from the board must be offered for export
		 *	Returns: bool -> Return false if there is an error while validating or trying to export state data (Only on ExportChanges Method).
		 */
		private bool SaveChanges(bool loadFromFile) {

			// boardSync starts false here, and only a successful export below sets it back to
			// true. In the DISCONNECTED path it stays false.
			boardSync = false;
			switch(engine.EngineState) {
				case State.DISCONNECTED:
					// The snapshot is taken before getCurrentDataDelegate replaces currentData
					// with the UI values. It is used both to detect a change and to restore
					// currentData when the user declines saving or Save fails.
					ShiftlightData tempState = new ShiftlightData(currentData);
					getCurrentDataDelegate();
					if(tempState != currentData) {
						if(saveChangedDataDelegate()) {
							if(!Save()) { 
								currentData = new ShiftlightData(tempState);
								return false; 
							}
						} else { currentData = new ShiftlightData(tempState); }
					}
					break;
				case State.NORMAL:
					// checks for changed data and board data and then asks to re-export it
					ShiftlightData tempStates = new ShiftlightData(currentData);
					getCurrentDataDelegate();
					// A loadFromFile of false, as passed by Import, skips the export offer
					// entirely.
					if(loadFromFile && boardData != currentData) {
						if(exportChangedDataDelegate()) {
							string errorValidation;
							// Invalid data returns before the file-save offer below, so the UI
							// edits stay in currentData without being saved.
							if(!currentData.Validate(out errorValidation)) {
								reportErrorDelegate(ShiftlightError.InvalidData, errorValidation);
								return false;
							}
							if(engine.ExportData(currentData)) {
								boardData = new ShiftlightData(currentData);
								boardSync = true;
							} else {
								reportErrorDelegate(ShiftlightError.ExportFailed, null);
								boardSync = false;
							}
						} else { boardSync = false; }
					}
					// This compares against the pre-UI snapshot, not the board, so the file-save
					// offer happens regardless of the export outcome.
					if(tempStates != currentData) {
						if(saveChangedDataDelegate()) {
							if(!Save()) { 
								currentData = new ShiftlightData(tempStates);
								return false; 
							}
						} else { 
							currentData = new ShiftlightData(tempStates); 
						}
					}
					break;
			}
			return true;
		}

		/*
		 *	StateChanged
		 *	Purpose: to receive any external state event changes, like usb state, to act on current user decisions
		 *  Receives: State newState -> new USB state
		 */
		public void StateChanged(State newState) {
			switch(newState) {
				case State.DISCONNECTED:
					boardSyncDelegate(true);
					break;
				case State.NORMAL:
					engine.ImportData(out boardData);
					if(importDataDelegate()) {
						// signals for MainForm to set new settings from shiflight, overriding current settings
						ShiftlightData tempState = new ShiftlightData(currentData);
						getCurrentDataDelegate();
						// The user accepted the board settings, so unsaved UI edits are offered
						// for saving first, because currentData is overwritten with boardData
						// next.
						if(tempState != currentData && saveChangedDataDelegate()) {
							// error saving (might be due to restrictions or ui changes)
							if(!Save()) {
								currentData = new ShiftlightData(tempState);
								// A failed save leaves the board data unadopted and skips
								// boardSyncDelegate, while StateChangedEvent is still raised
								// below.
								break;
							}
						}
						currentData = new ShiftlightData(boardData);
						boardSync = true;
					} else {
						// asks to keep current settings on shiftlight or export from user current settings
						ShiftlightData tempState = new ShiftlightData(currentData);
						getCurrentDataDelegate();
						// currentData is restored to the snapshot right after this, so this branch
						// only measures sync against the UI values and leaves currentData as it
						// was.
						boardSync = boardData == currentData;
						currentData = new ShiftlightData(tempState);
					}
					boardSyncDelegate(boardSync);
					break;
			}
			// Raised for every new state, after any state-specific handling above.
			if(StateChangedEvent != null) {
				StateArgs args = new StateArgs();
				args.state = newState;
				StateChangedEvent(this, args);
			}
		}

		/*
		 *	Export
		 *	Purpose: Exports settings in the current user setup
		 */
		public void Export() {
			getCurrentDataDelegate();
			string error;
			if(!currentData.Validate(out error)) {
				reportErrorDelegate(ShiftlightError.InvalidData, error);
				return;
			}
			// boardData becomes a copy only after a successful export, so a failed export keeps
			// the last known board data.
			if(engine.ExportData(currentData)) {
				boardData = new ShiftlightData(currentData);
				boardSync = true;
			} else {
				reportErrorDelegate(ShiftlightError.ExportFailed, null);
				boardSync = false;
			}
			boardSyncDelegate(boardSync);
		}

		/*
		 *	Import
		 *	Purpose: Imports settings directly from the Shiftlight
		 *  Returns: True if import is successful
		 */
		public bool Import() {
			// Passing false skips the export offer. A declined or failed file save aborts the
			// import and keeps currentData.
			if(!SaveChanges(false)) {
				return false;
			}
			// boardData is not re-read here; it holds whatever was last imported or exported.
			currentData = new ShiftlightData(boardData);
			boardSync = true;
			boardSyncDelegate(boardSync);
			return true;
		}


		/*
		 *	Save
		 *	Purpose: Save current data to file path (Serializes in binary)
		 *  Returns: True if serialization is successful
		 */
		public bool Save() {
			// Validate state before serializing
			string error;
			// An invalid setup is never written, and LastSaved keeps pointing at the previous
			// file. SaveAs below does no validation.
			if(!currentData.Validate(out error)) {
				reportErrorDelegate(ShiftlightError.InvalidData, error);
				return false;
			}

			// Serialize state data to binary
			IFormatter formatter = new BinaryFormatter();
			// FileMode.Create truncates an existing file at this path.
			Stream stream = new FileStream(currentFilePath, FileMode.Create, FileAccess.Write, FileShare.None);
			formatter.Serialize(stream, currentData);
			stream.Close();

			// LastSaved is updated only after the file has been written.
			AppSettings.SaveValue("/Settings/LastSaved", currentFilePath);
			return true;
		}

		/*
		 *	SaveAs
		 *	Purpose: changes the current file path for serialization
		 *  Receives: string newFilePath-> new path for current user setup
		 */
		public void SaveAs(string newFilePath) {
			//Serialize state data to binary
			IFormatter formatter = new BinaryFormatter();
			Stream stream = new FileStream(newFilePath, FileMode.Create, FileAccess.Write, FileShare.None);
			formatter.Serialize(stream, currentData);
			stream.Close();
			currentFilePath = newFilePath;
			// Save the changed path as "last saved" setting
			AppSettings.SaveValue("/Settings/LastSaved", currentFilePath);
		}

		/*
		 *	Load
		 *	Purpose: Deserializes a Shiftlight State binary file onto the GUI
		 *  Receives: bool loadLastSaved -> true if it's loading at the beginning of
		 *  Shiftlight Studio execution
		 *	Returns: True if deserialization is successful
		 */
		public Boolean Load(string filePath, Boolean loadLastSaved) {
			// Must save current changes or reload the settings from the device
			if(!loadLastSaved) {
				// Loading another file first offers to export or save pending edits, and a failure
				// cancels the load. At boot (loadLastSaved true) this step is skipped.
				if(!SaveChanges(true)) { return false; }
			}
			// Any exception inside the try ends in false with currentFilePath unchanged. A file
			// holding another type fails at the cast, before currentData is assigned.
			try {
				// Try to deserialize state data from binary
				IFormatter formatter = new BinaryFormatter();
				formatter.Binder = new ShiftlightDataBinder();
				using Stream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
				currentData = (ShiftlightData)formatter.Deserialize(stream);
				// BinaryFormatter builds objects without running constructors or field
				// initializers, so a member the stream does not supply stays null. This replaces
				// such top-level members with defaults; nested members are not repaired.
				currentData.LoadDefaults();
				stream.Close();
			} catch(FileNotFoundException) {
				return false;
			} catch(IOException) {
				return false;
			} catch(SerializationException) {
				return false;
			} catch(Exception) {
				return false;
			}
			currentFilePath = filePath;
			// On boot up load, no need to save the settings as "last saved"
			if(!loadLastSaved) {
				// Save the path as "last saved" setting
				AppSettings.SaveValue("/Settings/LastSaved", currentFilePath);
			}
			// While disconnected the sync flag is left as it is; it is recomputed against
			// boardData only when connected.
			if(engine.EngineState == State.NORMAL) {
				boardSync = boardData == currentData;
				boardSyncDelegate(boardSync);
			}
			return true;
		}

		/*
		 *	GetCurrentData
		 *	Purpose: Gets Shiftlight currentData
		 *  Receives: reference of ShiftlightData -> to receive currentData
		 */
		public void GetCurrentData(out ShiftlightData data) {
			// Returns a copy, so callers cannot change the stored data through it. SetCurrentData
			// also copies on the way in.
			data = new ShiftlightData(currentData);
		}

		/*
		 *	SetCurrentData
		 *	Purpose: Sets Shiftlight currentData
		 *  Receives: ShiftlightData data -> to be saved on Shiftlight
		 */
		public void SetCurrentData(ShiftlightData data) {
			currentData = new ShiftlightData(data);
		}
	}
}
