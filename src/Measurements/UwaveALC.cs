using System;
using System.ComponentModel;
using Agilent.TMFramework;
using Agilent.TMFramework.ComponentModel;
using Agilent.Etms.MeasurementDrivers.Standalone;
using Agilent.Etms.MeasurementDrivers.SS.Standalone;

using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgUtils.MxgUtils;

using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.MxgCalibration;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
	[CalTestAlgorithm(MxgCalibrationEnums.MoabAlignmentsEnum.UwaveALC,
	"uWave ALC Calibration",
	OperationTypeEnum.Calibration,
	OperationRecoverTypeEnum.ReCalibration), 
	DesignerCategory("Code")
	]
	public class UwaveALC : CalAlc
	{
        /// <summary>
        /// Constructor 1
        /// </summary>
        /// <param name="container"></param>
		public  UwaveALC(System.ComponentModel.IContainer container) : base(container)	
		{
		}

        /// <summary>
        /// Constructor 2
        /// </summary>
        public  UwaveALC() : base()	
		{
		}

        /// <summary>
        /// Method to calculate the Linearity Regions; depending upon Opamp
        /// uwave and presel bands
        /// </summary>
        protected override void FillLevelArray()  
        {
            int MaxLevel = 64500;
            // The integer part of the closure is not otherwise used; only its fraction shifts the
            // fine section.
            double closure = mMidVPowerArray[mFreqIndex];
    		int closureLoPart = (int)(Math.Floor(closure));
            int StartLevel = 6000;
            double frac_Part;
            double loSectionStop, hiSectionStart;
            int loSectionStart, level;
            double closureMidvValue = mMidVRefDac[mFreqIndex];
                      
            if (mFreq_MHz > 2000)
        		StartLevel = 13000;
        
            //---------
            // clear level array
            //---------
            mAlcLevels.Clear();
        
            //---------
            // place the fine section around the closure point of the
            // midV ref dac, shifted by the fractional part of the closure
            //---------
            frac_Part = closure - closureLoPart;
            // Fine steps are 910 counts and coarse steps are 1820. A fraction of 0.5 with a midV
            // value of 30000 gives a fine section from 29545 to 30455.
            loSectionStop = closureMidvValue - (frac_Part * 910.0);
            hiSectionStart = loSectionStop + 910;

            //---------
            // step the start point down until it is at or below the start level
            //---------
            loSectionStart = (int)loSectionStop;
            // The start is moved down by whole fine steps so the grid stays aligned with the
            // closure point. The start level is 6000 counts, or 13000 above 2000 MHz.
            while (loSectionStart > StartLevel) 
            {
                loSectionStart -= 910;
            }

            //---------
            // coarse steps up to the fine section, fine steps around
            // the closure, coarse steps up to the maximum level
            //---------
            level = loSectionStart;
            // Each loop continues from the level the previous one reached. The fine region extends
            // 3640 counts (4 fine steps) beyond each side, and levels stay below 64500.
            for (; level < Convert.ToInt32(loSectionStop - 3640); level += 1820)
            {
                 mAlcLevels.Add(level);
            }

            for (; level < Convert.ToInt32(hiSectionStart + 3640); level += 910)
            {
                mAlcLevels.Add(level);
            }

            for (; level < MaxLevel; level += 1820)
            {
                mAlcLevels.Add(level);
            }
        }
	}
}
