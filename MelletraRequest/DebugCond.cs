using System;

namespace MelletraRequest
{
    // Console trace of the library, written from the level Verbosity up
    public class DebugCond
    {
        /// <summary>
        /// Write compares levels by their position in this list. Debug is the lowest, and FORCE
        /// prints at any Verbosity.
        /// </summary>
        public enum VerbosityType
        {
            Debug,
            NORMAL,
            Info,
            Important,
            FORCE
        }

        public static VerbosityType Verbosity = VerbosityType.NORMAL;

        public static void WriteLine(string msg, VerbosityType level = VerbosityType.NORMAL)
        {
            Write(msg + Environment.NewLine, level);
        }

        public static void Write(string msg, VerbosityType level)
        {
            // For example, with Verbosity at NORMAL, Debug is dropped and every other level
            // prints.
            if (level >= Verbosity)
            {
                Console.Write(msg);
            }
        }
    }
}
