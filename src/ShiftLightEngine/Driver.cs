/*
 * Defines the event data that carries a State value and the exception raised when a driver write,
 * read or read-length check fails.
 */
using System;
using System.Runtime.Serialization;

namespace ShiftLightEngine
{
    public class StateArgs : EventArgs
    {
        public State state;
        public StateArgs() { }
    }

    public class DriverException : Exception, ISerializable
    {
        /// <summary>
        /// The three kinds of driver failure a caller can pass when raising the exception.
        /// </summary>
        public enum Type
        {
            WriteFailed,
            ReadFailed,
            InvalidReadLength
        }
        public DriverException(Type type) { }
        protected DriverException(SerializationInfo info, StreamingContext context) { }
    }
}
