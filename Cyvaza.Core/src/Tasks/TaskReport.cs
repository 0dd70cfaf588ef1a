/*
 * An immutable snapshot of one task at report time: the task, its TaskStatus and optional progress
 * details. Details is null for reports that carry only a status, such as the first one on
 * registration.
 */
using System;
using System.Threading.Tasks;

namespace Cyvaza.Core.Tasks
{
    public class TaskReport
    {
        public TaskReport(ITask task, TaskStatus status, TaskProgressDetails details = null)
        {
            if (task == null) throw new ArgumentNullException("task");

            Task = task;
            Status = status;
            Details = details;
        }

        public ITask Task { get; private set; }
        public TaskStatus Status { get; private set; }
        public TaskProgressDetails Details { get; private set; }
    }
}
