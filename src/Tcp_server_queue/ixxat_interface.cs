/*
 * Describes the CAN interfaces of the IXXAT VCI library. Each entry pairs a VCI device with the
 * CAN controller number to use and with flags for whether it is enabled or in error. The class
 * keeps one working entry and a list for all entries; both are empty after construction.
 */
using System.Collections.Generic;
using System.ServiceProcess;
using Ixxat.Vci3;
using Ixxat.Vci3.Bal;

namespace Tcp_server_queue
{
    public class ixxat_interface
    {
        public interface_available ixxat_interfaces;
        public List<interface_available> list_ixxat_interfaces;

        public ixxat_interface() 
        {
            ixxat_interfaces = new interface_available();
            list_ixxat_interfaces = new List<interface_available>();
        }
        public struct interface_available
        {
            public int interface_number;
            public IVciDevice device_avalaible;
            public uint can_number; // CAN controller number to be used
            public bool enable_interface;
            public bool error_interface;

            /// <summary>
            /// Fills every field from the arguments; a default-constructed value instead has a null
            /// device, numbers set to 0 and both flags false.
            /// </summary>
            public interface_available( int interface_number, IVciDevice device, uint can_number, bool enable, bool error)
            {
                this.interface_number = interface_number;
                device_avalaible = device;
                this.can_number = can_number;
                enable_interface = enable;
                error_interface = error;
            }
        }
    }
}
