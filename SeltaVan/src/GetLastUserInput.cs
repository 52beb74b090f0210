/**
 * Class to return system idle time.
 * 
 * 1. Using [WinForms] Environment.TickCount to return tick count milliseconds since last reboot.
 *    (but that method overflows every 49.7 days)
 * 2. Using [native] GetTickCount64 to return tick count milliseconds since last reboot.
 *    (preferred. however GetTickCount64 is only supported on Windows Vista/Server 2008 or later.)
 * 3. Use the last user input to determine how long the user is inactive which indicates how long the system is idle.
 *    (however, it makes use of older GetLastInputTicks function, and it cant detect the user input when the
 *    application is elevated using User Account Control(UAC).)
 */
using System;
using System.Runtime.InteropServices;

namespace SeltaVan
{
    public class GetLastUserInput
    {
        // method #3 (see top)
        public static uint GetIdleTime()
        {
            LASTINPUTINFO lastInput = new LASTINPUTINFO();
            // cbSize must be set before the call, or GetLastInputInfo fails and dwTime stays 0.
            lastInput.cbSize = (uint)Marshal.SizeOf(lastInput);
            NativeMethods.GetLastInputInfo(ref lastInput);
            // The uint subtraction wraps, so the result stays right across the 49.7-day TickCount
            // rollover. For example, a now of 5000 and a last input of 2000 gives 3 seconds.
            return ((uint)Environment.TickCount - lastInput.dwTime) / 1000;
        }
    }
}
