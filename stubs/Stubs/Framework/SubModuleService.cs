// Stand-in for the host framework's sub-module service: resolves the instrument a measurement
// names to a driver, from the drivers it already holds.
using System;
using System.Collections.Generic;
using Agilent.CalTest.ModuleCommon;

namespace Agilent.CalTest.Common.Services
{
    public class SubModuleService : IDisposable
    {
        protected IEquipmentService mEquipmentService;
        protected Dictionary<string, object> mDriverDictionary = new Dictionary<string, object>();

        public SubModuleService(IEquipmentService eqService)
        {
            mEquipmentService = eqService;
        }

        /// <summary>The station configuration, as the equipment service's host provides it.</summary>
        public IConfigurationService ConfigurationService
        {
            get
            {
                IServiceProvider host = mEquipmentService as IServiceProvider;
                return host == null ? null : (IConfigurationService)host.GetService(typeof(IConfigurationService));
            }
        }

        public object GetSubmodule(object requestor, string moduleName, Type type)
        {
            return GetSubmodule(requestor, moduleName, type, true);
        }

        public object GetSubmodule(object requestor, string moduleName, bool throwException)
        {
            object driver;
            if (!mDriverDictionary.TryGetValue(moduleName, out driver) && throwException)
                throw new Exception("No sub-module named " + moduleName);
            return driver;
        }

        public virtual object GetSubmodule(object requestor, string moduleName, Type type, bool throwException)
        {
            object driver = GetSubmodule(requestor, moduleName, throwException);
            if (driver != null && !type.IsInstanceOfType(driver))
            {
                if (throwException)
                    throw new Exception(string.Format("Sub-module {0} is not a {1}", moduleName, type.Name));
                driver = null;
            }
            return driver;
        }

        public void Dispose()
        {
            mDriverDictionary.Clear();
        }
    }
}
