/*
 * Reports the identity and options of the single instrument registered as "DUT". The constructor
 * finds that device through the module's equipment service and, if found, reads the model number
 * and firmware revision once over RPC, caching them for the getters. DevicePresent reflects only
 * whether that lookup succeeded, while OptionPresent queries the instrument on each call.
 */
using System.ComponentModel;
using System.Text;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.Drivers.Interfaces;
using RpcDrivers;

namespace Agilent.CalTest.Modules.MxgCalibration
{
    [DesignerCategory("Code")]
    public class DUTInfoService : CalTestService, IDUTInfoService
    {
        // Instrument devices
        private RpcDirectIO mDirectIO = null;
        private string mModelNumber = "";
        private string mFwRevision = "";
        private string mSerialNumber = "";

        public DUTInfoService(CalTestModule loadedModule)
        {
            IEquipmentService equipmentService = (IEquipmentService)loadedModule.GetService(typeof(IEquipmentService));
            mDirectIO = (RpcDirectIO)equipmentService.GetDevice("DUT", typeof(IDirectIO));

            // Query instrument for model and firmware version
            if (mDirectIO != null)
            {
                // One buffer serves both queries; each decode reads only the count bytes the RPC
                // reports, so leftover bytes from the first reply are not read.
                byte[] buffer = new byte[4096];
                int count;

                mDirectIO.TestSupportRpc.GetModelNumber(buffer.Length, buffer, out count);
                mModelNumber = Encoding.UTF8.GetString(buffer, 0, count);

                mDirectIO.TestSupportRpc.GetFwRevision(buffer.Length, buffer, out count);
                mFwRevision = Encoding.UTF8.GetString(buffer, 0, count);
            }
        }

        public bool DevicePresent(string deviceName)
        {
            // The device name is ignored: any name counts as present whenever the DUT lookup
            // succeeded.
            if (mDirectIO == null)
                return false;
            else
                return true; // Single instrument device
        }

        public bool OptionPresent(string optionString)
        {
            // The option is sent as UTF-8 bytes with their byte length, which can exceed the
            // character count for non-ASCII text.
            byte[] optionName = Encoding.UTF8.GetBytes(optionString);
            bool isOptionPresent;

            mDirectIO.TestSupportRpc.IsOptionPresent(optionName, optionName.Length, out isOptionPresent);
            return isOptionPresent;
        }

        public string ModelNumber
        {
            get { return mModelNumber; }
        }

        public string FWRevision
        {
            get { return mFwRevision; }
        }

        public string SerialNumber
        {
            get { return mSerialNumber; }
        }
    }
}
