/*
 * Immutable snapshot of a task's progress: its state, an overall count and progress, and an
 * optional subtask name, count and progress. The constructor checks that any given progress lies
 * between 0 and ProgressCompleteValue, which is 1. Precision.CoerceZero treats values within its
 * small threshold of a bound as on it, so float error just past 0 or 1 is accepted.
 */
using System;
using MathNet.Numerics;

namespace Cyvaza.Core.Tasks
{
    public class TaskProgressDetails
    {
        /// <summary>
        /// Overall count 0, and every optional value is null.
        /// </summary>
        public TaskProgressDetails(TaskProgressState state)
            : this(state, 0d)
        {
        }

        public TaskProgressDetails(TaskProgressState state, double overallCount, double? overallProgress = null, string subtaskName = null, double? subtaskCount = null, double? subtaskProgress = null)
        {
            // A null progress skips the check entirely. Counts are never range-checked.
            if (overallProgress.HasValue)
            {
                if (Precision.CoerceZero(overallProgress.Value) < 0d || Precision.CoerceZero(overallProgress.Value - ProgressCompleteValue) > 0d)
                {
                    throw new ArgumentOutOfRangeException("overallProgress", overallProgress, string.Format("Must be between 0 and {0} inclusive.", ProgressCompleteValue));
                }
            }

            if (subtaskProgress.HasValue)
            {
                if (Precision.CoerceZero(subtaskProgress.Value) < 0d || Precision.CoerceZero(subtaskProgress.Value - ProgressCompleteValue) > 0d)
                {
                    throw new ArgumentOutOfRangeException("subtaskProgress", subtaskProgress, string.Format("Must be between 0 and {0} inclusive.", ProgressCompleteValue));
                }
            }

            State = state;
            OverallCount = overallCount;
            OverallProgress = overallProgress;
            SubtaskName = subtaskName;
            SubtaskCount = subtaskCount;
            SubtaskProgress = subtaskProgress;
        }

        public static double ProgressCompleteValue { get { return 1d; } }

        public TaskProgressState State { get; private set; }
        public double? SubtaskProgress { get; private set; }
        public double? SubtaskCount { get; private set; }
        public string SubtaskName { get; private set; }
        public double? OverallProgress { get; private set; }
        public double OverallCount { get; private set; }
    }
}
