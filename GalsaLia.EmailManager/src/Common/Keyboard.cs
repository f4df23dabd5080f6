/*
 * Reads a key's state through the Win32 GetKeyState call and reduces it to pressed or not pressed,
 * and IsCtrlDown applies this to both Control keys.
 */
using System.Runtime.InteropServices;
using Serilog;

namespace GalsaLia.EmailManager.Common
{
    class Keyboard
    {
        [DllImport("user32.dll")]
        private static extern short GetKeyState(VirtualKeyStates nVirtKey);
        public static bool IsKeyPressed(VirtualKeyStates testKey)
        {
            Log.Debug(" IsKeyPressed");
            bool keyPressed = false;
            short result = GetKeyState(testKey);

            // GetKeyState sets the high-order bit of the short while the key is down, which makes
            // the value negative. It sets the low bit for a toggled key, so only 0 and 1 count as
            // not pressed.
            switch (result)
            {
                case 0:
                    // Not pressed and not toggled on.
                    keyPressed = false;
                    break;

                case 1:
                    // Not pressed, but toggled on
                    keyPressed = false;
                    break;

                default:
                    // Pressed (and may be toggled on)
                    keyPressed = true;
                    break;
            }

            return keyPressed;
        }

        internal static bool IsCtrlDown()
        {
            Log.Debug(" IsCtrlDown");
            // Either Control key counts as down. The right key is queried only when the left one
            // is up.
            return IsKeyPressed(VirtualKeyStates.VK_LCONTROL) || IsKeyPressed(VirtualKeyStates.VK_RCONTROL);
        }
    }
}
