/*
 * Declares the state of the IqCal adjustment: a calibration-type setting, lists of doubles that
 * hold calibration arrays, and fields for measurement, DAC-setting and minimizing-iteration helper
 * objects. The lists are created empty with preset capacities. The helper fields have no
 * initializers, so they start as null. Two public properties expose the calibration type and a run
 * name. The run name carries component-model attributes so a property browser lists it under a
 * "File Name" category.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Agilent.Apa.Math;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.CalTest.Common;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.Drivers.Interfaces.Coercion;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.SS.Standalone;
using Agilent.SS.Host;
using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.ModuleCommon;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    public partial class IqCal : MxgAdjustmentBase
    {
        #region variables
        /// <summary>
        /// Serves only as an initial List capacity, not an upper bound: new List&lt;double&gt;(700)
        /// has Count 0 and Capacity 700, and adding a 701st value simply grows the list.
        /// </summary>
        private const int MAX_NUM_CAL_ELEMENTS = 700;
        /// <summary>
        /// Read and written only through IQCalType. The CALIQTYPE_AUTO default applies under both
        /// constructors, because field initializers run before either constructor body.
        /// </summary>
        private CalIqTypeEnum mIQCalType = CalIqTypeEnum.CALIQTYPE_AUTO;     // saved with settings
        private List<double> mCalArrayAlcIndex = new List<double>(MAX_NUM_CAL_ELEMENTS);
        private List<double> mCalArrayAlcMidv = new List<double>(MAX_NUM_CAL_ELEMENTS);
        private double mSpeedupFreqMHz;
        private double mOpampBand;
        private bool mDCBbgState;
        private List<double> mCalArrayFreqIndex = new List<double>(MAX_NUM_CAL_ELEMENTS);
        /// <summary>
        /// The two linearity lists and mDacCode share a capacity of 1024, set apart from
        /// MAX_NUM_CAL_ELEMENTS. As with every list here, capacity reserves space but leaves Count
        /// at zero.
        /// </summary>
        private List<double> mCalArrayIGainDacLinearity = new List<double>(1024);
        private List<double> mCalArrayQGainDacLinearity = new List<double>(1024);
        private List<double> mDacCode = new List<double>(1024);
        private List<double> mCalArrayQuad = new List<double>(MAX_NUM_CAL_ELEMENTS);
        private List<double> mCalArrayGain = new List<double>(MAX_NUM_CAL_ELEMENTS);
        private List<double> mCalArrayIOff = new List<double>(MAX_NUM_CAL_ELEMENTS);
        private List<double> mCalArrayQOff = new List<double>(MAX_NUM_CAL_ELEMENTS);
        /// <summary>
        /// Capacity 1 reserves room for a single value per list, but these lists still start empty,
        /// so reading index 0 before any Add throws ArgumentOutOfRangeException.
        /// </summary>
        private List<double> mCalArrayIOffSum = new List<double>(1);
        private List<double> mCalArrayQOffSum = new List<double>(1);
        private List<double> mCalArrayGainImbSum = new List<double>(1);
        /// <summary>
        /// Unlike the neighboring lists, this one starts as null rather than empty, so it must be
        /// assigned a list before any Add or Count call.
        /// </summary>
        private List<double> mMinSpeedupFreq = null; // contains number of FS frequency bands to arrive at good calibration
        private List<double> mCalArrayIOffExtIn = new List<double>(1);
        private List<double> mCalArrayQOffExtIn = new List<double>(1);
        private List<double> mCalArrayExtInAttenFsCorr = new List<double>(1);
        private List<double> mCalArrayExtInGainImb = new List<double>(1);
        private List<double> mCalArrayExtInFineDacSens = new List<double>(2);    // Ext In FineDAc sens pFS/lsb
        private List<double> mCalArrayExtInFineDacZero = new List<double>(2);    // Ext In FineDac offset in pFS

        // Gain data
        private List<double> mCalArrayExtInIAttenGain = new List<double>(8);        // index 0-3 measurements when 2p1 is extin; index 4-7 measurements when 2p2 is extin
        private List<double> mCalArrayExtInQAttenGain = new List<double>(8);        // index 0-3 measurements when 2p1 is extin; index 4-7 measurements when 2p2 is extin
        
        // External Outputs
        private List<double> mCalArrayIOffExtOutCm = new List<double>();
        private List<double> mCalArrayQOffExtOutCm = new List<double>();
        private List<double> mCalArrayGainImbExtOut = new List<double>();
        private List<double> mCalArrayIOffExtOutZero = new List<double>(1);
        private List<double> mCalArrayQOffExtOutZero = new List<double>(1);
        private List<double> mCalArrayExtOutFineOffsetGain = new List<double>(2); // ExtOut Fine OffsetGain in m/dB. index = 0 = Ch1, 1 = Ch2
        private List<double> mCalArrayISpitfireExtOfstSens = new List<double>(1);
        private List<double> mCalArrayQSpitfireExtOfstSens = new List<double>(1);

        // Impairment Scaling
        private List<double> mCalArrayImpairmentScaling = new List<double>(MAX_NUM_CAL_ELEMENTS);

        // ---- measurement algorithms
        private AbusMeas iqIntIAbusMeasObj;
        private AbusMeas iqIntQAbusMeasObj;
        private AbusMeas alcLoopIntAbusMeasObj;
        private AbusMeas iqQuadAbusMeasObj;
        private AbusMeas iqGainAbusMeasObj;
        private IQDeltaMeas iqIGainMeasObj;
        private IQDeltaMeas iqQGainMeasObj;
        private DacSetting iqIGainDacSettingObj;
        private DacSetting iqQGainDacSettingObj;
        private IQDeltaMeas iqQuadDeltaMeasObj;
        private IQDeltaMeas iqGainDeltaMeasObj;
        private DacSetting alcModOffsetDacSettingObj;
        private DacSetting alcModBiasDacSettingObj;
        private AbusMeas iqIOffAbusMeasObj;
        private DacSetting iqQuadDacSettingObj;
        private mxgAlcDacSetting alcRefDacSettingObj;
        private IQDeltaMeas iqIOffDeltaMeasObj;
        private DacSetting iqIOffDacSettingObj;
        private AbusMeas iqQOffAbusMeasObj;
        private IQDeltaMeas iqQOffDeltaMeasObj;
        private DacSetting iqQOffDacSettingObj;
        private AbusMeas iqIOffExtInAbusMeasObj;
        private AbusMeas iqQOffExtInAbusMeasObj;
        private AbusMeas iqExtIAbusMeasObj;
        private AbusMeas iqExtQAbusMeasObj;
        private AbusMeas iqExtIBarAbusMeasObj;
        private AbusMeas iqExtQBarAbusMeasObj;
        private AbusMeas adcIntIAbusMeasObj;
        private AbusMeas adcIntQAbusMeasObj;
        private DacSetting iqIBarOffDacSettingObj;
        private DacSetting iqQBarOffDacSettingObj;
        private DacSetting iqIOffsetDacSettingObj;
        private Dac_Setting_Polarity iqIOffsetDacSettingPolarityObj;
        private DacSetting iqQOffsetDacSettingObj;
        private Dac_Setting_Polarity iqQOffsetDacSettingPolarityObj;
        private DacSetting iqExtICmDacSettingObj;
        private DacSetting iqExtQCmDacSettingObj;
        private DacSetting iqExtIBarCmDacSettingObj;
        private DacSetting iqExtQBarCmDacSettingObj;
        private DacSetting iqSpitIOffsetDacSettingObj;
        private DacSetting iqSpitQOffsetDacSettingObj;

        // External Outputs
        private AbusMeas iqIOffExtOutAbusMeasObj;
        private AbusMeas iqQOffExtOutAbusMeasObj;
        private AbusMeas iqGainExtOutAbusMeasObj;
        private DacSetting extIFineAdjDacSettingObj;
        private DacSetting extQFineAdjDacSettingObj;
        private DacSetting extIQInputCalDacSettingObj;
        
        /// <summary>
        /// The iteration-helper fields likewise start as null, one per quantity being minimized.
        /// </summary>
        private MinimizeOffsetIteration iqAlcModMinimizeOffsetIterationObj;
        private MinimizeOffsetIteration iqQuadMinimizeOffsetIterationObj;
        private MinimizeOffsetIteration iqGainMinimizeOffsetIterationObj;
        private MinimizeOffsetIteration iqIOffMinimizeOffsetIterationObj;
        private MinimizeOffsetIteration iqQOffMinimizeOffsetIterationObj;
        private MinimizeOffsetIteration iqIBarOffMinimizeOffsetIterationObj;
        private MinimizeOffsetIteration iqQBarOffMinimizeOffsetIterationObj;
        private MinimizeOffsetIteration iqIOffsetMinimizeOffsetIterationObj;
        private MinimizeOffsetIteration iqQOffsetMinimizeOffsetIterationObj;
        private MinimizeOffsetIteration iqIOffExtInMinimizeOffsetIterationObj;
        private MinimizeOffsetIteration iqQOffExtInMinimizeOffsetIterationObj;       
        private MinimizeOffsetIteration iqExtICmMinimizeOffsetIterationObj;
        private MinimizeOffsetIteration iqExtQCmMinimizeOffsetIterationObj;        
        private MinimizeOffsetIteration iqExtIBarCmMinimizeOffsetIterationObj;
        private MinimizeOffsetIteration iqExtQBarCmMinimizeOffsetIterationObj;
        private MinimizeOffsetIteration iqSpitIOffsetMinimizeOffsetIterationObj;
        private MinimizeOffsetIteration iqSpitQOffsetMinimizeOffsetIterationObj;
        private MinimizeOffsetIteration dacExtIFineAdjMinimizeOffsetIterationObj;
        private MinimizeOffsetIteration dacExtQFineAdjMinimizeOffsetIterationObj;
        private MinimizeOffsetIteration iqIIBarMinimizeDiffIterationObj;
        private MinimizeOffsetIteration iqQQBarMinimizeDiffIterationObj;


        /// <summary>
        /// Also declared without an initializer, so it is null until assigned.
        /// </summary>
        private ScpiSetting iqGainFeldsparSettingObj;
        #endregion  // variables

        # region constructors
        /// <summary>
        /// Passes the container to MxgAdjustmentBase. The list fields and the mIQCalType and
        /// mRunName defaults are already set by their initializers before this empty body runs.
        /// </summary>
        public IqCal(System.ComponentModel.IContainer container) : base(container)
        {
        }

        /// <summary>
        /// Parameterless overload with the same field defaults as the container overload.
        /// </summary>
        public IqCal()
        {
        }
        #endregion


        /// <summary>
        /// Plain pass-through to mIQCalType with no validation, so any CalIqTypeEnum value,
        /// including a cast integer outside the defined members, is stored as given.
        /// </summary>
        public CalIqTypeEnum IQCalType
        {
            get
            {
                return mIQCalType;
            }
            set
            {
                mIQCalType = value;
            }
        }

        /// <summary>
        /// Category, Browsable and Description come from System.ComponentModel. A property browser
        /// shows RunName in the "File Name" group with the description text "CalIq".
        /// </summary>
        [Category("File Name")]
        [Browsable(true)]
        [Description("CalIq")]
        public string RunName
        {
            get
            {
                return mRunName;
            }
            // The setter stores any string, including null. Only the initializer on mRunName
            // supplies the empty-string default.
            set
            {
                mRunName = value;
            }
        }

        /// <summary>
        /// Initialized to an empty string, so RunName returns "" rather than null until a caller
        /// assigns something else.
        /// </summary>
        private String mRunName = @"";
    }
}
