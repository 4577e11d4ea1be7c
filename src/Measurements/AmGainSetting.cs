/*
 * Sets and reads back an AM gain by splitting it across two instrument latches: a coarse ALC gain
 * DAC in steps of 1/4096, and a fine scale latch that takes away the remainder in steps of
 * 1/32768. ApplySetting clips the value and rounds it to the resolution from Setting before
 * writing both latches, and ReadSetting rebuilds the value from them with the inverse formula.
 */
namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    using Agilent.Etms.MeasurementDrivers.Interfaces;
    using System;
    using Agilent.Apa.MfgTools.MfgUtils;

    internal class AmGainSetting : Setting
    {
        // Fields
        private string mAmAlcGainLatchName = "RF: ALC_AM_INPUT_GAIN_DAC";
        private string mAmCalScaleLatchName = "RF: AM_CAL_SCALE";
        protected ISourceAdjustment mInstrument;

        // Methods
        public AmGainSetting(ISourceAdjustment instrument) : base("AM Gain", 0, 0, 0.999755859375, 3.0517578125E-05)
        {
            this.mInstrument = instrument;
        }

         public override void ApplySetting(double setting)
        {
            double appliedSetting = 0.0;
            appliedSetting = MiscUtils.clip(setting, base.SettingLowerLimit, base.SettingUpperLimit);
            appliedSetting = MiscUtils.applyResolution(appliedSetting, base.SettingResolution);
            int alcValue = (int)Math.Ceiling(appliedSetting * 4096.0);
            // Example: setting 0.500030517578125 gives alcValue ceil(2048.125) = 2049, a remainder
            // of 7/32768, and scalarValue 65536 - 32761 = 32775; ReadSetting turns 2049 and 32775
            // back into the same setting.
            int scalarValue = 0x10000 - ((int)Math.Round(32768.0 * (1.0 - ((alcValue / 4096.0) - appliedSetting))));
            this.mInstrument.WriteLatch(this.mAmAlcGainLatchName, alcValue);
            this.mInstrument.WriteLatch(this.mAmCalScaleLatchName, scalarValue);
            base.SettingValue = appliedSetting;
        }

        public override double ReadSetting()
        {
            double appliedSetting = 0.0;
            double latchValue = this.mInstrument.ReadLatch(this.mAmAlcGainLatchName);
            double scalerValue = this.mInstrument.ReadLatch(this.mAmCalScaleLatchName);
            appliedSetting = (latchValue / 4096.0) - (1.0 - ((65536.0 - scalerValue) / 32768.0));
            appliedSetting = MiscUtils.clip(appliedSetting, base.SettingLowerLimit, base.SettingUpperLimit);
            appliedSetting = MiscUtils.applyResolution(appliedSetting, base.SettingResolution);
            base.SettingValue = appliedSetting;
            return appliedSetting;
        }
    }
}
