// Stand-in for the maker's support library: adjustable settings and the 1-D offset minimiser.
using System;
using Agilent.CalTest.Common.CommonTypes;

namespace Agilent.Apa.MfgTools.MfgUtils
{
    /// <summary>
    /// An adjustable quantity with limits and a resolution. The base class only keeps the value;
    /// subclasses write it to an instrument.
    /// </summary>
    public class Setting
    {
        public Setting(string name, double setting, double settingLowerLimit, double settingUpperLimit, double settingResolution)
        {
            SettingLowerLimit = settingLowerLimit;
            SettingUpperLimit = settingUpperLimit;
            SettingResolution = settingResolution;
            SettingValue = setting;
        }

        public double SettingLowerLimit { get; set; }

        public double SettingUpperLimit { get; set; }

        public double SettingResolution { get; set; }

        public double SettingValue { get; set; }

        /// <summary>Clamps the value to the limits, snaps it to the resolution and keeps it.</summary>
        public virtual void ApplySetting(double setting)
        {
            double value = MiscUtils.clip(setting, SettingLowerLimit, SettingUpperLimit);
            value = MiscUtils.applyResolution(value, SettingResolution);
            SettingValue = value;
        }

        public virtual double ReadSetting()
        {
            return SettingValue;
        }
    }

    /// <summary>
    /// State of one minimisation: a setting driven until a measurement reaches DesiredMeas.
    /// Constructor arguments: order is accepted and not used; accelerator is the Tolerance
    /// (largest accepted |MeasValue - DesiredMeas|); errorGoalMinPercent, when not 0, is an
    /// estimate of the setting change per unit of measurement (its sign the direction) used
    /// for the first step; iterations is NumIterations, the most setting changes per run.
    /// </summary>
    public class MinimizeOffsetIteration
    {
        private readonly Setting mSetting;
        private readonly double mInverseSlopeHint;

        public MinimizeOffsetIteration(string name, Setting setting, Meas measurement, double startSetting, double goalMeasurement,
            double order, double accelerator, double errorGoalMinPercent, int iterations)
        {
            if (setting == null)
                throw new ArgumentNullException("setting");
            IterationName = name;
            mSetting = setting;
            MeasObj = measurement;
            SettingValue = startSetting;
            DesiredMeas = goalMeasurement;
            Tolerance = System.Math.Abs(accelerator);
            mInverseSlopeHint = errorGoalMinPercent;
            NumIterations = iterations;
            MeasValue = 0.0;
            Slope = 0.0;
            MeasDelay_ms = 0;
        }

        public string IterationName { get; set; }

        public Meas MeasObj { get; set; }

        /// <summary>
        /// Setting the next run starts from, and the last one applied: the value of the setting
        /// object, which iterations built on the same object share.
        /// </summary>
        public double SettingValue
        {
            get { return mSetting.SettingValue; }
            set { mSetting.SettingValue = value; }
        }

        /// <summary>Last measured value (the raw measurement, not the error).</summary>
        public double MeasValue { get; set; }

        public double DesiredMeas { get; set; }

        public double Tolerance { get; set; }

        /// <summary>Most setting changes one minimizeOffset run may make.</summary>
        public int NumIterations { get; set; }

        /// <summary>Settling time between applying a setting and measuring.</summary>
        public int MeasDelay_ms { get; set; }

        /// <summary>Last measured slope, measurement per unit of setting; 0 when unknown.</summary>
        public double Slope { get; set; }

        public double SettingLowerLimit
        {
            get { return mSetting.SettingLowerLimit; }
            set { mSetting.SettingLowerLimit = value; }
        }

        public double SettingUpperLimit
        {
            get { return mSetting.SettingUpperLimit; }
            set { mSetting.SettingUpperLimit = value; }
        }

        public void ApplySetting(double setting)
        {
            mSetting.ApplySetting(setting);
            SettingValue = mSetting.SettingValue;
        }

        public double ReadSetting()
        {
            SettingValue = mSetting.ReadSetting();
            return SettingValue;
        }

        public double MakeMeas()
        {
            if (MeasObj == null)
                throw new InvalidOperationException("MinimizeOffsetIteration '" + IterationName + "' has no measurement.");
            MeasValue = MeasObj.MakeMeas();
            return MeasValue;
        }

        internal Setting SettingObj
        {
            get { return mSetting; }
        }

        internal double InverseSlopeHint
        {
            get { return mInverseSlopeHint; }
        }
    }

