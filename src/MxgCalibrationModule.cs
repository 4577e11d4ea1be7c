/*
 * Adapts a TmrCalTestModule to the instrument models it checks by model number. It decides which
 * alignment operations apply for the connected model and firmware, orders them, and names a group
 * for each operation number range. It hands back each algorithm from a cache, loading property
 * values from a per-operation CSV file when the algorithm is newly created. GetService supplies a
 * single DUTInfoService, which the filtering and grouping methods query for model number and
 * firmware revision, and SubModuleService swaps in a wrapper that builds instrument drivers.
 * StartSequence opens a results group that EndSequence publishes, and WriteLogfileHeader records
 * the start time that WriteLogfileFooter uses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Agilent.CalTest.Common.BaseTypes;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.MeasurementDrivers;
using Agilent.CalTest.Common.Services;
using Agilent.CalTest.Modules.MxgCalibration.WrapperServices;

namespace Agilent.CalTest.Modules.MxgCalibration
{
    /// <summary>
    /// A module for calibrating and testing Sarasota instruments.
    /// </summary>
    [System.ComponentModel.DesignerCategory("Code")]
    public class MxgCalibrationModule : TmrCalTestModule
    {
        /// <summary>
        /// Filled on first read of ExpectedFlagsAndValues; maps each configuration flag name to the
        /// values it may take.
        /// </summary>
        private Dictionary<string, List<string>> mExpectedFlagsAndValues;
        /// <summary>
        /// Created on the first read of the SubModuleService property and disposed in Dispose.
        /// </summary>
        private Agilent.CalTest.Common.Services.SubModuleService mSubModuleService;
        /// <summary>
        /// Set by WriteLogfileHeader and read by WriteLogfileFooter to compute elapsed time.
        /// </summary>
        private DateTime mStartTime;
        // We need a measurement just to get a results group.
        private Agilent.TMDeveloper.ComponentModel.MeasurementModule mSequenceMeasurement = new Agilent.TMDeveloper.ComponentModel.MeasurementModule();

        public MxgCalibrationModule()
        {
        }

        /// <summary>
        /// Built once and reused. The channel flags accept only A or B and the boolean flags the
        /// strings true and false. The "... Channel" names follow the moduleName + " Channel"
        /// pattern that WrapperServices.SubModuleService reads to pick a power sensor input.
        /// </summary>
        public override Dictionary<string, List<string>> ExpectedFlagsAndValues
        {
            get
            {
                if (mExpectedFlagsAndValues == null)
                {
                    mExpectedFlagsAndValues = new Dictionary<string, List<string>>();
                    mExpectedFlagsAndValues.Add("PADB", new List<string>(new string[] { "Off", "On" }));
                    mExpectedFlagsAndValues.Add("LF_PAD Channel", new List<string>(new string[] { "A", "B" }));
                    mExpectedFlagsAndValues.Add("LF Channel", new List<string>(new string[] { "A", "B" }));
                    mExpectedFlagsAndValues.Add("MM Channel", new List<string>(new string[] { "A", "B" }));
                    mExpectedFlagsAndValues.Add("HF Channel", new List<string>(new string[] { "A", "B" }));
                    mExpectedFlagsAndValues.Add("IsHighband", new List<string>(new string[] { "true", "false" }));
                    mExpectedFlagsAndValues.Add("Use House Std for SA", new List<string>(new string[] { "true", "false" }));
                }        
                return mExpectedFlagsAndValues;
            }
        }

        /// <summary>
        /// Returns the cached algorithm for operationID. The base class creates a new one when none
        /// is cached or when the cached one is in the Released state. Only a freshly created
        /// instance gets the CSV values applied, so a reused instance keeps whatever was set on it.
        /// </summary>
        public override object GetCalTestAlgorithm(int operationID)
        {
            bool newAlgoCreated = false;
            if (!mAlgorithms.ContainsKey(operationID))
            {
                // A failure to create the algorithm is passed on with its own error.
                try
                {
                    mAlgorithms.Add(operationID, (TmrMeasurementModule)base.GetCalTestAlgorithm(operationID));
                    newAlgoCreated = true;
                }
                catch{
                    // Rethrows with the original stack trace; since Add never ran, no entry for
                    // this ID is cached.
                    throw;
                }
            }
            else 
            {
                // This algo already exists in memory.  Let's throw it away if the
                // module thought it should be and was launched on a separate IContainer.
                if ((mAlgorithms[operationID]).State == Agilent.TMFramework.ComponentModel.TmComponentState.Released) // This means it was disposed
                {
                    // Replaces the released instance in place so later calls find the live one.
                    mAlgorithms[operationID] = (TmrMeasurementModule)base.GetCalTestAlgorithm(operationID);
                    newAlgoCreated = true;
                }
            }
            
            // Check for the existence of a properties file and use that to initialize the
            // algorithm.
            string propertyFileName = Path.Combine(ConfigurationService.WorkingDirectory, "Op" + operationID.ToString() + "Serial.csv");

            // The file is looked up in the working directory as Op<ID>Serial.csv, e.g.
            // Op147Serial.csv for operation 147.
            if (File.Exists(propertyFileName) && newAlgoCreated)
            {
                StreamReader sr = new StreamReader(propertyFileName);
                try
                {
                    // Each line is read as name,value; the name must be a public property of the
                    // algorithm, and the value is converted to that property's type. The loop
                    // reads a line before testing EndOfStream, so an empty file makes ReadLine
                    // return null and Split throw, which the catch below absorbs.
                    do
                    {
                        string s = sr.ReadLine();
                        string[] fields = s.Split(',');
                        // An unknown property name gives null here, and the resulting exception
                        // ends the loop through the catch, so later lines are not applied.
                        PropertyInfo pi = mAlgorithms[operationID].GetType().GetProperty(fields[0]);
                        if (pi.CanWrite)
                        {
                            // Enum values are parsed by member name ignoring case, e.g. "on"
                            // matches a member named On.
                            if (pi.PropertyType.IsEnum)
                            {
                                pi.SetValue(mAlgorithms[operationID], Enum.Parse(pi.PropertyType, fields[1], true), null);
                            }
                            else if (pi.PropertyType.IsValueType)
                            {
                                // Other value types such as int, double or bool go through
                                // Convert.ChangeType, which parses using the current culture.
                                pi.SetValue(mAlgorithms[operationID], Convert.ChangeType(fields[1], pi.PropertyType), null);
                            }
                            else
                                pi.SetValue(mAlgorithms[operationID], fields[1], null);
                        }
                    }
                    while (!sr.EndOfStream);

                    sr.Close();
                }
                catch{
                    // Any failure is swallowed after closing the reader. Properties already set
                    // stay set, and the algorithm is still returned.
                    sr.Close();
                }
            }
            return mAlgorithms[operationID];
        }


        /// <summary>
        /// Maps an operation number to a group name by its hundreds range. Models whose number
        /// contains N5183 or N5173 put both the 100s and the 400s into "RF/uW Alignments". For
        /// example, 205 gives "Carronade Alignments", and 150 gives "MOAB Alignments" unless the
        /// model matches. Numbers below 100, from 500 to 899, or 1000 and above fall back to "MXG
        /// Alignments".
        /// </summary>
        public override string GetOperationGroupName(int operationID)
        {
            bool newMfg = false;
            // Going through this class's GetService creates the DUTInfoService on first use.
            IDUTInfoService idut = (IDUTInfoService)GetService(typeof(IDUTInfoService));
            if (idut.ModelNumber.Contains("N5183") || idut.ModelNumber.Contains("N5173")) newMfg = true;
            if (operationID >= 100 && operationID < 200)
            {
                if (!newMfg)
                    return "MOAB Alignments";
                else
                    return "RF/uW Alignments"; 
            }
            else if (operationID >= 200 && operationID < 300)
                return "Carronade Alignments";
            else if (operationID >= 300 && operationID < 400)
                return "Miscellaneous Alignments";
            else if (operationID >= 400 && operationID < 500)
            {
                if (!newMfg)
                    return "Microwave Alignments";
                else
                    return "RF/uW Alignments";
            }
            else if (operationID >= 900 && operationID < 1000)
                return "Diagnostic Routines";
            else
                return "MXG Alignments";
        }

        /// <summary>
        /// Puts the IDs listed in SortedIDs first, in that fixed order, then appends any other
        /// selected IDs in base order. For example, base [147, 999, 100] yields [100, 147, 999].
        /// IDs in SortedIDs that were not selected are skipped.
        /// </summary>
        public override List<int> GetOperationsIDs()
        {
            List<int> SelectedIDs = base.GetOperationsIDs();
            // These are the sorted align IDs
            int[] SortedIDs = new int[] { 100, 400, 
                                            101, 102, 103, 
                                            110, 111, 112, 113, 114, 115, 116, 117, 
                                            402, 
                                            120, 420, 121, 421, 125, 425, 122, 422, 123, 423, 126, 
                                            124, 424,
                                            130, 134, 132, 133, 
                                            200, 201, 202, 203, 204, 205, 207, 
                                            211, 212, 213, 215,
                                            147 };
            List<int> SortedSelectedIDs = new List<int>();
            foreach (int id in SortedIDs)
            {
                if (SelectedIDs.Contains(id))
                {
                    // Insert this id in the result and remove it from the original array.  This way, the unsorted server attributes will be appended correctly.
                    SortedSelectedIDs.Add(id); SelectedIDs.Remove(id);
                }
            }
            // Only IDs absent from SortedIDs remain here.
            foreach (int unsortedID in SelectedIDs)
            {
                SortedSelectedIDs.Add(unsortedID);
            }
            return SortedSelectedIDs;
        }

        /// <summary>
        /// Returns true for operations matched by the model and firmware rules below, and otherwise
        /// defers to the base class.
        /// </summary>
        protected override bool FilterOperations(CalTestAlgorithmAttribute info, Type t)
        {
            bool newFW = false;
            bool newMfg = false;
            bool newFW101 = false;
            bool newFPGA = false;

            IDUTInfoService idut = (IDUTInfoService)GetService(typeof(IDUTInfoService));
            // Model checks are substring matches on ModelNumber, so any model string containing
            // e.g. N5182 sets newFW.
            if (idut.ModelNumber.Contains("N5182") || idut.ModelNumber.Contains("N5166") || idut.ModelNumber.Contains("N5172")) newFW = true;
            if (idut.ModelNumber.Contains("N5183") || idut.ModelNumber.Contains("N5173")) newMfg = true;
            // "N517" as a substring also covers N5172 and N5173, so those models set newFPGA too.
            if (idut.ModelNumber.Contains("N517") || idut.ModelNumber.Contains("N5166")) newFPGA = true;

            string[] fields = new string[4];
            try
            {
                // The revision is split on dots, and the second and third parts are compared as
                // numbers. A.01.10 gives 1 and 10, so newFW101 is set; A.01.09 leaves it false;
                // A.02.00 sets it without reading the third part. Missing or non-numeric parts
                // throw, and newFW101 then stays false.
                fields = idut.FWRevision.Split('.');
                if ((Convert.ToInt32(fields[1]) > 1) || ((Convert.ToInt32(fields[1]) == 1) &&
                    (Convert.ToInt32(fields[2]) >= 10))) newFW101 = true;
            }
            catch
            {
                // Dev systems don't know their firmware version
                fields = new string[4]; fields[0] = "B"; fields[1] = "00"; fields[2] = "00"; fields[3] = "000";
            }

            // Rules are checked top down and the first match returns. Without newFW the whole 200
            // range matches here. With newFW, 211, 212, 213 and 215 match below firmware 1.10,
            // while 204, 205 and 207 match at or above it. Operation 131 always matches.
            if (info.OperationNumber >= 200 && info.OperationNumber < 300 && (!newFW))
                return true;
            else if ((info.OperationNumber == 211 || info.OperationNumber == 212 || info.OperationNumber == 213 || info.OperationNumber == 215) && !newFW101)
                return true;
            else if ((info.OperationNumber == 204 || info.OperationNumber == 205 || info.OperationNumber == 207) && newFW101)
                return true;
            else if (info.OperationNumber >= 400 && info.OperationNumber < 500 && !newMfg)
                return true;
            else if ((info.OperationNumber == 120 || info.OperationNumber == 121 || info.OperationNumber == 122 || info.OperationNumber == 123 || info.OperationNumber == 124) && newMfg)
                return true;
            else if ((info.OperationNumber == 110 || info.OperationNumber == 111 || info.OperationNumber == 112 || info.OperationNumber == 114 || info.OperationNumber == 116) && newFPGA)
                return true;
            else if (info.OperationNumber == 131)
                return true;
            else return base.FilterOperations(info, t);
        }

        #region IContainer Members

        /// <summary>
        /// This is an internal property which creates a new Submodule service.  A submodule service is
        /// a service that is used by the measurement to get the instruments.  Every measurement carries
        /// the name (string) of the instrument it wishes to use, and the submodule service resolves
        /// that to IDevice.  Unfortunately, the MXA backend resolves IDevice to an internal type that
        /// conflicts with the one used in other modules.  The WrapperServices.SubmoduleService encapsulates
        /// this issue so that measurements don't get confused.
        /// </summary>
        protected override Agilent.CalTest.Common.Services.SubModuleService SubModuleService
        {
            // Created once from the container's IEquipmentService and kept until Dispose.
            get
            {
                if (mSubModuleService == null)
                {
                    mSubModuleService = new WrapperServices.SubModuleService((IEquipmentService)GetService(typeof(IEquipmentService)));
                }
                return mSubModuleService;
            }
        }

        #endregion

        #region IServiceProvider Members

        /// <summary>
        /// Only IDUTInfoService is handled here. An existing component of that type in
        /// ComponentList is reused; otherwise one DUTInfoService is created and added, so repeated
        /// calls return the same instance. Every other type goes to the base, and the result is
        /// cast to IComponent.
        /// </summary>
        public override object GetService(Type serviceType)
        {
            System.ComponentModel.IComponent service = null;
            if (serviceType == typeof(IDUTInfoService))
            {
                // OverrideMetaSequencer is not recognized for this type.
                // Force a one-time creation of a DUT Info Service

                if (this.ComponentList.Count > 0)
                {
                    //check for existing module in our components
                    foreach (System.ComponentModel.IComponent comp in this.ComponentList)
                    {
                        // IsAssignableFrom also accepts any other component implementing
                        // IDUTInfoService, not only DUTInfoService.
                        if (serviceType.IsAssignableFrom(comp.GetType()))
                        {					
                            service = comp;
                            break;
                        }
                    }
                }


                if (service == null)
                {
                    service = new DUTInfoService(this);
                    // Adding it to the container is what lets the loop above find it on later
                    // calls.
                    this.Add(service);
                }

            }
            else
                service = (System.ComponentModel.IComponent)base.GetService(serviceType);
            return service;
        }

        #endregion

        #region IDisposable Members

        public override void Dispose()
        {
            base.Dispose();

            // It is null if the SubModuleService property was never read.
            if (mSubModuleService != null)
                mSubModuleService.Dispose();
        }

        #endregion

        #region Module Overrides

        /// <summary>
        /// Resets the field path to the root and opens a "Sequence" results group on
        /// mSequenceMeasurement. EndSequence publishes that group, so it relies on this call having
        /// run first.
        /// </summary>
        public override void StartSequence()
        {
            AddTmrServicesToContainer();
            RunInfoService.CurrentFieldPath = RunInfoService.RootFieldPath;
            ResultsService.Open(mSequenceMeasurement, "Sequence", "Sequence", null);
        }

        public override void EndSequence()
        {
            ResultsService.Publish(mSequenceMeasurement);
        }

        /// <summary>
        /// Writes the stop time, the elapsed time since mStartTime and the upper-cased outcome at
        /// Silent verbosity. If WriteLogfileHeader has not run, mStartTime is still
        /// DateTime.MinValue and the elapsed span is huge.
        /// </summary>
        public override void WriteLogfileFooter(TmrMeasurementModule measurement, CalTestStatusEnum outcome)
        {
            string opName = measurement.OperationName;
            string msg = "";
            DateTime stop;
            TimeSpan span;
            stop = DateTime.Now;
            span = stop - mStartTime;
            // {0,-20} left-aligns each label in 20 characters so the values line up with the
            // header lines.
            Apa.MfgTools.MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(Apa.MfgTools.MfgUtils.LogVerbosityEnum.Silent, string.Format("\n\n{0,-20}{1} {2}", "Stop Timestamp: ", stop.ToLongTimeString(), stop.ToShortDateString()));
            Apa.MfgTools.MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(Apa.MfgTools.MfgUtils.LogVerbosityEnum.Silent, string.Format("{0,-20}{1}", "Elapsed Time:", span.ToString()));
            msg = string.Format("{0,-20}", "Cal/Test Status: ");
            Apa.MfgTools.MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(Apa.MfgTools.MfgUtils.LogVerbosityEnum.Silent, msg + outcome.ToString().ToUpper());
        }

        /// <summary>
        /// This method writes information into the run log file.  Currently, it writes
        /// the starting time of the module run, module name, calibration procedure name,
        /// assembly information and instrument ID information.
        /// </summary>
        /// <param name="measurement">The measurement whose operation name will be written into the log.
        /// </param>
        public override void WriteLogfileHeader(TmrMeasurementModule measurement)
        {
            string opName = measurement.OperationName;
            string qFPGA = "RF: ANALOG_FPGA_REVISION";
            string qPciFPGA = "RF: PCI_FPGA_REVISION";
            string qRefFPGA = "RF: REF_FPGA_REVISION";            
            string opNumString = "";
            string msg = "";
            string optionString = "";
            string tokens;
            int optionStringLen = 0;
            int counter = 0;
            int lineLength = 56;

            // The cast throws InvalidCastException for measurements not derived from
            // MxgAdjustmentBase; its Dut answers the instrument queries below.
            Agilent.CalTest.Modules.MxgCalibration.Measurements.MxgAdjustmentBase algo = (Agilent.CalTest.Modules.MxgCalibration.Measurements.MxgAdjustmentBase)measurement;
            // Recorded here for the elapsed time in WriteLogfileFooter.
            mStartTime = DateTime.Now;

            // d4 pads to four digits, e.g. 147 becomes 0147.
            opNumString = string.Format("{0:d4}", algo.OperationNumber);
            string[] algorithmName = Assembly.GetCallingAssembly().GetName().Name.Split('.');

            // msg is still empty, so this writes a blank line.
            Apa.MfgTools.MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(Apa.MfgTools.MfgUtils.LogVerbosityEnum.Silent, msg);
            Apa.MfgTools.MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(Apa.MfgTools.MfgUtils.LogVerbosityEnum.Silent, string.Format("\n\n{0,-20}{1} {2}", "Start Timestamp: ", mStartTime.ToLongTimeString(), mStartTime.ToShortDateString()));
            // Index 0 throws if the measurement's assembly has no AssemblyDescriptionAttribute.
            AssemblyDescriptionAttribute adAttr = (AssemblyDescriptionAttribute)measurement.GetType().Assembly.GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false)[0];
            msg = string.Format("{0,-20}{1}", "Module Description: ", adAttr.Description);
            Apa.MfgTools.MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(Apa.MfgTools.MfgUtils.LogVerbosityEnum.Silent, msg);
            msg = string.Format("{0,-20}{1}", "Module Name: ", measurement.GetType().Assembly.GetName().Name);
            Apa.MfgTools.MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(Apa.MfgTools.MfgUtils.LogVerbosityEnum.Silent, msg);
            msg = string.Format("{0,-20}{1}", "Module Version: ", measurement.GetType().Assembly.GetName().Version.ToString());
            Apa.MfgTools.MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(Apa.MfgTools.MfgUtils.LogVerbosityEnum.Silent, msg);
            Apa.MfgTools.MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(Apa.MfgTools.MfgUtils.LogVerbosityEnum.Silent, "");
            msg = string.Format("{0,-20}{1}\n", "Test Name: ", measurement.OperationName);
            Apa.MfgTools.MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(Apa.MfgTools.MfgUtils.LogVerbosityEnum.Silent, msg);

            // *IDN? is the standard SCPI identification query; the reply is logged as the
            // instrument ID.
            algo.Dut.WriteDevice("*IDN?");
            tokens = algo.Dut.ReadDevice();
            msg = string.Format("{0,-20}{1}", "Instrument ID: ", tokens);
            Apa.MfgTools.MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(Apa.MfgTools.MfgUtils.LogVerbosityEnum.Silent, msg);
            msg = string.Format("{0,-20}{1}", "Instrument Model: ", algo.Dut.ModelNumber);
            Apa.MfgTools.MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(Apa.MfgTools.MfgUtils.LogVerbosityEnum.Silent, msg);
            tokens = algo.Dut.GetOptionString();
            msg = string.Format("{0,-20}", "Instrument Options: ");
            optionStringLen = tokens.Length;
            // The first line holds at most lineLength - 1 = 55 option characters after the
            // 20-character label.
            optionString = tokens.Substring(0, Math.Min(lineLength - 1, optionStringLen));
            msg += string.Format("{0}", optionString);
            Apa.MfgTools.MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(Apa.MfgTools.MfgUtils.LogVerbosityEnum.Silent, msg);
            // For a 130-character string, the loop runs with counter 1 and 2, taking 56 and then
            // 18 characters from offsets 56 and 112. It stops once 56 * 3 = 168 is no longer below
            // 130.
            if (tokens.Length > lineLength)
            {
                do
                {
                    // First line of option string may include up to lineLength-1 characters
                    // Subsequent lines of option string may include up to lineLength characters
                    counter++;
                    // Math.Min keeps the final piece inside the string, e.g. 130 - 112 = 18
                    // characters.
                    optionString = tokens.Substring(lineLength * counter, Math.Min(lineLength, optionStringLen - lineLength * counter));
                    // {0,20} with an empty value indents continuation lines by 20 spaces, under
                    // the first line's value column.
                    msg = string.Format("{0,20}{1}", "", optionString);
                    Apa.MfgTools.MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(Apa.MfgTools.MfgUtils.LogVerbosityEnum.Silent, msg);

                } while (lineLength * (counter + 1) < optionStringLen);
            }

            msg = string.Format("{0,-20}{1}", "Main FW Revision: ", algo.Dut.FWRev);
            Apa.MfgTools.MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(Apa.MfgTools.MfgUtils.LogVerbosityEnum.Silent, msg);
            // Latch values are cast to uint and written in decimal.
            msg = string.Format("{0,-20}{1:g}", "ANA FPGA Revision: ", (uint)algo.Dut.ReadLatch(qFPGA));
            Apa.MfgTools.MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(Apa.MfgTools.MfgUtils.LogVerbosityEnum.Silent, msg);
            // The 0xff mask keeps only the low 8 bits of the PCI value, so e.g. 0x1234 is logged
            // as 52.
            msg = string.Format("{0,-20}{1:g}", "PCI FPGA Revision: ", ((uint)algo.Dut.ReadLatch(qPciFPGA)) & 0xff);
            Apa.MfgTools.MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(Apa.MfgTools.MfgUtils.LogVerbosityEnum.Silent, msg);
            msg = string.Format("{0,-20}{1:g}", "REF FPGA Revision: ", (uint)algo.Dut.ReadLatch(qRefFPGA));
            Apa.MfgTools.MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(Apa.MfgTools.MfgUtils.LogVerbosityEnum.Silent, msg);
            
            Apa.MfgTools.MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(Apa.MfgTools.MfgUtils.LogVerbosityEnum.Silent, "\n");
        }

        #endregion
    }
}
