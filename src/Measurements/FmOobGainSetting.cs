/*
 * Applies an out-of-band FM gain value to one VCO loop of the instrument through a diagnostic
 * command. ApplySetting first clips the requested value to the setting's limits and applies its
 * resolution. It reads the flatness-correction scale and offset latches and zeroes them while the
 * gain is written, optionally zeroes an in-band gain latch, then writes the saved latch values
 * back, waits, and stores the applied value. The instrument and loop are fixed at construction,
 * but the in-band flag can be changed between calls.
 */
using System;
using System.Globalization;

using Agilent.CalTest.Common.CF;
using Agilent.CalTest.Modules.ModuleCommon.CF;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgUtils.MxgUtils.CF;
using Agilent.Apa.Math.CF;
using Agilent.CalTest.MeasurementDrivers.SS.Interfaces.CF;
using Agilent.Etms.MeasurementDrivers.Standalone.CF;
using Agilent.Etms.MeasurementDrivers.Interfaces.CF;
using Agilent.Etms.MeasurementDrivers.SS.Standalone.CF;
using Agilent.Etms.MeasurementDrivers.Interfaces;


namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    #region FM OOB Gain Setting
    //--------------------------------------------------------------------------
    // FM OOB Gain Setting
    //--------------------------------------------------------------------------
    internal class FmOobGainSetting : Setting
    {
        #region Variables
        /// <summary>
        /// Selects the diagnostic test number that receives the gain: FracN writes to 3106 and Sum
        /// writes to 3107.
        /// </summary>
        public enum VcoLoop { FracN, Sum };
        protected IMxgAdjustment mInstrument;
        protected VcoLoop mLoop;
        protected bool mZeroInbandGain;
        #endregion

        #region Constructors
        /// <summary>
        /// The name, limits and resolution go to the base class, and ApplySetting reads them back
        /// to clip and round each requested value.
        /// </summary>
        public FmOobGainSetting(
            IMxgAdjustment instrument,
            VcoLoop loop,
            bool zeroInbandGain,
            Double setting,
            Double settingLowerLimit,
            double settingUpperLimit,
            double settingResolution)
            : base("FM OOB Gain Setting", setting, settingLowerLimit, settingUpperLimit, settingResolution)
        {
            mInstrument = instrument;
            mLoop = loop;
            mZeroInbandGain = zeroInbandGain;
        }
        #endregion

        #region Properties

        public VcoLoop Loop
        {
            get
            {
                return mLoop;
            }
        }

        /// <summary>
        /// This is settable, so a caller can decide for each later ApplySetting call whether the
        /// in-band latch is zeroed.
        /// </summary>
        public bool ZeroInbandGain
        {
            get
            {
                return mZeroInbandGain;
            }
            set
            {
                mZeroInbandGain = value;
            }
        }
        #endregion

        #region Overrides
        public override void ApplySetting(double setting)
        {
            // Initialize Local Variables
            double appliedSetting = 0;
            // Scale and offset are read before the zero writes below, because reading them
            // afterwards would restore zeros at the end.
            double scale = mInstrument.ReadLatch("RF: FM_CAL_SCALE");
            double offset = mInstrument.ReadLatch("RF: FM_CAL_OFFSET");

            // Shutoff the flatness correction that will be introduced to this FM circuit.
            mInstrument.WriteLatch("RF: FM_CAL_SCALE", 0);
            mInstrument.WriteLatch("RF: FM_CAL_OFFSET", 0);

            // Ensure the Setting Value abides by our rules
            appliedSetting = MiscUtils.clip(setting, SettingLowerLimit, SettingUpperLimit);
            // The value is clipped first and then resolution is applied to the clipped value, and
            // this single result is both sent to the instrument and stored.
            appliedSetting = MiscUtils.applyResolution(appliedSetting, SettingResolution);

            switch (mLoop)
            {
                case VcoLoop.FracN:
                    // The "e" format with invariant culture always uses a period as the decimal
                    // separator, so 0.5 is sent as 5.000000e-001.
                    mInstrument.WriteDevice(String.Format(
                        CultureInfo.InvariantCulture, ":DIAG:FMWR:TEST 3106,0,{0:e},''", appliedSetting));
                    break;
                case VcoLoop.Sum:
                    mInstrument.WriteDevice(String.Format(
                        CultureInfo.InvariantCulture, ":DIAG:FMWR:TEST 3107,0,{0:e},''", appliedSetting));
                    break;
            }
            
            // Zero the Inband FM Gain
            if (mZeroInbandGain)
                mInstrument.WriteLatch("RF: SYNTH_PRESTO_50", 0);

            // Reitroduce the Flatness Correction values.
            mInstrument.WriteLatch("RF: FM_CAL_OFFSET", offset);
            // Offset and scale get back the values read on entry, but only if none of the writes
            // above throws, because there is no try/finally.
            mInstrument.WriteLatch("RF: FM_CAL_SCALE", scale);

            // Wait 100 ms
            MiscUtils.sleep(100);

            // Save Arranged Setting Value
            SettingValue = appliedSetting;
        }
        #endregion
    }
    #endregion
}
