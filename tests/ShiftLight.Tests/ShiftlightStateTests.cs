/*
 * Drives ShiftlightState and its engine through the same delegates and events a form would use,
 * and records every prompt, answer and notification in the fields below so each test can assert on
 * them. The constructor resets the unit and registers the callbacks. Init then starts a session,
 * in which a test imports, exports, saves, loads or watches live readings. Dispose stops the
 * session and removes the handlers. Events raised on the engine's workers land in concurrent
 * collections, which the helpers drain or wait on with timeouts.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using HEXReader;
using ShiftLightEngine;
using Xunit;

/// <summary>
/// The unit's jobs through ShiftlightState and its engine, as their caller uses them, against the
/// stand-in unit. Each test starts with a blank unit plugged in, in normal mode.
/// </summary>
public class ShiftlightStateTests : IDisposable
{
    private readonly ShiftlightState state = ShiftlightState.Instance;
    // What the caller's form shows; getCurrentDataDelegate hands it over when it is set.
    private ShiftlightData shown;
    /// <summary>
    /// Only importAnswer has an initializer, so the save and export prompts are declined unless a
    /// test sets them; Dispose declines both again before Stop.
    /// </summary>
    private bool saveAnswer, exportAnswer, importAnswer = true;
    private int saveAsked, exportAsked, importAsked;
    /// <summary>
    /// Each value handed to the sync callback, as after an export or an import; PutOnUnit clears it
    /// so a test sees only its own session's reports.
    /// </summary>
    private readonly ConcurrentQueue<bool> syncs = new ConcurrentQueue<bool>();
    private readonly ConcurrentQueue<(ShiftlightError, string)> errors = new ConcurrentQueue<(ShiftlightError, string)>();
    /// <summary>
    /// States, readings and the update outcome are waited for, so they use BlockingCollection with
    /// TryTake timeouts; the queues are only inspected afterwards.
    /// </summary>
    private readonly BlockingCollection<State> states = new BlockingCollection<State>();
    private readonly BlockingCollection<InfoParameters> readings = new BlockingCollection<InfoParameters>();
    private readonly ConcurrentQueue<int> progress = new ConcurrentQueue<int>();
    private readonly BlockingCollection<bool> updateEnded = new BlockingCollection<bool>();

    public ShiftlightStateTests()
    {
        StandInUnit.Clear();
        StandInUnit.SetMode(StandInUnit.Normal);
        StandInUnit.SetTicks(9000, 4848);
        // The getCurrentData delegate pushes shown through SetCurrentData only while a test has
        // set it, so with shown null the state's current data is left as it is.
        state.InitDelegates(() => { saveAsked++; return saveAnswer; },
                            () => { exportAsked++; return exportAnswer; },
                            () => { if (shown != null) state.SetCurrentData(shown); },
                            sync => syncs.Enqueue(sync),
                            () => { importAsked++; return importAnswer; },
                            (error, description) => errors.Enqueue((error, description)));
        state.StateChangedEvent += OnStateChanged;
        state.engine.InfoEvent += OnInfo;
        state.engine.UpdateEvent += OnUpdate;
        state.engine.UpdateEndedEvent += OnUpdateEnded;
    }

    public void Dispose()
    {
        // Clearing shown and declining both prompts before Stop keeps the stopping session from
        // exporting or saving a test's data for the next test.
        shown = null;
        saveAnswer = exportAnswer = false;
        state.Stop();
        // The handlers added in the constructor are removed so that later tests' events don't keep
        // filling this instance's collections through the object Instance returns.
        state.StateChangedEvent -= OnStateChanged;
        state.engine.InfoEvent -= OnInfo;
        state.engine.UpdateEvent -= OnUpdate;
        state.engine.UpdateEndedEvent -= OnUpdateEnded;
        // The engine's workers see Stop between their polls, at most a second apart.
        Thread.Sleep(1100);
    }

    private void OnStateChanged(object sender, StateArgs args) { states.Add(args.state); }
    private void OnInfo(object sender, InfoParameters info) { readings.Add(info); }
    private void OnUpdate(object sender, UpdateProgressArgs args) { progress.Enqueue(args.Percent); }
    private void OnUpdateEnded(object sender, UpdateEndedArgs args) { updateEnded.Add(args.succes); }

    /// <summary>
    /// xunit waits for what a test starts on its own synchronization context, and the engine's
    /// workers run until Stop: the session runs on none, as in a console program.
    /// </summary>
    private void Init()
    {
        SynchronizationContext.SetSynchronizationContext(null);
        state.Init(false);
    }

    private State NextState()
    {
        Assert.True(states.TryTake(out State next, 10000), "no state change");
        return next;
    }

    private InfoParameters Reading()
    {
        // Waiting 300 ms and emptying the collection discards readings taken before the latest
        // change of ticks or data, so the reading returned is fresh, waited for up to five
        // seconds.
        Thread.Sleep(300);
        while (readings.TryTake(out _)) { }
        Assert.True(readings.TryTake(out InfoParameters reading, 5000), "no live reading");
        return reading;
    }

    private ShiftlightData Current()
    {
        state.GetCurrentData(out ShiftlightData data);
        return data;
    }

    /// <summary>
    /// Differs from a blank ShiftlightData in limits, warning and outputs, so an equality check
    /// tells the two apart; tests compare against a second Changed() call, so every call must build
    /// the same values.
    /// </summary>
    private static ShiftlightData Changed()
    {
        ShiftlightData data = new ShiftlightData();
        data.limits.redLine = 6500;
        data.warning.config = Display.Config.SolidColor;
        data.warning.color.red = 255;
        data.outputs.rpmLimits[0] = 3000;
        data.outputs.mphLimits[0] = 60;
        return data;
    }

    /// <summary>
    /// Leaves data on the unit through a whole session; clearing syncs afterwards lets the test
    /// assert only on its next session's sync reports.
    /// </summary>
    private void PutOnUnit(ShiftlightData data)
    {
        Init();
        state.SetCurrentData(data);
        state.Export();
        state.Stop();
        syncs.Clear();
    }

    [Fact]
    public void StartInNormalModeImportsTheUnitsDataAndStartsLiveReadings()
    {
        PutOnUnit(Changed());

        Init();
        state.Start();

        // Start imported the unit's data over the blank current data and reported exactly one
        // sync, a successful one.
        Assert.True(Current() == Changed());
        Assert.Equal(new[] { true }, syncs);
        Assert.Equal(State.NORMAL, state.engine.EngineState);
        // With the constructor's ticks of 9000 and 4848 and a blank configuration, the live RPM
        // reads 5000.
        Assert.Equal(5000, Reading().RPM);
    }

    [Fact]
    public void StartAfterTheUnitWasUnpluggedFollowsItAndItsPlugIn()
    {
        PutOnUnit(new ShiftlightData());
        Init();
        StandInUnit.SetMode(StandInUnit.Unplugged);

        state.Start();

        Assert.Equal(State.DISCONNECTED, NextState());
        // The unit stays unplugged for part of a polling interval before it is plugged in again.
        Thread.Sleep(700);
        StandInUnit.SetMode(StandInUnit.Normal);
        Assert.Equal(State.NORMAL, NextState());
        Assert.Equal(5000, Reading().RPM);
    }

    [Fact]
    public void LiveReadingsComeFromTheTickCountsAndTheScalingFactors()
    {
        PutOnUnit(new ShiftlightData());
        Init();
        state.Start();

        InfoParameters reading = Reading();
        // The constructor's ticks give 5000 rpm, 62 for WS and gear 3 under a blank configuration.
        Assert.Equal((5000, 62, 3), (reading.RPM, reading.WS, reading.Gear));

        StandInUnit.SetTicks(65535, 65535);
        reading = Reading();
        // At 65535 ticks for both counts, all three readings come out as -1.
        Assert.Equal((-1, -1, -1), (reading.RPM, reading.WS, reading.Gear));

        StandInUnit.SetTicks(9000, 4848);
        // Only tireDiameter changes; exporting it hands the new configuration to the live
        // readings, which move from gear 3 to gear 5 at the same ticks.
        ShiftlightData data = new ShiftlightData();
        data.configuration.tireDiameter = 16;
        state.SetCurrentData(data);
        state.Export();
        Assert.Equal(5, Reading().Gear);
    }

    [Fact]
    public void UnplugAndPlugInAgainAreFollowedAndTheUnitsDataImported()
    {
        PutOnUnit(Changed());
        Init();
        state.Start();
        // Blank current data makes the import on plug-in visible: afterwards the current data must
        // equal the unit's again.
        state.SetCurrentData(new ShiftlightData());

        StandInUnit.SetMode(StandInUnit.Unplugged);
        Assert.Equal(State.DISCONNECTED, NextState());
        StandInUnit.SetMode(StandInUnit.Normal);
        Assert.Equal(State.NORMAL, NextState());

        // The plug-in asks the import prompt once; importAnswer is true, so the unit's data
        // replaces the blank.
        Assert.Equal(1, importAsked);
        Assert.True(Current() == Changed());
        Assert.Equal(5000, Reading().RPM);
    }

    [Fact]
    public void ExportWritesTheDataAndImportGivesItBack()
    {
        Init();
        // Export takes its data from the getCurrentData delegate, so shown is set before it and
        // cleared after, keeping later delegate calls from restoring it.
        shown = Changed();

        state.Export();
        shown = null;
        state.SetCurrentData(new ShiftlightData());

        Assert.Empty(errors);
        Assert.True(syncs.Last());
        Assert.True(state.Import());
        Assert.True(Current() == Changed());
    }

    [Fact]
    public void ExportReportsInvalidDataAndAFailedExport()
    {
        Init();
        shown = Changed();
        // 5500 in gear position 1 fails the check that the warning limit stays below the alarm
        // limit, as the expected message states.
        shown.limits.limitsOnGear[0].warningOn = 5500;

        state.Export();
        Assert.Equal((ShiftlightError.InvalidData, "Gear Position 1:\nWarning Limit must be less than Alarm Limit!"), errors.Single());
        // The 50 bytes last sent under 0x21 read back all zero: the invalid data did not reach the
        // unit.
        Assert.Equal(new byte[50], StandInUnit.LastSent(0x21, 50));

        shown.limits.limitsOnGear[0].warningOn = 4000;
        StandInUnit.SetMode(StandInUnit.Unplugged);
        // With valid data but no unit, the export fails with a null description and reports a
        // failed sync.
        state.Export();
        Assert.Equal((ShiftlightError.ExportFailed, null), errors.Last());
        Assert.False(syncs.Last());
    }

    [Fact]
    public void ImportReplacesTheCallersDataWithTheUnits()
    {
        PutOnUnit(Changed());
        Init();
        shown = new ShiftlightData();

        Assert.True(state.Import());

        // Import asks the save prompt once before replacing shown with the unit's data; the
        // declined answer saves nothing.
        Assert.Equal(1, saveAsked);
        Assert.True(Current() == Changed());
    }

    [Fact]
    public void StartUnpluggedLoadsTheLastSavedFileAndFollowsThePlugIn()
    {
        // The limits of this configuration can't be read back the same, so the export fails
        // after the unit took the configuration: the live readings have not been given it.
        ShiftlightData data = new ShiftlightData();
        data.configuration.rpmScalingFactorA = 15;
        data.limits.redLine = 9999;
        Init();
        state.SetCurrentData(data);
        state.Export();
        Assert.Equal(ShiftlightError.ExportFailed, errors.Single().Item1);
        string file = Path.GetTempFileName();
        // SaveAs makes this file the last saved one, which Start loads while the unit is
        // unplugged.
        state.SaveAs(file);
        state.Stop();
        state.SetCurrentData(new ShiftlightData());
        StandInUnit.SetMode(StandInUnit.Unplugged);

        Init();
        state.Start();

        Assert.True(Current() == data);
        Assert.Equal(file, state.CurrentFilePath);
        StandInUnit.SetMode(StandInUnit.Normal);
        Assert.Equal(State.NORMAL, NextState());
        // 2500 instead of a blank configuration's 5000 shows the loaded configuration reaching the
        // live readings after the plug-in.
        Assert.Equal(2500, Reading().RPM);
    }

    [Fact]
    public void SaveAsThenLoadGivesBackTheDataAndRemembersTheFile()
    {
        StandInUnit.SetMode(StandInUnit.Unplugged);
        Init();
        string file = Path.GetTempFileName();
        string other = Path.GetTempFileName();
        // Any content other than settings, so Load must reject this file.
        File.WriteAllText(other, "not a settings file");

        state.SetCurrentData(Changed());
        state.SaveAs(file);
        state.SetCurrentData(new ShiftlightData());

        Assert.True(state.Load(file, false));
        Assert.True(Current() == Changed());
        // After SaveAs and Load, the path is recorded in AppSettings under /Settings/LastSaved.
        Assert.Equal(file, AppSettings.GetNodeValue("/Settings/LastSaved"));
        // The failed load returns false and leaves the current data as it was.
        Assert.False(state.Load(other, false));
        Assert.True(Current() == Changed());
    }

    [Fact]
    public void StopOffersChangedDataForExportAndSavingAndEndsLiveReadings()
    {
        PutOnUnit(new ShiftlightData());
        Init();
        state.SaveAs(Path.GetTempFileName());
        state.Start();
        Reading();
        shown = Changed();
        // shown differs from what the unit holds, so Stop finds changed data and asks both prompts
        // once; both answers accept.
        exportAnswer = saveAnswer = true;

        state.Stop();

        Assert.Equal((1, 1), (exportAsked, saveAsked));
        Thread.Sleep(300);
        while (readings.TryTake(out _)) { }
        // No reading within 500 ms after the drain shows the live readings ended with Stop.
        Assert.False(readings.TryTake(out _, 500));
        Init();
        // The changed data outlives Stop into the next session.
        Assert.True(Current() == Changed());
    }

    [Fact]
    public void GetInfoGivesTheUnitsVersionProductIdAndSerialNumber()
    {
        Init();

        state.engine.GetInfo(out string version, out string productId, out string serialNumber);
        Assert.Equal(("1.2", "24.1", "01.A0.FF.3C"), (version, productId, serialNumber));

        StandInUnit.SetMode(StandInUnit.Unplugged);
        state.engine.GetInfo(out version, out productId, out serialNumber);
        // Unplugged, all three out values come back null.
        Assert.Equal(((string)null, (string)null, (string)null), (version, productId, serialNumber));
    }

    [Fact]
    public void DemoColourAndOutputTestModesReachTheUnit()
    {
        Init();
        ShiftlightEngine engine = state.engine;

        engine.SetDemoMode(2);
        engine.SetColorMode(true);
        Assert.Equal(State.COLOR_MODE, engine.EngineState);
        engine.TestColor(new RgbColor { red = 10, green = 20, blue = 30 });
        engine.SetOutputTestMode(true);
        Assert.Equal(State.OUTPUT_MODE, engine.EngineState);
        engine.TestSetOutputs(new[] { true, false, true, true });

        // Each call's payload is checked under its own code, in the order of the calls above.
        Assert.Equal(new byte[] { 2 }, StandInUnit.LastSent(0x13, 1));
        Assert.Equal(new byte[] { 1 }, StandInUnit.LastSent(0x14, 1));
        Assert.Equal(new byte[] { 10, 20, 30 }, StandInUnit.LastSent(0x15, 3));
        Assert.Equal(new byte[] { 1 }, StandInUnit.LastSent(0x16, 1));
        // Outputs true, false, true, true set bits 0, 2 and 3: 1 + 4 + 8 = 13, or 0x0D.
        Assert.Equal(new byte[] { 0x0D }, StandInUnit.LastSent(0x17, 1));
        engine.SetOutputTestMode(false);
        Assert.Equal(State.NORMAL, engine.EngineState);
    }

    [Fact]
    public void UpdateFirmwareWritesTheImageInBootModeWithProgress()
    {
        // 0x840 bytes: the first 0x800 are 0xFF, and the last 0x40 hold the low byte of their
        // offset, so only the range from 0x800 carries data.
        byte[] image = Enumerable.Range(0, 0x840).Select(i => i < 0x800 ? (byte)0xFF : (byte)i).ToArray();
        string file = Path.GetTempFileName();
        new HexInterpreter(file).WriteHEX(new VirtualPIC(VirtualPIC.ChipType.PIC18F2455, image, null, null, null));
        Init();
        state.Start();

        state.engine.UpdateFirmware(file);

        Assert.Equal(State.BOOT, NextState());
        Assert.True(updateEnded.TryTake(out bool succes, 10000) && succes);
        // Only the 0x40 bytes from 0x800 are read back and compared.
        Assert.Equal(image[0x800..], StandInUnit.ReadProgram(0x800, 0x40));
        // The test polls for up to five seconds until four progress values have arrived, and sorts
        // them, so their order in the queue is not relied on.
        for (int i = 0; i < 50 && progress.Count < 4; i++) { Thread.Sleep(100); }
        Assert.Equal(new[] { 0, 25, 50, 75 }, progress.OrderBy(p => p));
    }

    [Fact]
    public void UpdateFirmwareFromABadHexFileEndsWithoutWriting()
    {
        string file = Path.GetTempFileName();
        File.WriteAllText(file, ":020000040000FA\n:10080000000102030405060708090A0B0C0D0E0F00\n:00000001FF\n");
        Init();

        state.engine.UpdateFirmware(file);

        Assert.Equal(State.BOOT, NextState());
        Assert.True(updateEnded.TryTake(out bool succes, 10000) && !succes);
        // The first 16 bytes at 0x800 still read 0xFF after the failed update.
        Assert.Equal(Enumerable.Repeat((byte)0xFF, 16), StandInUnit.ReadProgram(0x800, 16));
    }

    [Fact]
    public void ResetFromBootModeBringsTheUnitBackInNormalMode()
    {
        // The unit is in boot mode from the start, so Init finds the engine in BOOT.
        StandInUnit.SetMode(StandInUnit.Boot);
        Init();
        Assert.Equal(State.BOOT, state.engine.EngineState);

        state.engine.Reset();

        Assert.Equal(State.NORMAL, NextState());
        // Returning to NORMAL asks the import prompt once.
        Assert.Equal(1, importAsked);
    }
}
