namespace Agilent.CalTest.Modules.MxgCalibration.Properties {
    /// <summary>
    ///  A strongly-typed resource class, for looking up localized strings, etc.
    ///</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    internal class Resources {
        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }

        /// <summary>
        ///  Returns the cached ResourceManager instance used by this class.
        ///</summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Agilent.CalTest.Modules.MxgCalibration.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        /// <summary>
        ///  Overrides the current thread's CurrentUICulture property for all
        ///  resource lookups using this strongly typed resource class.
        ///</summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        internal static byte[] BbIqGainPowerBoostPower_NewC2_NewMoab {
            get {
                object obj = ResourceManager.GetObject("BbIqGainPowerBoostPower_NewC2_NewMoab", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] BbIqGainPowerBoostPower_NewC2_OldMoab {
            get {
                object obj = ResourceManager.GetObject("BbIqGainPowerBoostPower_NewC2_OldMoab", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] BbIqGainPowerBoostPower_OldC2_NewMoab {
            get {
                object obj = ResourceManager.GetObject("BbIqGainPowerBoostPower_OldC2_NewMoab", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] BbIqGainPowerBoostPower_OldC2_OldMoab {
            get {
                object obj = ResourceManager.GetObject("BbIqGainPowerBoostPower_OldC2_OldMoab", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] BbIqRmsTarget_NewC2NewMoab {
            get {
                object obj = ResourceManager.GetObject("BbIqRmsTarget_NewC2NewMoab", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] BbIqRmsTarget_NewC2OldMoab {
            get {
                object obj = ResourceManager.GetObject("BbIqRmsTarget_NewC2OldMoab", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] BbIqRmsTarget_OldC2NewMoab {
            get {
                object obj = ResourceManager.GetObject("BbIqRmsTarget_OldC2NewMoab", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] BbIqRmsTarget_OldC2OldMoab {
            get {
                object obj = ResourceManager.GetObject("BbIqRmsTarget_OldC2OldMoab", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static string CalArrayMasterList {
            get {
                return ResourceManager.GetString("CalArrayMasterList", resourceCulture);
            }
        }
        
        internal static byte[] UPC__ABS_POWER_CONFIG {
            get {
                object obj = ResourceManager.GetObject("UPC__ABS_POWER_CONFIG", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UPC__ATTEN_FLATNESS_CONFIG {
            get {
                object obj = ResourceManager.GetObject("UPC__ATTEN_FLATNESS_CONFIG", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UPC__ATTEN_STEP_BASE {
            get {
                object obj = ResourceManager.GetObject("UPC__ATTEN_STEP_BASE", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UPC__BYPAS_FLATNESS {
            get {
                object obj = ResourceManager.GetObject("UPC__BYPAS_FLATNESS", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UPC__BYPASS_RF_CHAIN_INDEX {
            get {
                object obj = ResourceManager.GetObject("UPC__BYPASS_RF_CHAIN_INDEX", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UPC__BYPASS_TEMP_COMP {
            get {
                object obj = ResourceManager.GetObject("UPC__BYPASS_TEMP_COMP", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UPC__CW_SWITCHPOINT {
            get {
                object obj = ResourceManager.GetObject("UPC__CW_SWITCHPOINT", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UPC__LO_FREQ {
            get {
                object obj = ResourceManager.GetObject("UPC__LO_FREQ", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UPC__MAX_FREQUENCY {
            get {
                object obj = ResourceManager.GetObject("UPC__MAX_FREQUENCY", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UPC__MIXER_POLARITY {
            get {
                object obj = ResourceManager.GetObject("UPC__MIXER_POLARITY", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UPC__QUIESCENT_TEMP {
            get {
                object obj = ResourceManager.GetObject("UPC__QUIESCENT_TEMP", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UPC__RF_CHAIN_INDEX {
            get {
                object obj = ResourceManager.GetObject("UPC__RF_CHAIN_INDEX", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UPC__RF_FLATNESS_CONFIG {
            get {
                object obj = ResourceManager.GetObject("UPC__RF_FLATNESS_CONFIG", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UPCA__ABS_POWER_CONFIG {
            get {
                object obj = ResourceManager.GetObject("UPCA__ABS_POWER_CONFIG", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UPCA__ATTEN_FLATNESS_CONFIG {
            get {
                object obj = ResourceManager.GetObject("UPCA__ATTEN_FLATNESS_CONFIG", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UPCA__ATTEN_STEP_BASE {
            get {
                object obj = ResourceManager.GetObject("UPCA__ATTEN_STEP_BASE", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UPCA__ATTEN_STEP_FLATNESS {
            get {
                object obj = ResourceManager.GetObject("UPCA__ATTEN_STEP_FLATNESS", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UPCA__ATTEN_STEP_LATCH {
            get {
                object obj = ResourceManager.GetObject("UPCA__ATTEN_STEP_LATCH", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UPCA__ATTEN_STEP_SELECTION {
            get {
                object obj = ResourceManager.GetObject("UPCA__ATTEN_STEP_SELECTION", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UPCA__BYPASS_FLATNESS {
            get {
                object obj = ResourceManager.GetObject("UPCA__BYPASS_FLATNESS", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UPCA__BYPASS_RF_CHAIN_INDEX {
            get {
                object obj = ResourceManager.GetObject("UPCA__BYPASS_RF_CHAIN_INDEX", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UPCA__CW_SWITCHPOINT {
            get {
                object obj = ResourceManager.GetObject("UPCA__CW_SWITCHPOINT", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UPCA__LO_FREQ {
            get {
                object obj = ResourceManager.GetObject("UPCA__LO_FREQ", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UPCA__MAX_FREQUENCY {
            get {
                object obj = ResourceManager.GetObject("UPCA__MAX_FREQUENCY", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UPCA__MAX_POWER {
            get {
                object obj = ResourceManager.GetObject("UPCA__MAX_POWER", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UPCA__MIXER_POLARITY {
            get {
                object obj = ResourceManager.GetObject("UPCA__MIXER_POLARITY", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UPCA__MXG_MAX_POWER {
            get {
                object obj = ResourceManager.GetObject("UPCA__MXG_MAX_POWER", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UPCA__POWER_OFFSET {
            get {
                object obj = ResourceManager.GetObject("UPCA__POWER_OFFSET", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UPCA__QUIESCENT_TEMP {
            get {
                object obj = ResourceManager.GetObject("UPCA__QUIESCENT_TEMP", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UPCA__RF_CHAIN_INDEX {
            get {
                object obj = ResourceManager.GetObject("UPCA__RF_CHAIN_INDEX", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UPCA__RF_FLATNESS_CONFIG {
            get {
                object obj = ResourceManager.GetObject("UPCA__RF_FLATNESS_CONFIG", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UPCB__ABS_POWER_CONFIG {
            get {
                object obj = ResourceManager.GetObject("UPCB__ABS_POWER_CONFIG", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UPCB__ATTEN_FLATNESS_CONFIG {
            get {
                object obj = ResourceManager.GetObject("UPCB__ATTEN_FLATNESS_CONFIG", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UPCB__ATTEN_STEP_BASE {
            get {
                object obj = ResourceManager.GetObject("UPCB__ATTEN_STEP_BASE", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UPCB__ATTEN_STEP_FLATNESS {
            get {
                object obj = ResourceManager.GetObject("UPCB__ATTEN_STEP_FLATNESS", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UPCB__ATTEN_STEP_FLATNESS_110 {
            get {
                object obj = ResourceManager.GetObject("UPCB__ATTEN_STEP_FLATNESS_110", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UPCB__ATTEN_STEP_LATCH {
            get {
                object obj = ResourceManager.GetObject("UPCB__ATTEN_STEP_LATCH", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UPCB__ATTEN_STEP_LATCH_110 {
            get {
                object obj = ResourceManager.GetObject("UPCB__ATTEN_STEP_LATCH_110", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UPCB__ATTEN_STEP_SELECTION {
            get {
                object obj = ResourceManager.GetObject("UPCB__ATTEN_STEP_SELECTION", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UPCB__ATTEN_STEP_SELECTION_110 {
            get {
                object obj = ResourceManager.GetObject("UPCB__ATTEN_STEP_SELECTION_110", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UPCB__ATTEN_TEMP_COMP {
            get {
                object obj = ResourceManager.GetObject("UPCB__ATTEN_TEMP_COMP", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UPCB__BYPASS_FLATNESS {
            get {
                object obj = ResourceManager.GetObject("UPCB__BYPASS_FLATNESS", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UPCB__BYPASS_RF_CHAIN_INDEX {
            get {
                object obj = ResourceManager.GetObject("UPCB__BYPASS_RF_CHAIN_INDEX", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UPCB__BYPASS_TEMP_COMP {
            get {
                object obj = ResourceManager.GetObject("UPCB__BYPASS_TEMP_COMP", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UPCB__CW_SWITCHPOINT {
            get {
                object obj = ResourceManager.GetObject("UPCB__CW_SWITCHPOINT", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UPCB__LO_FREQ {
            get {
                object obj = ResourceManager.GetObject("UPCB__LO_FREQ", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UPCB__MAX_CAL_FREQ {
            get {
                object obj = ResourceManager.GetObject("UPCB__MAX_CAL_FREQ", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UPCB__MAX_FREQUENCY {
            get {
                object obj = ResourceManager.GetObject("UPCB__MAX_FREQUENCY", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UPCB__MAX_POWER {
            get {
                object obj = ResourceManager.GetObject("UPCB__MAX_POWER", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UPCB__MIXER_POLARITY {
            get {
                object obj = ResourceManager.GetObject("UPCB__MIXER_POLARITY", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UPCB__MXG_MAX_POWER {
            get {
                object obj = ResourceManager.GetObject("UPCB__MXG_MAX_POWER", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UPCB__POWER_OFFSET {
            get {
                object obj = ResourceManager.GetObject("UPCB__POWER_OFFSET", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UPCB__QUIESCENT_TEMP {
            get {
                object obj = ResourceManager.GetObject("UPCB__QUIESCENT_TEMP", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UPCB__RF_CHAIN_INDEX {
            get {
                object obj = ResourceManager.GetObject("UPCB__RF_CHAIN_INDEX", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UPCB__RF_FLATNESS_CONFIG {
            get {
                object obj = ResourceManager.GetObject("UPCB__RF_FLATNESS_CONFIG", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UPCC__ABS_POWER_CONFIG {
            get {
                object obj = ResourceManager.GetObject("UPCC__ABS_POWER_CONFIG", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UPCC__ATTEN_FLATNESS_CONFIG {
            get {
                object obj = ResourceManager.GetObject("UPCC__ATTEN_FLATNESS_CONFIG", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UPCC__ATTEN_STEP_BASE {
            get {
                object obj = ResourceManager.GetObject("UPCC__ATTEN_STEP_BASE", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UPCC__BYPASS_RF_CHAIN_INDEX {
            get {
                object obj = ResourceManager.GetObject("UPCC__BYPASS_RF_CHAIN_INDEX", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UPCC__CW_SWITCHPOINT {
            get {
                object obj = ResourceManager.GetObject("UPCC__CW_SWITCHPOINT", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UPCC__MAX_FREQUENCY {
            get {
                object obj = ResourceManager.GetObject("UPCC__MAX_FREQUENCY", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UPCC__MIXER_POLARITY {
            get {
                object obj = ResourceManager.GetObject("UPCC__MIXER_POLARITY", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UPCC__QUIESCENT_TEMP {
            get {
                object obj = ResourceManager.GetObject("UPCC__QUIESCENT_TEMP", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UPCC__RF_FLATNESS_CONFIG {
            get {
                object obj = ResourceManager.GetObject("UPCC__RF_FLATNESS_CONFIG", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UPCC_LO_FREQ {
            get {
                object obj = ResourceManager.GetObject("UPCC_LO_FREQ", resourceCulture);
                return ((byte[])(obj));
            }
        }
    }
}
