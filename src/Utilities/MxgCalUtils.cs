/*
 * Static helpers for adjustment algorithms: the log-file calls forward to the module holding the
 * measurement, and checkInstErrors drains the instrument's SCPI error queue into the log. It reads
 * the error count first, then pulls one entry at a time through getInstError until the reply
 * matches the no-error text or 30 entries are logged. The private helpers cut a substring with a
 * clamped end and test one bit of an integer.
 */
using System;

using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgUtils.MxgUtils;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.Standalone;
using Agilent.CalTest.Modules.MxgCalibration.Measurements;

namespace Agilent.CalTest.Modules.MxgCalibration.Utilities
{
    public class MxgCalUtils
    {
        /// <summary>
        /// Casts Container to TmrCalTestModule, so a measurement held by another container type
        /// throws InvalidCastException; returns true whenever the call completes.
        /// </summary>
        public static bool writeLogfileHeader(MxgAdjustmentBase measurement)
        {
            ((TmrCalTestModule)measurement.Container).WriteLogfileHeader(measurement);
            return true;
        }

        public static bool writeLogfileFooter(MxgAdjustmentBase measurement, PrimaryOutcome passStatus)
        {
            ((TmrCalTestModule)measurement.Container).WriteLogfileFooter(measurement, (CalTestStatusEnum)passStatus);
            return true;
        }

        public static bool writeLogfileFooter(MxgAdjustmentBase measurement, bool passStatus)
        {
            PrimaryOutcome outcome;

            if (passStatus) outcome = PrimaryOutcome.Success;
            else outcome = PrimaryOutcome.Failure;

            return writeLogfileFooter(measurement, outcome);
        }

        /// <summary>
        /// Clamps stopIndex to the string length and yields an empty string when startIndex is past
        /// the end; for "ABCDE", 2, 10 the stop becomes 5 and the output is "CDE".
        /// </summary>
        private static void grabSubstring(string inputString, int startIndex, int stopIndex, out string outputString)
        {
            //*** over run error check***
            if (stopIndex > inputString.Length)
            {
                stopIndex = inputString.Length;
            }
            //*** check start index is within the string***
            if (startIndex <= inputString.Length)
            {
                outputString = inputString.Substring(startIndex, stopIndex - startIndex);
            }
            else
            {
                outputString = "";
            }
        }

        /// <summary>
        /// Reads the value of the error queue on the connected instrument and logs errors.
        /// </summary>
        /// <param name="dut"></param>
        /// <returns></returns>
        public static bool checkInstErrors(Agilent.Etms.MeasurementDrivers.Interfaces.IMxgAdjustment dut)
        {
            string instReply = "";
            string instOut = "";
            string noErrorReply = "+0,No error";
            bool encounteredError = false;
            int instErrCount = 0;
            int maxInstErrCount = 30;   // insures an infinite loop never occurs via instable instruments

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MoreVerbose, "Checking Instrument Errors.");
            dut.WriteDevice("SYST:ERR:COUN?");
            instReply = dut.ReadDevice();
            // The count is parsed with the invariant culture; a reply that is not an integer
            // throws FormatException.
            if (Convert.ToInt32(instReply, System.Globalization.CultureInfo.InvariantCulture) > 0)
                encounteredError = true;

            // One entry is read even when the count is zero; without a positive count the loop
            // below does not run and that reply is dropped.
            instReply = getInstError(dut);
            while (encounteredError && instReply != noErrorReply && instErrCount < maxInstErrCount)
            {
                instErrCount++;
                // Pads the counter to width two, giving lines like "Error  3: " followed by the
                // reply.
                instOut = String.Format("{0}{1,2:d}{2}{3}", "Error ", instErrCount, ": ", instReply);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Default, instOut);
                instReply = getInstError(dut);
            }
            if (!encounteredError)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MoreVerbose, "No Instrument Errors Found.");
            }

            return encounteredError;
        }

        /// <summary>
        /// Gets a single error item from the connected instrument.
        /// Can throw an exception.
        /// </summary>
        /// <param name="dut"></param>
        public static string getInstError(Agilent.Etms.MeasurementDrivers.Interfaces.IMxgAdjustment dut)
        {
            // no need for a loop since the errors entry is just 1 item at a time
            dut.WriteDevice("SYST:ERR?");
            return dut.ReadDevice();
        }






        /// <summary>
        /// Bits are numbered from zero. For numbers above 1 the first loop finds the smallest power
        /// of two above the number, then the second loop subtracts descending powers and flags the
        /// one taken at bitNumber; 5 with bit 0 subtracts 4, skips 2, then takes 1 at bit 0, giving
        /// true.
        /// </summary>
        private static bool checkBit(int decimalNumber, int bitNumber)
        {
            int maxBits = 0;
            int twoPower = 1;
            int remainder = 0;
            bool checkBit = false;

            if (decimalNumber > 1)
            {
                do
                {
                    twoPower = twoPower * 2;
                    maxBits++;
                }
                while (twoPower <= decimalNumber || maxBits + 1 < bitNumber);
            }

            remainder = decimalNumber;    //a temporary variable to preserve the decimal number integrity.


            do
            {
                twoPower = twoPower / 2;
                maxBits--;

                if (remainder >= twoPower)
                {
                    remainder = remainder - twoPower;

                    if (maxBits == bitNumber)
                    {
                        checkBit = true;
                    }
                }

            } while (maxBits >= bitNumber);

            return checkBit;

        }
    }
}
