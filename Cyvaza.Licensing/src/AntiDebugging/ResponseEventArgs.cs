/*
 * Event payload built around a byte array supplied by assembly code; handlers may read or replace
 * Data and set Handled, which starts false.
 */
using System;

namespace AntiDebugging
{
    public class ResponseEventArgs : EventArgs
    {
        internal byte[] data;
        internal bool handled = false;

        internal ResponseEventArgs(byte[] data)
        {
            this.data = data;
        }

        public byte[] Data
        {
            get
            {
                return data;
            }

            set
            {
                data = value;
            }
        }

        public bool Handled
        {
            get
            {
                return handled;
            }

            set
            {
                handled = value;
            }
        }
    }
}
