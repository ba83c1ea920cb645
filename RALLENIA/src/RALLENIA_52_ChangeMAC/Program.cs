/*
 * Console tool with German prompts that connects to a device through RALLENIA52 at a typed address
 * and completes a MAC address from three typed hex digits. It writes an access key, the current
 * production week and the MAC into reserved holding registers, in that order. It then reads the
 * week and MAC back, calls SaveSettings, and prints the read-back values. A failed connection ends
 * the program right after its message.
 */
using System;
using RALLENIA;
using System.Net.Sockets;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.IO.Ports;
using Modbus;
using Modbus.Device;


namespace RALLENIA_52_ChangeMAC
{
    class Program
    {
        /// <summary>
        /// Holding registers outside RALLENIA52's own map; the MAC uses three consecutive registers
        /// starting at 0x0C.
        /// </summary>
        enum RALLENIA52ReservedHoldingRegister
        {
            Device_ReservedProductionWeek = 0x00A,   // Production Week
            Device_ReservedAccessKey = 0x000B,   // Access Key
            Device_ReservedMACAdress = 0x000C,   // MAC Adresse
        };
        static void Main(string[] args)
        {
            RALLENIA52 rallenia_device = new RALLENIA52();
            string ipadr = "";
            Console.Write("Bitte aktuelle IP-Addresse eingeben (Default: 192.168.0.99): " + ipadr);
            while (true)
            {
                // ReadKey echoes each key as it is typed; Enter ends the address.
                char c = Console.ReadKey().KeyChar;
                if (c == '\r')
                    break;

                // Backspace (DEL, 127, on a Linux terminal) removes the last typed character; an
                // empty input is passed on to Initialize as it is.
                if (c == 8 || c == 127)
                {
                    if (ipadr.Length > 0)
                        ipadr = ipadr.Remove(ipadr.Length - 1);
                }
                else
                    ipadr += c;                        
            }
            Console.WriteLine("");
            Console.Write("Verbinde mit " + ipadr + "...");

            // verbinden und RALLENIA initialisieren
            if (rallenia_device.Initialize(ipadr) == false)
            {
                Console.WriteLine(" fehlgeschlagen. Verbindung zu " + ipadr + " konnte nicht hergestellt werden.");
                return;
            }
            Console.WriteLine(" erfolgreich.\n"); 
            
            // MAC-Addresse einlesen
            string sMac = "70-B3-D5-E0-3";
            // Exactly three hex digits complete the prefix; a dash follows the first one, so the
            // final string has 17 characters: six two-digit octets separated by dashes.
            int digits = 0;
            Console.Write("Bitte MAC-Adresse eingeben wie auf dem Label angegeben.\n");
            Console.Write("MAC Addresse vervollständigen: " + sMac);
            while (digits < 3)
            {
                char c = Console.ReadKey().KeyChar;
                // Only digits and lowercase a–f are accepted. Any other key is erased from the
                // screen with backspace, space, backspace, and it does not count as a digit.
                if ((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))
                {                   
                    sMac += c;
                    digits++;
                    if (digits == 1)
                    {
                        sMac += "-";
                        Console.Write('-');
                    }
                }
                else
                    Console.Write("\b \b");
            }
            Console.Write("\nVollständige neue MAC Addresse: " + sMac + "\n");     

            // ChangeKey schreiben
            rallenia_device.SetHoldingRegister((ushort)RALLENIA52ReservedHoldingRegister.Device_ReservedAccessKey, 0x6E09);

            // Produktionswoche schreiben
            
            Calendar cal = DateTimeFormatInfo.CurrentInfo.Calendar;
            // Year modulo 100 goes in the high byte and the ISO-style week (FirstFourDayWeek,
            // Monday start) in the low byte: a two-digit year of 5 and week 12 give 5 * 256 + 12 =
            // 1292.
            ushort pw = (ushort)((DateTime.Today.Year % 100) * 0x100 + cal.GetWeekOfYear(DateTime.Today, CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday));
            rallenia_device.SetHoldingRegister((ushort)RALLENIA52ReservedHoldingRegister.Device_ReservedProductionWeek, pw);

            // MAC-Addresse schreiben
            rallenia_device.SetHoldingRegister((ushort)RALLENIA52ReservedHoldingRegister.Device_ReservedMACAdress, (ushort)(UInt16.Parse(sMac.Substring(0, 2), System.Globalization.NumberStyles.HexNumber) + (UInt16.Parse(sMac.Substring(3, 2), System.Globalization.NumberStyles.HexNumber) * 0x100)));
            // Each register holds two octets, the earlier one in the low byte, taken from the
            // substrings at offsets 0, 3, 6, 9, 12 and 15. For example, typing a, 1, 2 makes the
            // last two octets "3a" and "12", so the third register is 0x3A + 0x12 * 0x100 =
            // 0x123A.
            rallenia_device.SetHoldingRegister((ushort)RALLENIA52ReservedHoldingRegister.Device_ReservedMACAdress+1, (ushort)(UInt16.Parse(sMac.Substring(6, 2), System.Globalization.NumberStyles.HexNumber) + (UInt16.Parse(sMac.Substring(9, 2), System.Globalization.NumberStyles.HexNumber) * 0x100)));
            rallenia_device.SetHoldingRegister((ushort)RALLENIA52ReservedHoldingRegister.Device_ReservedMACAdress+2, (ushort)(UInt16.Parse(sMac.Substring(12, 2), System.Globalization.NumberStyles.HexNumber) + (UInt16.Parse(sMac.Substring(15, 2), System.Globalization.NumberStyles.HexNumber) * 0x100)));            
           
           // Kontrolle lesen         
            UInt16 pw_ = rallenia_device.GetHoldingRegister((ushort)RALLENIA52ReservedHoldingRegister.Device_ReservedProductionWeek);
            // The values are read back from the device, not from local variables, and this happens
            // before SaveSettings runs.
            UInt16[] mac_ = new UInt16[3];
            mac_[0] = rallenia_device.GetHoldingRegister((ushort)RALLENIA52ReservedHoldingRegister.Device_ReservedMACAdress);
            mac_[1] = rallenia_device.GetHoldingRegister((ushort)RALLENIA52ReservedHoldingRegister.Device_ReservedMACAdress + 1);
            mac_[2] = rallenia_device.GetHoldingRegister((ushort)RALLENIA52ReservedHoldingRegister.Device_ReservedMACAdress + 2);

            // Einstellung in den RALLENIA speichern
            rallenia_device.SaveSettings();

            // Splits the week register back into the year (high byte) and the week (low byte).
            Console.WriteLine("Die programmierte Produktionswoche ist : " + (pw_ /0x100).ToString() + "/" + (pw_ & 0xFF).ToString() + ".");
            // Prints the low byte of each register first, which reproduces the typed octet order
            // in uppercase hex.
            Console.WriteLine("Die programmierte MAC- Adresse ist : "  + (mac_[0] & 0xFF).ToString("X2") + "-" + (mac_[0] / 0x100).ToString("X2") + "-"
                                                                        + (mac_[1] & 0xFF).ToString("X2") + "-" + (mac_[1] / 0x100).ToString("X2") + "-"
                                                                        + (mac_[2] & 0xFF).ToString("X2") + "-" + (mac_[2] / 0x100).ToString("X2"));
            Console.WriteLine("Die neue MAC-Adresse wird nach dem nächsten Boot wirksam.\n");
            Console.WriteLine("Betätigen Sie eine Taste zum beenden.\n");
            Console.ReadKey();
        }
    }
}
