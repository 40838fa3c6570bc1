using System;
using System.IO;
using System.Threading;
using HEXReader;
using ShiftLightEngine;

/// <summary>
/// Uses the two libraries as the settings program does, against the unit (here the stand-in
/// unit). Its one argument, a HEX file, is shown and written to the unit as its new firmware.
/// </summary>
class Program
{
    static void Main(string[] args)
    {
        ShiftlightState state = ShiftlightState.Instance;
        AutoResetEvent stateChanged = new AutoResetEvent(false);
        AutoResetEvent updateEnded = new AutoResetEvent(false);
        int readings = 0;

        // The settings form's answers. It hands its data over with SetCurrentData as it changes.
        state.InitDelegates(() => { Console.WriteLine("Save changed settings? yes"); return true; },
                            () => { Console.WriteLine("Export changed settings? no"); return false; },
                            () => { },
                            sync => Console.WriteLine("Board in sync: " + sync),
                            () => { Console.WriteLine("Import the unit's settings? yes"); return true; },
                            (error, description) => Console.WriteLine("Error: {0} {1}", error, description));
        state.StateChangedEvent += (sender, e) => { Console.WriteLine("State: " + e.state); stateChanged.Set(); };
        state.engine.InfoEvent += (sender, e) =>
        {
            if (Interlocked.Increment(ref readings) <= 3)
                Console.WriteLine("RPM {0}, wheel speed {1}, gear {2}", e.RPM, e.WS, e.Gear);
        };
        state.engine.UpdateEvent += (sender, e) => Console.WriteLine("Update: {0}%", e.Percent);
        state.engine.UpdateEndedEvent += (sender, e) => { Console.WriteLine("Update ended, success: " + e.succes); updateEnded.Set(); };

        state.Init(false);
        state.Start();
        Console.WriteLine("Engine state: " + state.engine.EngineState);

        state.engine.GetInfo(out string version, out string productId, out string serialNumber);
        Console.WriteLine("Unit: version {0}, product id {1}, serial number {2}", version, productId, serialNumber);

        // A new unit holds no settings yet: start from the defaults with a higher redline.
        state.SetCurrentData(new ShiftlightData());
        state.GetCurrentData(out ShiftlightData data);
        data.limits.redLine = 6500;
        state.SetCurrentData(data);
        state.Export();
        data.limits.redLine = 12000;
        state.SetCurrentData(data);
        state.Export();
        data.limits.redLine = 6500;
        state.SetCurrentData(data);

        Thread.Sleep(1000);

        state.SaveAs(Path.Combine(Path.GetTempPath(), "example.shiftlight"));
        Console.WriteLine("Saved as " + state.CurrentFilePath);

        if (args.Length > 0)
        {
            VirtualPIC pic = new VirtualPIC(VirtualPIC.ChipType.PIC18F2455);
            new HexInterpreter(args[0]).ReadHEX(pic);
            Console.WriteLine(pic);

            state.engine.UpdateFirmware(args[0]);
            updateEnded.WaitOne(60000);
            state.engine.Reset();
            while (state.engine.EngineState != State.NORMAL && stateChanged.WaitOne(10000)) { }
            Console.WriteLine("Engine state: " + state.engine.EngineState);
        }

        state.Stop();
    }
}
