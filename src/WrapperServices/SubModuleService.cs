/*
 * Extends the common submodule service: a name the base cannot resolve gets a driver built here
 * over the device's IDirectIO port. The driver class is chosen by the requested type, and the new
 * driver is cached in mDriverDictionary. For power sensors, the input channel is then set from a
 * "<name> Channel" configuration flag, from a fixed list of operation numbers, or from the DUT's
 * own reply.
 */
using System;
using System.Reflection;
using Agilent.CalTest.Common.BaseTypes;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.MeasurementDrivers;
using Agilent.Etms.MeasurementDrivers;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.Drivers.Interfaces;

namespace Agilent.CalTest.Modules.MxgCalibration.WrapperServices
{
    [System.ComponentModel.DesignerCategory("Code")]
    public class SubModuleService : Agilent.CalTest.Common.Services.SubModuleService
    {
        public SubModuleService(IEquipmentService eqService) : base(eqService) { }
        /// <summary>
        /// Asks the base first without throwing and builds a driver only when that gives null. If
        /// nothing is found and throwException is set, it throws the last caught exception or a
        /// generic not-found one.
        /// </summary>
        public override object GetSubmodule(object requestor, string moduleName,
            Type type, bool throwException)
        {
            object driver;
            driver = base.GetSubmodule(requestor, moduleName, false);
            IDirectIO directIOPort;
            Exception newException = new Exception(string.Format("SubModuleService could not find a match for {0} of type {1}", moduleName, type.Name));
            if (driver == null)
            {
                try
                {
                    // This holds when type is IMxgAdjustment, one of its base interfaces, or
                    // object, so a request for object also takes this branch.
                    if (type.IsAssignableFrom(typeof(IMxgAdjustment)))
                    {
                        if (driver == null)
                        {
                            directIOPort = (IDirectIO)mEquipmentService.GetDevice(moduleName, typeof(IDirectIO));
                            if (directIOPort != null)
                            {
                                driver = new RpcDrivers.RpcMxgAdjustmentDriver(directIOPort);
                            }
                        }
                    }
                    else //Non-specific route (Recursion doesn't work.)
                    {
                        // The port is fetched before the type is examined; if none of the three
                        // types match, driver stays null.
                        directIOPort = (IDirectIO)mEquipmentService.GetDevice(moduleName, typeof(IDirectIO));
                        if (type.IsAssignableFrom(typeof(IPowerSensor))) { driver = new PowerSensorWithEPM(directIOPort); }
                        else if (type.IsAssignableFrom(typeof(IPowerMeter))) { driver = new Agilent.Etms.MeasurementDrivers.SS.PowerMeterDriver(directIOPort); }
                        else if (type.IsAssignableFrom(typeof(ISpectrumAnalyzer))) { driver = new XsaSpectrumAnalyzer(directIOPort); }
                    }
                    // If the name is already a key, Add throws ArgumentException; the catch keeps
                    // it, but because driver is set, the new driver is still returned.
                    if (driver != null) mDriverDictionary.Add(moduleName, driver);

                    
                }
                catch (Exception ex)
                {
                    newException = ex;
                }
                

            }

            // Channel setup runs for every power-sensor request, including drivers the base
            // returned, and casts the driver to PowerSensorWithEPM.
            if (driver != null && type.IsAssignableFrom(typeof(IPowerSensor)))
            {
                if (this.ConfigurationService != null && this.ConfigurationService.GetFlag(moduleName + " Channel") != null)
                {
                    // The flag is matched case-insensitively: B or 2 selects input B and any other
                    // value selects input A, e.g. "LF Channel" set to "b" gives InputB. Without a
                    // flag, operations 302, 304, 306 and 308 use input B.
                    switch (this.ConfigurationService.GetFlag(moduleName + " Channel").ToUpper())
                    {
                        case "B":
                        case "2":
                            ((PowerSensorWithEPM)driver).Channel = PwrMtrChannel.InputB;
                            break;
                        default:
                            ((PowerSensorWithEPM)driver).Channel = PwrMtrChannel.InputA;
                            break;
                    }
                }
                else if (((TmrMeasurementModule)requestor).OperationNumber == 308 ||
                    ((TmrMeasurementModule)requestor).OperationNumber == 304 ||
                    ((TmrMeasurementModule)requestor).OperationNumber == 306 ||
                    ((TmrMeasurementModule)requestor).OperationNumber == 302)
                {
                    ((PowerSensorWithEPM)driver).Channel = PwrMtrChannel.InputB;
                }
                else
                {
                    // Otherwise the DUT is asked with CORR:PMET:CHAN?, and a reply equal to B in
                    // any case selects input B.
                    string s = "";
                    // requestor has already been cast to TmrMeasurementModule in the check above,
                    // so other requestor types throw there before reaching this lookup.
                    IMxgAdjustment dut = (IMxgAdjustment)base.GetSubmodule(requestor, "DUT", typeof(IMxgAdjustment));
                    dut.WriteDevice("CORR:PMET:CHAN?");
                    s = dut.ReadDevice();
                    if (s.ToUpper() == "B") { ((PowerSensorWithEPM)driver).Channel = PwrMtrChannel.InputB; }
                    else { ((PowerSensorWithEPM)driver).Channel = PwrMtrChannel.InputA; }
                }
            }
            // A generic exception naming moduleName and type is built up front so this line can
            // throw it when no other exception was caught.
            if (driver == null && throwException) throw newException;
            return driver;
        }
    }
}
