// Stand-in for the maker's support library: settings that write DUT latches or SCPI commands.
using System;
using System.Globalization;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.MeasurementDrivers.Interfaces;

namespace Agilent.CalTest.Common.CommonTypes
{
    /// <summary>
    /// A DAC latch of the DUT: values are clamped to [min, max], snapped to the step (whole
    /// counts when the step is 0) and written with WriteLatch; ReadSetting reads the latch back.
    /// The constructor writes nothing.
    /// </summary>
    public class DacSetting : Setting
    {
        protected IMxgAdjustment mDut;
        protected string mLatchName;

        public DacSetting(IMxgAdjustment dut, string latchName, double initialValue, double minValue, double maxValue, double step)
            : base(latchName, initialValue, minValue, maxValue, step)
        {
            mDut = dut;
            mLatchName = latchName;
        }

        public override void ApplySetting(double setting)
        {
            double value = MiscUtils.clip(setting, SettingLowerLimit, SettingUpperLimit);
            value = MiscUtils.applyResolution(value, (SettingResolution > 0) ? SettingResolution : 1.0);
            mDut.WriteLatch(mLatchName, value);
            SettingValue = value;
        }

        public override double ReadSetting()
        {
            SettingValue = mDut.ReadLatch(mLatchName);
            return SettingValue;
        }
    }

    /// <summary>A DAC latch holding an n-bit two's-complement value.</summary>
    public class SignedDacSetting : DacSetting
    {
        private readonly int mNumBits;

        public SignedDacSetting(IMxgAdjustment dut, string latchName, double initialValue, double minValue, double maxValue, double step, int numBits)
            : base(dut, latchName, initialValue, minValue, maxValue, step)
        {
            mNumBits = (numBits > 0 && numBits < 63) ? numBits : 16;
        }

        public override void ApplySetting(double setting)
        {
            double full = System.Math.Pow(2.0, mNumBits);
            double value = MiscUtils.clip(setting, SettingLowerLimit, SettingUpperLimit);
            value = MiscUtils.applyResolution(value, (SettingResolution > 0) ? SettingResolution : 1.0);
            value = MiscUtils.clip(System.Math.Round(value), -full / 2.0, full / 2.0 - 1.0);
            mDut.WriteLatch(mLatchName, (value < 0) ? value + full : value);
            SettingValue = value;
        }

        public override double ReadSetting()
        {
            double full = System.Math.Pow(2.0, mNumBits);
            double raw = mDut.ReadLatch(mLatchName);
            SettingValue = (raw >= full / 2.0) ? raw - full : raw;
            return SettingValue;
        }
    }

    /// <summary>
    /// A signed setting split over two latches: the magnitude in the DAC latch and the sign in a
    /// polarity latch (1 = negative, 0 = positive).
    /// </summary>
    public class Dac_Setting_Polarity : DacSetting
    {
        private readonly string mPolarityLatchName;

        public Dac_Setting_Polarity(IMxgAdjustment dut, string dacLatchName, string polarityLatchName, double initialValue,
            double minValue, double maxValue, double resolution)
            : base(dut, dacLatchName, initialValue, minValue, maxValue, resolution)
        {
            mPolarityLatchName = polarityLatchName;
        }

        public override void ApplySetting(double setting)
        {
            double value = MiscUtils.clip(setting, SettingLowerLimit, SettingUpperLimit);
            value = MiscUtils.applyResolution(value, (SettingResolution > 0) ? SettingResolution : 1.0);
            mDut.WriteLatch(mPolarityLatchName, (value < 0) ? 1 : 0);
            mDut.WriteLatch(mLatchName, System.Math.Abs(value));
            SettingValue = value;
        }

        public override double ReadSetting()
        {
            double magnitude = mDut.ReadLatch(mLatchName);
            bool negative = mDut.ReadLatch(mPolarityLatchName) != 0;
            SettingValue = negative ? -magnitude : magnitude;
            return SettingValue;
        }
    }

    /// <summary>The ALC reference DAC ("RF: ALC_REF_DAC"); a DacSetting whose limits callers read.</summary>
    public class mxgAlcDacSetting : DacSetting
    {
        public mxgAlcDacSetting(IMxgAdjustment dut, string latchName, double initialValue, double minValue, double maxValue, double step)
            : base(dut, latchName, initialValue, minValue, maxValue, step)
        {
        }
    }

    /// <summary>
    /// A value set with a SCPI command: WriteDevice(setCommand + value + terminator). ReadSetting
    /// sends the query and parses the first number of the reply.
    /// </summary>
    public class ScpiSetting : Setting
    {
        public enum ScpiTerminatorTypeEnum
        {
            CrLf,
            CommaTerminator,
            SPACE_THEN_CR,
            Semicolon
        }

        private readonly IMxgAdjustment mDut;
        private readonly string mSetCommand;
        private readonly string mQueryCommand;
        private readonly ScpiTerminatorTypeEnum mTerminator;

        public ScpiSetting(IMxgAdjustment dut, string setCommand, string queryCommand, double initialValue, double minValue, double maxValue, double step)
            : this(dut, setCommand, queryCommand, initialValue, minValue, maxValue, step, ScpiTerminatorTypeEnum.CrLf)
        {
        }

        public ScpiSetting(IMxgAdjustment dut, string setCommand, string queryCommand, double initialValue, double minValue, double maxValue,
            double step, ScpiTerminatorTypeEnum terminator)
            : base(setCommand, initialValue, minValue, maxValue, step)
        {
            mDut = dut;
            mSetCommand = setCommand;
            mQueryCommand = queryCommand;
            mTerminator = terminator;
        }

        public override void ApplySetting(double setting)
        {
            double value = MiscUtils.clip(setting, SettingLowerLimit, SettingUpperLimit);
            value = MiscUtils.applyResolution(value, SettingResolution);
            mDut.WriteDevice(mSetCommand + value.ToString("G10", CultureInfo.InvariantCulture) + Terminator(mTerminator));
            SettingValue = value;
        }

        public override double ReadSetting()
        {
            mDut.WriteDevice(mQueryCommand);
            string reply = mDut.ReadDevice() ?? "";
            foreach (string field in reply.Split(',', ';', ' ', '\t', '\r', '\n'))
            {
                double value;
                if (double.TryParse(field.Trim().Trim('"'), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                {
                    SettingValue = value;
                    break;
                }
            }
            return SettingValue;
        }

        private static string Terminator(ScpiTerminatorTypeEnum terminator)
        {
            switch (terminator)
            {
                case ScpiTerminatorTypeEnum.CommaTerminator:
                    return ",";
                case ScpiTerminatorTypeEnum.SPACE_THEN_CR:
                    return " \r";
                case ScpiTerminatorTypeEnum.Semicolon:
                    return ";";
                default:
                    return "\r\n";
            }
        }
    }
}
