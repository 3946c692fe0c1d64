/*
 * Fills two public lists, one with printer names behind a fixed first entry and one with serial
 * port names, each with a flag set once the list reaches its expected count. It also adds or
 * removes a value under the current user's Windows Run key that points at the running executable.
 * The list methods append without clearing, so a second call on the same instance repeats every
 * entry.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO.Ports;
using System.Linq;
using System.Windows.Forms;

namespace SelriRex
{
    class Auxiliares
    {
        public bool impressorasLoaded = false;
        public List<string> impressoras = new List<string>();
        public bool portsLoaded = false;
        public List<string> ports = new List<string>();
 
        /// <summary>
        /// Adds a fixed first entry before the installed printers, so the list always holds one
        /// more item than InstalledPrinters; the flag is set once the last printer is added.
        /// </summary>
        public void GetImpressoras() {
            impressoras.Add("Compartilhamento de arquivos");
            foreach (String printer in PrinterSettings.InstalledPrinters)
            {
                impressoras.Add(printer);
                if (impressoras.Count == PrinterSettings.InstalledPrinters.Count + 1)
                {
                    impressorasLoaded = true;
                }
            }
        }
        /// <summary>
        /// With no ports the loop never runs and portsLoaded stays false; otherwise the count is
        /// compared with the length of a second GetPortNames call.
        /// </summary>
        public void GetPorts() {
            string[] all_ports = SerialPort.GetPortNames();
            foreach (string port in all_ports)
            {
                ports.Add(port);
                if (ports.Count == SerialPort.GetPortNames().Length)
                {
                    portsLoaded = true;
                }
            }
        }

        public void AddApplicationToStartup() {
            // Windows starts each value under this key when the user logs on. Quoting the path
            // keeps a path with spaces as a single command.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey
                ("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true))
            {
                key.SetValue("ImpEtiqPeltaVan", "\"" + Application.ExecutablePath + "\"");

            }
        }

        public void RemoveApplicationFromStartup()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey
                ("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true))
            {
                // Passing false makes the delete a no-op when the value is absent.
                key.DeleteValue("ImpEtiqPeltaVan", false);
            }
        }


    }
}