    /// <summary>Iterative solvers over MinimizeOffsetIteration objects.</summary>
    public static class IterationRoutines
    {
        /// <summary>
        /// Drives the setting until |MeasValue - DesiredMeas| &lt;= Tolerance, starting from
        /// SettingValue. Until the goal is bracketed it steps along the secant slope (the stored
        /// Slope, then the constructor's estimate, then a probe step when neither is known);
        /// once two settings give errors of opposite sign it narrows that bracket by false
        /// position (Illinois). Steps are clipped to the setting limits and snapped to its
        /// resolution. It also succeeds when the goal lies within one resolution step, with the
        /// better setting applied. On failure the best setting found is left applied.
        /// numIterations counts setting changes, numMeasurements measurements.
        /// </summary>
        public static bool minimizeOffset(MinimizeOffsetIteration iteration, out int numIterations, out int numMeasurements)
        {
            numIterations = 0;
            numMeasurements = 0;
            if (iteration == null)
                return false;

            Setting setting = iteration.SettingObj;
            double lower = System.Math.Min(setting.SettingLowerLimit, setting.SettingUpperLimit);
            double upper = System.Math.Max(setting.SettingLowerLimit, setting.SettingUpperLimit);
            double range = upper - lower;
            double resolution = setting.SettingResolution;
            if (!(resolution > 0))
                resolution = (range > 0) ? range * 1e-9 : 1e-12;
            double tolerance = System.Math.Abs(iteration.Tolerance);
            double goal = iteration.DesiredMeas;

            iteration.ApplySetting(Conform(iteration.SettingValue, lower, upper, resolution));
            double s = iteration.SettingValue;
            double err = Measure(iteration, ref numMeasurements) - goal;

            double bestS = s;
            double bestErr = err;

            double slope = iteration.Slope;
            bool slopeMeasured = false;
            if (!IsUsable(slope) && IsUsable(1.0 / iteration.InverseSlopeHint))
                slope = 1.0 / iteration.InverseSlopeHint;
            double probe = System.Math.Max(resolution, range / 64.0);

            bool bracketed = false;
            double aS = 0, aErr = 0;
            bool converged = System.Math.Abs(err) <= tolerance;

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, string.Format(
                "{0}: start setting {1:g9}, meas {2:g9}, goal {3:g9}, tolerance {4:g4}",
                iteration.IterationName, s, err + goal, goal, tolerance));

            while (!converged && numIterations < iteration.NumIterations)
            {
                double target;
                if (bracketed)
                {
                    if (System.Math.Abs(s - aS) <= resolution * 1.000001)
                    {
                        converged = true;
                        break;
                    }
                    target = Conform(s - err * (s - aS) / (err - aErr), lower, upper, resolution);
                    if (target == s || target == aS)
                        target = Conform(s + ((aS > s) ? resolution : -resolution), lower, upper, resolution);
                }
                else
                {
                    double step;
                    if (IsUsable(slope))
                    {
                        step = -err / slope;
                        if (!slopeMeasured)
                            step = MiscUtils.clip(step, -range / 4.0, range / 4.0);
                    }
                    else
                    {
                        step = (s + probe <= upper) ? probe : -probe;
                    }

                    target = Conform(s + step, lower, upper, resolution);
                    if (target == s)
                    {
                        bool blockedByLimit = (step > 0 && s >= upper) || (step < 0 && s <= lower);
                        if (slopeMeasured && blockedByLimit)
                            break;
                        if (slopeMeasured && System.Math.Abs(step) < resolution / 2.0)
                        {
                            converged = true;
                            break;
                        }
                        double nudge = ((step >= 0) != blockedByLimit) ? resolution : -resolution;
                        target = Conform(s + nudge, lower, upper, resolution);
                        if (target == s)
                            break;
                    }
                }

                iteration.ApplySetting(target);
                numIterations++;
                double sNew = iteration.SettingValue;
                double errNew = Measure(iteration, ref numMeasurements) - goal;

                double ds = sNew - s;
                double de = errNew - err;
                if (ds != 0 && de != 0 && IsUsable(de / ds))
                {
                    slope = de / ds;
                    slopeMeasured = true;
                }
                else if (de == 0 && !slopeMeasured)
                {
                    slope = 0;
                    probe = System.Math.Min(probe * 2.0, System.Math.Max(range, resolution));
                }

                if (bracketed)
                {
                    if ((errNew < 0) != (err < 0))
                    {
                        aS = s;
                        aErr = err;
                    }
                    else
                    {
                        aErr /= 2.0;
                    }
                }
                else if (errNew != 0 && err != 0 && (errNew < 0) != (err < 0))
                {
                    bracketed = true;
                    aS = s;
                    aErr = err;
                }

                s = sNew;
                err = errNew;
                if (System.Math.Abs(err) < System.Math.Abs(bestErr))
                {
                    bestErr = err;
                    bestS = s;
                }
                converged = System.Math.Abs(err) <= tolerance;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, string.Format(
                    "{0}: iteration {1}, setting {2:g9}, meas {3:g9}, error {4:g6}, slope {5:g6}",
                    iteration.IterationName, numIterations, s, err + goal, err, slope));
            }

            if (slopeMeasured)
                iteration.Slope = slope;

            // Leave the best setting seen applied (the better end of a one-step bracket, or the
            // closest point of a failed run).
            if (s != bestS && System.Math.Abs(bestErr) < System.Math.Abs(err))
            {
                iteration.ApplySetting(bestS);
                iteration.MeasValue = bestErr + goal;
            }

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, string.Format(
                "{0}: {1} after {2} iterations, setting {3:g9}, meas {4:g9} (goal {5:g9})",
                iteration.IterationName, converged ? "converged" : "did not converge", numIterations,
                iteration.SettingValue, iteration.MeasValue, goal));
            return converged;
        }

        // Waits the measurement delay, measures and counts the measurement.
        private static double Measure(MinimizeOffsetIteration iteration, ref int numMeasurements)
        {
            if (iteration.MeasDelay_ms > 0)
                MiscUtils.sleep(iteration.MeasDelay_ms);
            numMeasurements++;
            return iteration.MakeMeas();
        }

        private static double Conform(double value, double lower, double upper, double resolution)
        {
            value = MiscUtils.clip(value, lower, upper);
            value = MiscUtils.applyResolution(value, resolution);
            if (value > upper)
                value -= resolution;
            if (value < lower)
                value += resolution;
            return value;
        }

        private static bool IsUsable(double value)
        {
            return value != 0 && !double.IsNaN(value) && !double.IsInfinity(value);
        }
    }
}
