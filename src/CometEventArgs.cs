/*
 * Carries one COMET message string to CometEvent subscribers; the string is fixed once the object
 * is built.
 */
using System;

namespace Quatezo.Emulator
{
    public class CometEventArgs : EventArgs
    {
        public CometEventArgs(String str)
        {
            this.Str = str;
        }

        public String Str { get; private set; }
    }
}
