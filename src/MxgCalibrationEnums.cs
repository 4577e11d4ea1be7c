/*
 * Holds the numeric identifiers that calibration and diagnostic algorithms are registered under;
 * an algorithm class names one in its CalTestAlgorithm attribute, as Linearity does with
 * CalAlcLinearity. AdjustmentGroupsEnum marks hundreds bands, and the values in the other enums
 * sit in the matching band.
 */
namespace Agilent.CalTest.Modules.MxgCalibration
{
	/// <summary>
	/// Has no access modifier, so it is internal, and being abstract it cannot be instantiated; it
	/// only scopes the nested enums.
	/// </summary>
	abstract class MxgCalibrationEnums
	{
        /// <summary>
        /// Grouping enum used to divide the MXG Caltest algorithms into MOAB or
        /// Carronade based alignments.
        /// </summary>
        public enum AdjustmentGroupsEnum : int
        {
            /// <summary>
            /// Each group value is the base of a hundreds band, for example MwAlignments 400 covers
            /// UwaveALC 422.
            /// </summary>
            MoabAlignments = 100,
            CarronadeAlignments = 200,
            MiscAlignments = 300,
            MwAlignments = 400,
            DiagRoutines = 900
        }
        
        /// <summary>
        /// MOAB Algorithms as specified by NPI
        /// </summary>
		public enum MoabAlignmentsEnum
		{
            // Reference
            CalAbus = 100,
            /// <summary>
            /// Microwave variants stay in this enum but are numbered 300 above their RF
            /// counterparts, such as CalAbus 100 and UwaveCalAbus 400, which puts them in the
            /// MwAlignments band.
            /// </summary>
            UwaveCalAbus = 400,
            CalRefVcoTankDac = 101,
            CalRefIntStd = 102,
            CalRefVcoKv = 103,

            // Synthesizer
            CalSynthOfsPretune = 110,
            CalSynthOfsAtten = 111,
            CalSynthOfsKv = 112,
            CalSynthSumPretune = 113,
            CalSynthSumAtten = 114,
            CalSynthSumKv = 115,
            CalSynthFracnKv = 116,
            CalSynthBandcross = 117,

            // Level control
            CalAlcLinearity = 120,
            UwaveLinearity = 420,

            /// <summary>
            /// UwaveMultPrelevel and UwaveHighBandAbsolutePower have no RF counterpart; the
            /// high-band entry pairs with UwaveLowBandAbsolutePower, both following
            /// CalAlcAbsolutePower 121.
            /// </summary>
            UwaveMultPrelevel = 402,
            
            CalAlcAbsolutePower = 121,
            UwaveLowBandAbsolutePower = 421,
            UwaveHighBandAbsolutePower = 425,

            CalAlc = 122,
            UwaveALC = 422,
            
            CalAttenuator = 123,
            UwaveAtten = 423,
            
            CalOpenLoop = 124,
            UwaveOpenLoop = 424,

            CalOpAmpBandPower = 125,
            CalOpAmpBandAtten = 126,

            // Analog Modulation
            CalAm = 130, 
            CalFm = 131,
            CalLfOutput = 132,
            CalExtModInputs = 133,
            CalFmUsingBesselNulls = 134,
            CalExtModInputsWithFg = 135,
            
            // Misc
            UPCCalArrayDefault = 145,
            CalArrayDefault = 146,
            Backup = 147,

            CalUPCFlatness = 150,
            CalUPCAtten = 151,
            CalUPCFlatnessNA = 152,
            UPCAlignment = 153

		}

        /// <summary>
        /// Channel A and B variants take consecutive odd and even values, and 309 is not used.
        /// </summary>
        public enum MiscAlignmentsEnum
        {
            PowerVerifyA = 301,
            PowerVerifyB =302,
            PowerSensorZeroA =303,
            PowerSensorZeroB =304,
            PowerSensorCalA =305,
            PowerSensorCalB =306,
            UserFlatnessA =307,
            UserFlatnessB =308,
            PowerDriftTest =310
        }

        

        /// <summary>
        /// Carronade specific algorithms for RF mod IQ adjustments
        /// </summary>
        public enum CarronadeAlignmentsEnum
        {
            /// <summary>
            /// Shares its name with MoabAlignmentsEnum.CalAbus but not its value (200 against 100),
            /// so uses must qualify the enum type.
            /// </summary>
            CalAbus = 200,
            CalIqPrelevel = 201,
            CalIqVblo = 202,
            CalIq = 203,
            CalIqChannelFlatness = 204,
            CalIqSkew = 205,
            CalIqFactoryRestore = 206,
            CalIqChannelFlatnessPM = 207,
            CalIqChannelFlatness2 = 210,
            CalIqChannelFlatnessCoarse = 211,
            CalIqSkew2 = 212,
            CalIqChannelFlatnessFine = 213,
            CalIqChannelFlatnessRF = 214,
            CalIqChannelFlatnessPM2 = 215,
            CalIqChannelFlatnessSA = 216,
            CalIqChannelFlatnessUserPM = 250,
            UPCChannelCorr = 251
        }

        /// <summary>
        /// Engineering Debug Routines
        /// </summary>
        public enum DiagnosticsEnum
        {
            ReferenceKvProfile = 900,
            AlcEvalUsingAbus = 901,
            AlcEvalUsingPsa = 902,
            AlcEvalUsingPm = 903,
            HardPowerUpPresetLoop = 904,
            SoftPowerUpPresetLoop = 905

        }

        
	}
}
