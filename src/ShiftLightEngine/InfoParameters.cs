/*
 * Event data for one live reading, made up of RPM, WS and Gear, raised through
 * ShiftlightEngine.InfoEvent.
 */
using System;

namespace ShiftLightEngine
{
    public class InfoParameters : EventArgs
    {
        public int RPM;
        public int WS;
        public int Gear;
    }
}
