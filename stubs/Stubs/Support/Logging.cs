// Stand-in for the maker's logging support library: writes the run log, filtered by one
// verbosity scale on which every level name the module spells is placed.
using System;
using System.IO;

namespace Agilent.Apa.MfgTools.MfgUtils
{
    /// <summary>
    /// Verbosity levels, lowest (always written) to highest (debug). Names that mean the same
    /// level share its value.
    /// </summary>
    public enum LogVerbosityEnum
    {
        Silent = 0, Always = 0, NonContinuationMessage = 0, Special = 0, CalData = 0, ToFile = 0,
        Error = 1, ERROR = 1, Errors = 1, ErrorsOnly = 1,
        Brief = 2, Summary = 2, Minimal = 2, LOW = 2, Low = 2, quiet = 2, QUIET = 2, LogMajor = 2,
        VERBOSITY_MINUS_TWO = 2, prod = 2,
        Normal = 3, normal = 3, NORMAL = 3, NormalVerbosity = 3, LogNormal = 3, Default = 3,
        STANDARD = 3, INFORMATION = 3, VERBOSITY_ZERO = 3,
        Medium = 4, MEDIUM = 4, MED = 4, LogMinor = 4, VERBOSITY_ONE = 4, LIGHT_VERBOSE = 4,
        Detailed = 4, detail = 4,
        Verbose = 5, VERBOSE = 5, High = 5, HIGH = 5, MoreVerbose = 5, Verbose2 = 5,
        VERBOSITY_TWO = 5, Full = 5, Diagnostic = 5, BLATHER = 5, ALL = 5,
        Debug = 6, DEBUG = 6, Programming = 6
    }

    public static class LoggingUtils
    {
        /// <summary>Where the run log goes; the host points it at its log.</summary>
        public static TextWriter Output = Console.Out;

        /// <summary>Highest level that is written.</summary>
        public static LogVerbosityEnum Threshold = LogVerbosityEnum.Normal;

        public static void WriteTextBasedOnVerbosity(LogVerbosityEnum level, string outputString)
        {
            if (level <= Threshold)
                Output.WriteLine(outputString);
        }

        public static void logErrorMessage(string funcName, string dispStr)
        {
            Output.WriteLine("ERROR in " + funcName + ": " + dispStr);
        }
    }
}
