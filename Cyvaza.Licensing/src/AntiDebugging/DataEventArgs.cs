/*
 * Event payload carrying a byte array that handlers can read or replace, plus a Handled flag,
 * starting false, that handlers set to mark the data as dealt with.
 */
using System;

namespace AntiDebugging
{
    public class DataEventArgs : EventArgs
    {
        internal byte[] data;
        internal bool handled = false;

        public DataEventArgs()
        {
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
