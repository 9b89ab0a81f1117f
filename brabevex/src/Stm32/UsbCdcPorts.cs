/*
 * Finds serial port names for USB devices with a given vendor and product id on Windows. Device
 * instances are looked up in the registry, their FriendlyName values are read, and the COM port
 * name is cut out of each. The result is then filtered against the ports SerialPort currently
 * reports. Each method builds on the previous one, and each returns an empty list rather than null
 * when nothing matches.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using Microsoft.Win32;

namespace brabevex
{
    namespace Stm32
    {
        /// <summary>
        /// Utility class to discover USB CDC ports.
        /// </summary>
        class UsbCdcPorts
        {
            public static List<String> GetFriendlyNameOfInstalledUsbCdcPorts(uint usb_vid, uint usb_pid)
            {
                var ports = new List<String>();

                // Ids are formatted as four uppercase hex digits, so a vendor id of 0x1A becomes
                // "VID_001A".
                string key_name = String.Format("SYSTEM\\CurrentControlSet\\Enum\\USB\\VID_{0:X4}&PID_{1:X4}", usb_vid, usb_pid);
                // A missing key leaves the list empty; each subkey below it is one device
                // instance.
                RegistryKey key = Registry.LocalMachine.OpenSubKey(key_name);
                if (key != null)
                {
                    foreach (String child_name in key.GetSubKeyNames())
                    {
                        RegistryKey child_key = key.OpenSubKey(child_name);
                        if (child_key != null)
                        {
                            String friendly_name = child_key.GetValue("FriendlyName", "") as String;

                            // Instances without a FriendlyName, or with an empty one, are skipped.
                            if (!String.IsNullOrEmpty(friendly_name))
                                ports.Add(friendly_name);

                            child_key.Close();
                        }
                    }

                    key.Close();
                }

                return ports;
            }

            public static List<String> GetNameOfInstalledUsbCdcPorts(uint usb_vid, uint usb_pid)
            {
                var ports = new List<String>();

                foreach (String friendly_name in UsbCdcPorts.GetFriendlyNameOfInstalledUsbCdcPorts(usb_vid, usb_pid))
                {
                    //Get port name from friendly name: "<Type> (COMx)"
                    int start = friendly_name.IndexOf("COM");
                    if (start != -1)
                    {
                        int end = friendly_name.IndexOf(')', start);
                        if (end != -1)
                        {
                            // Takes the text from "COM" up to but not including ")", so "USB
                            // Serial Device (COM12)" gives "COM12". Names lacking either part are
                            // skipped.
                            String port_name = friendly_name.Substring(start, end - start);
                            ports.Add(port_name);
                        }
                    }
                }

                return ports;
            }

            public static List<String> GetNameOfAvailableUsbCdcPorts(uint usb_vid, uint usb_pid)
            {
                var ports = new List<String>();

                String[] available_ports = SerialPort.GetPortNames();

                var installed_ports = UsbCdcPorts.GetNameOfInstalledUsbCdcPorts(usb_vid, usb_pid);
                foreach (String installed_port in installed_ports)
                {
                    foreach (String available_port in available_ports)
                    {
                        // Exact, case-sensitive match. The break ends the inner search once a
                        // match is found, and the result keeps the order of the installed list.
                        if (available_port == installed_port)
                        {
                            ports.Add(installed_port);
                            break;
                        }
                    }
                }

                return ports;
            }
        }
    }
}
