/*
 * Tests the Validate methods of Limits, Configuration and OutputSettings. Each test starts from
 * default objects and changes one field at a time to reach each message. This pins down the order
 * of the checks, and which checks the speed signal and the output status switch off.
 */
using ShiftLightEngine;
using Xunit;

public class SettingsDataTests
{
    /// <summary>
    /// Checks that Validate's result agrees with whether an error came back, then returns the
    /// message for the caller's assertion.
    /// </summary>
    private static string Error(bool valid, string error)
    {
        Assert.Equal(error == null, valid);
        return error;
    }

    [Fact]
    public void LimitsWithoutSpeedSignalCheckTheNoGearLimitsOnly()
    {
        Configuration configuration = new Configuration { speedSignal = Configuration.SpeedSignal.NotUsed };
        Limits limits = new Limits();
        // Without a speed signal, a gear limit of 1 still passes, because only the no-gear limits
        // are checked.
        limits.limitsOnGear[2].warningOn = 1;
        Assert.Null(Error(limits.Validate(configuration, out string error), error));

        limits.alarmOnNg = 700;
        Assert.Equal("RPM Value out of range. Must be between 750 and 9999!", Error(limits.Validate(configuration, out error), error));
        limits.alarmOnNg = 3000;
        Assert.Equal("Warning Limit must be less than Alarm Limit!", Error(limits.Validate(configuration, out error), error));
        limits.alarmOnNg = 6500;
        Assert.Equal("Alarm Limit must be less than Engine Redline Limit!", Error(limits.Validate(configuration, out error), error));
    }

    [Fact]
    public void LimitsWithSpeedSignalCheckEachGearAndStopAtGearFiveOnAFiveSpeed()
    {
        Configuration configuration = new Configuration();
        Limits limits = new Limits();
        // With a speed signal, a no-gear alarm of 1 passes because only the gear limits are
        // checked; index 5 is reported as position 6.
        limits.alarmOnNg = 1;
        limits.limitsOnGear[5].warningOn = 5500;
        Assert.Equal("Gear Position 6:\nWarning Limit must be less than Alarm Limit!", Error(limits.Validate(configuration, out string error), error));

        // A five-speed stops before index 5, so the bad sixth-gear pair no longer counts.
        configuration.transmissionType = Configuration.TransmissionType.Speed5;
        Assert.Null(Error(limits.Validate(configuration, out error), error));

        limits.limitsOnGear[1].alarmOn = 6100;
        Assert.Equal("Gear Position 2:\nAlarm Limit must be less than Engine Redline Limit!", Error(limits.Validate(configuration, out error), error));
        limits.limitsOnGear[1].alarmOn = 5000;
        // The redline also has the 750 to 9999 range, so 10000 fails.
        limits.redLine = 10000;
        Assert.Equal("RPM Value out of range. Must be between 750 and 9999!", Error(limits.Validate(configuration, out error), error));
    }

    [Fact]
    public void ConfigurationWantsFallingGearRatiosWhenTheSpeedSignalIsUsed()
    {
        Configuration configuration = new Configuration();
        // Ratios must fall from gear to gear; index 2 being larger than index 1 is reported as
        // positions 3 and 2.
        configuration.gearRatios[2] = 8f;
        Assert.Equal("Overall Gear Ratio on position 3 must be less than Overall Gear Ratio on position 2", Error(configuration.Validate(out string error), error));

        configuration.speedSignal = Configuration.SpeedSignal.NotUsed;
        Assert.Null(Error(configuration.Validate(out error), error));

        configuration.tireDiameter = 0;
        Assert.Equal("Tire Diameter Value out of range. Must be between 0.1 and 100!", Error(configuration.Validate(out error), error));
    }

    [Fact]
    public void OutputSettingsCheckTheirLimitsOnlyWhenOn()
    {
        OutputSettings settings = new OutputSettings();
        settings.mphLimits[1] = 201;
        Assert.Equal("Output 2:\nMPH Limit out of range. Must be between 10 and 200!", Error(settings.Validate(out string error), error));

        // The RPM message wins over the MPH limit that is still bad, so RPM is checked first for
        // the same output.
        settings.rpmLimits[1] = 700;
        Assert.Equal("Output 2:\nRPM Limit out of range. Must be between 750 and 9999!", Error(settings.Validate(out error), error));

        // With status off, neither limit is checked, so the two bad values pass.
        settings.status = false;
        Assert.Null(Error(settings.Validate(out error), error));
    }
}
