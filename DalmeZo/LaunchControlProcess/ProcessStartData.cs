using System;
using System.Diagnostics;

namespace LaunchControlProcess
{
    /// <summary>
    /// Serialisable copy of the parts of a ProcessStartInfo the launcher needs, so it can be handed
    /// across to the launcher's process.
    /// </summary>
    [Serializable]
    public class ProcessStartData
    {
        public ProcessStartData(ProcessStartInfo startInfo)
        {
            if (startInfo == null)
            {
                throw new ArgumentNullException(nameof(startInfo));
            }
            FileName = startInfo.FileName;
            Arguments = startInfo.Arguments;
        }

        public string FileName { get; private set; }

        public string Arguments { get; private set; }

        public ProcessStartInfo ToStartInfo()
        {
            return new ProcessStartInfo(FileName, Arguments) { UseShellExecute = false };
        }
    }
}
