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
        /// <summary>
        /// Being a struct, copies taken from the list are independent; changing a field on a copy
        /// does not update the stored element.
        /// </summary>
        public struct interface_available
        {
            public int interface_number;
            public IVciDevice device_avalaible;
            /// <summary>
            /// Index of the CAN controller on the device that this entry uses.
            /// </summary>
            public uint can_number; // CAN controller number to be used
            public bool enable_interface;
            public bool error_interface;

            public interface_available( int num1, IVciDevice device, uint num2, bool enable, bool error)
            {
                interface_number = num1;
                device_avalaible = device;
                can_number = num2;
                enable_interface = enable;
                error_interface = error;
            }
        }
    }
}
