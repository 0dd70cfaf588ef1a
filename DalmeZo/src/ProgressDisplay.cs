using System;
using Microsoft.Deployment.WindowsInstaller;

namespace DalmeZo
{
    public enum ProgressExecutionState
    {
        Executing = 0,
        Preparing = 1
    }

    public enum ProgressBarDirection
    {
        LeftToRight = 0,
        RightToLeft = 1
    }

    public static class ProgressDisplay
    {
        /// <summary>
        /// Adds increment ticks to the current action's bar; record field 1 = 2 selects an
        /// increment message.
        /// </summary>
        public static void IncrementBy(int increment, Func<InstallMessage, Record, MessageResult> message)
        {
            //This function sends an INSTALLMESSAGE_PROGRESS message to the user interface handler installed by the InstallUISequence to increment the progress bar.
            //See https://msdn.microsoft.com/en-us/library/windows/desktop/aa370354(v=vs.85).aspx
            //also see above link for an example we will use to incement progress of the progress bar

            using (var record = new Record(4))
            {
                // Field 1 = 2 means progress increment; fields 3 and 4 are unused for this message
                // type.
                record[1] = 2;
                record[2] = increment;
                record[3] = 0;
                record[4] = 0;
                message(InstallMessage.Progress, record);
            }
        }

        /// <summary>
        /// Field 1 = 0 resets the bar and sets its total range to maxTicks for the action.
        /// </summary>
        public static void SetTotalExpectedTicks(int maxTicks, ProgressBarDirection direction,
            ProgressExecutionState execState, Func<InstallMessage, Record, MessageResult> message)
        {
            //This function sends an INSTALLMESSAGE_PROGRESS message to the user interface handler installed by the InstallUISequence
            //to set statistics about the upcoming action.
            //note that this only sets the ranges, as in how many total ticks to set this progress by, i'd recommend setting this to 100
            //then to increment progress, use the IncrementBy call above :)
            using (var record = new Record(4))
            {
                record[1] = 0;
                record[2] = maxTicks;
                // The enum values 0 and 1 match the direction and state codes the installer
                // expects in fields 3 and 4.
                record[3] = (int) direction;
                record[4] = (int) execState;
                message(InstallMessage.Progress, record);
            }
        }

        /// <summary>
        /// Field 3 is a template where [1] is filled from later action data.
        /// </summary>
        public static void StartActionProgress(string actionName, string actionDescription, string descriptionFormat,
            Func<InstallMessage, Record, MessageResult> message)
        {
            //This function sends an INSTALLMESSAGE_ACTIONSTART message to the uier interface handler installed by the InstallUISequence
            //to gather statistics about the upcoming action and show an action start progress message in the log (if it exists).
            //also see the first link in SetTotalExpectedTicks for more information
            using (var record = new Record(3))
            {
                record[1] = actionName;
                record[2] = actionDescription;
                record[3] = descriptionFormat;
                message(InstallMessage.ActionStart, record);
            }
        }
    }
}
