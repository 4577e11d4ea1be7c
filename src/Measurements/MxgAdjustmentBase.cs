using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using Agilent.Apa.MfgTools;
using Agilent.CalTest.Common;
using Agilent.CalTest.Common.BaseTypes;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.MxgCalibration.Properties;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
	/// <summary>
	/// Base for MXG adjustment measurements: reads cal arrays through the DUT driver and brackets
	/// each calibration with log header/footer and error-queue switching.
	/// </summary>
	public abstract class MxgAdjustmentBase : TmrMeasurementModule
	{
		public const double MXGTARGETPOWER = -15.0;
		public const double MAXUPCPOWER = 28.0; 
		public const int UPCATTENSTEPXCAL = 15;
		public const int UPCATTENSTEPS = 81;
		public const double MINRFCALFREQMHZ = 3.0;
		public const double STARTHETBANDMHZ = 5.0;
		public const double MWLOWHIGHBANDCROSSMHZ = 3200.0;

		private CalTestAlgorithmAttribute mCalTestAttribute;
        [Resource(ResourceKind.Driver, "DUT")]
        protected IMxgAdjustment mDut;
        protected DiagnosticFlagsEnum mInteractiveFlag;
        IConfigurationService mConfigurationService;
        protected UPCType mUPC;

        public bool rebootFlag = false;
        /// <summary>
        /// GetUPCType maps A, B and C to their letter and Cint to an empty string.
        /// </summary>
        public enum UPCType
        {
            A,
            B, 
            C,
            Cint
        }
		public MxgAdjustmentBase (IContainer container) : base(container)
		{
			// Takes the first CalTestAlgorithmAttribute found, inherited ones included. Without
			// one, OperationNumber throws because the attribute field stays null.
			object[] attributes = GetType().GetCustomAttributes(typeof(CalTestAlgorithmAttribute),true);
			if(attributes.Length > 0)
			{
				this.mCalTestAttribute = (CalTestAlgorithmAttribute) attributes[0];
			}
		}

		public MxgAdjustmentBase ()
		{
			object[] attributes = GetType().GetCustomAttributes(typeof(CalTestAlgorithmAttribute),true);
			if(attributes.Length > 0)
			{
				this.mCalTestAttribute = (CalTestAlgorithmAttribute) attributes[0];
			}
		}

        internal IMxgAdjustment Dut
        {
            get { return mDut; }
        }

        public override int OperationNumber
        {
            get { return mCalTestAttribute.OperationNumber; }
        }

        protected IConfigurationService ConfigurationService
        {
            get
            {
                if (mConfigurationService == null)
                    mConfigurationService = (IConfigurationService)GetService(typeof(IConfigurationService));

                return mConfigurationService;
            }
        }

        protected override void UserAssemble()
        {
            base.UserAssemble();
            mDut = (IMxgAdjustment)SubmoduleService.GetSubmodule(this, "DUT", typeof(IMxgAdjustment), true);
        }

        protected override void UserSetup()
        {
            base.UserSetup();

            // Get HouseStd usage flag
            if (ConfigurationService != null)
            {
                // Only overwrites IsHouseStdConnectedToSA when the flag exists; a value other than
                // "True"/"False" makes Convert.ToBoolean throw.
                string houseStd = ConfigurationService.GetFlag("Use House Std for SA");
                if (houseStd != null)
                    IsHouseStdConnectedToSA = Convert.ToBoolean(houseStd);
            }
        }

        /// <summary>
        /// Must run before the calibration body: status starts as Success and errors raised before
        /// the run are checked here, so they are not charged to the calibration.
        /// </summary>
        protected void CalibrationBegin()
        {
            Status = PrimaryOutcome.Success;

            MxgCalUtils.writeLogfileHeader(this);
            // Sends instrument errors to the alternate queue for the whole calibration;
            // CalibrationEnd sets it back to primary, so skipping CalibrationEnd leaves the
            // instrument on the alternate queue.
            mDut.WriteDevice("SYST:ERROR:QUEUE ALTERNATE");

            MxgCalUtils.checkInstErrors(Dut);
        }

        protected void CalibrationEnd()
        {
            string msg = string.Format("Test Status for {0} - {1}:  {2}", 
                OperationNumber, OperationName, Status.ToString());
            ILoggingService logService = (ILoggingService)GetService(typeof(ILoggingService));
            logService.WriteRecord(msg);

            // Errors are checked before the footer so that any failure they cause can still show
            // in the logged status.
            MxgCalUtils.checkInstErrors(Dut);
            MxgCalUtils.writeLogfileFooter(this, Status);
            mDut.WriteDevice("SYST:ERROR:QUEUE PRIMARY");
        }

        protected string GetUPCType()
        {
            if(mUPC == UPCType.B)
            {
                return "B";
            }
            else if (mUPC == UPCType.A)
            {
                return "A";
            }
            else if (mUPC == UPCType.C)
            {
                return "C";
            }
            else if (mUPC == UPCType.Cint)
            {
                return "";
            }
            else
            {
                throw new Exception("Invalid UPC Type in GetUPCType");
            }
        }
        #region results update overrides
        /// <summary>
        /// UpdateIndexedResult is not supported by MXG.
        /// Values are written to cal arrays for PA and are not reported to 
        /// results service, which the F-Branch coding would imply. 
        /// Also, F-Branch defines different units than these modules.
        /// So, staying consistent with MXG mr and sr modules by not implementing this method.
        /// </summary>
        protected override void UpdateIndexedResult(string arrayName, int calArrayIndex, double value, string valueUnits, double uL, double lL)
        {
            return;
        }

        /// <summary>
        /// UpdateFrequencyIndexedResult is not supported by MXG.
        /// Values are written to cal arrays for PA and are not reported to 
        /// results service, which the F-Branch coding would imply. 
        /// Also, F-Branch defines different units than these modules.
        /// So, staying consistent with MXG mr and sr modules by not implementing this method.
        /// </summary>
        protected override void UpdateFrequencyIndexedResult(string arrayName, double frequency_MHz, double value, string valueUnits, double uL, double lL)
        {
            return;
        }

        #endregion

        /// <summary>
        /// Returns 1 without showing anything when FullAutomation is "ON" (case and spaces
        /// ignored). Returns 0 when no sequence service exists; otherwise returns whatever the
        /// dialog returns.
        /// </summary>
        protected int displayMessage(string message)
        {
            bool fullyAutomatedMode = false;

            if (ConfigurationService != null)
            {
                String flag = ConfigurationService.GetFlag("FullAutomation");

                if (flag != null)
                {
                    if (flag.ToUpper().Trim() == "ON")
                        fullyAutomatedMode = true;
                }

            }

            if (!fullyAutomatedMode)
            {
                int n = 0;
                ISequenceService sequenceService = (ISequenceService)GetService(typeof(ISequenceService));
                if (sequenceService != null)
                    n = sequenceService.PopupDialogBox(
                        message,
                        "Cont",
                        "Abort", "", "", "");

                return n;
            }
            else
            {
                return 1; // pretend we hit "continue"
            }
        }

        protected override void WriteCalArray(string calArrayName, List<double> array)
        {
            mDut.WriteCalArray(calArrayName, array);
        }

        protected override List<double> GetCalArray(string calArrayName)
        {
            return mDut.GetCalArray(calArrayName);
        }

        protected override void SetCalArraySize(string calArrayName, int size)
        {
            mDut.SetCalArraySize(calArrayName, size);
        }

        protected override int GetCalArraySize(string calArrayName)
        {
            return mDut.GetCalArraySize(calArrayName);
        }

        /// <summary>
        /// Flushes cal data on the instrument so it is kept; ApplyCalArrays refreshes them so the
        /// new values take effect.
        /// </summary>
        protected override void PersistCalArrays()
        {
            mDut.FlushCal();
        }

        protected override void ApplyCalArrays()
        {
            mDut.RefreshCals();
        }

        /// <summary>
        /// This method was created to support compatibility with "new"
        /// UPC Drivers/Firmware. In the old driver, new, and confusing, attenuation
        /// steps were added to attempt to support Mode 8 with the original
        /// firmware drivers. Therefore, old UX and E-UX instruments may have
        /// 41 steps to be calibrated, while new UX and E-UX firmware only requires
        /// calibrating 40 steps.
        /// </summary>
        public virtual List<int> GetUPCAttenSteps2Cal(bool attenCal, int UPCRev, int attenLatches)
        {
            // Path cal uses indices 0 to UPCATTENSTEPXCAL, which gives 16 entries.
            List<int> indicesToCalPath = new List<int>();
            for (int i = 0; i <= UPCATTENSTEPXCAL; i++)
            {
                indicesToCalPath.Add(i);
            }
            if (!attenCal)
                return indicesToCalPath;

            List<int> indicesToCalAttenMax = new List<int>();
			// For atten cal the range starts right after the path steps. UPCRev 0 gives 16 to 40
			// (25 steps); any other rev gives 16 to 41 (26 steps). attenLatches is not used.
			int maxAtten = UPCRev == 0 ? 40 : 41;
             for (int i = indicesToCalPath.Count; i <= maxAtten; i++)
            {
                indicesToCalAttenMax.Add(i);
            }
            return indicesToCalAttenMax;
        }

        public List<List<double>> Get2DimCalArray(string arrayName, string freqindexArray)
        {
            List<List<double>> dim2Array = new List<List<double>>();
            List<double> caldata = new List<double>();

            // Row length is the size of the frequency index array. Example: 120 values with 12
            // frequencies gives 10 rows of 12. Values left over after integer division are
            // dropped, and a zero size throws DivideByZeroException.
            int rowLength = mDut.GetCalArraySize(freqindexArray);
            int sizeOfArray = mDut.GetCalArraySize(arrayName);
            int rowCount = sizeOfArray / rowLength;
            for (int i = 0; i < rowCount; i++)
            {
            	for (int j = 0; j < rowLength; j++)
            	{
                    // Reads each value one by one from the instrument, so a large array takes many
                    // driver calls.
                    caldata.Add(mDut.ReadCal(arrayName, ((i * rowLength) + j)));
            	}
                dim2Array.Add(new List<double>(caldata)); // Notice that a copy of caldata is created
                caldata.Clear(); // This is why there isn't a persistent object in the jagged array (messes up .xml output later)
            }
            return dim2Array;
        }

        /// <summary>
        /// Writes rows back to back in row-major order, the same layout Get2DimCalArray reads, so
        /// row lengths should match the frequency index size.
        /// </summary>
        public void Write2DimCalArray(string arrayName, List<List<double>> dim2Array)
        {
            List<double> caldata = new List<double>();
            for (int i = 0; i < dim2Array.Count; i++)
            {
                for (int j = 0; j < dim2Array[i].Count; j++)
                {
                    caldata.Add(dim2Array[i][j]);
                }
                
            }
            this.WriteCalArray(arrayName, caldata);
            // The purpose of the next line is to start the re-using of calsets should you desire to continue and cal
            // another path, like HETCP, too.
            mDut.RefreshCals(); 
            
        }
	}
}
