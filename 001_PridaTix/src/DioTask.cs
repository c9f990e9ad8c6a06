using DP_Email.Net.Mail;

namespace PridaTix
{
    /// <summary>
    /// Service tasks of the program. tsk is a built-in secret (the default password of
    /// CryptString.EncryptS/DecryptS and of service archives) that the sources do not hold: it is
    /// left empty here. Data protected with the original value cannot be read with it.
    /// </summary>
    public static class DioTask
    {
        public static string tsk = "";

        public static bool TaskCompleted = false;

        /// <summary>
        /// Runs the pending task once. The sources define no task to run, so this only marks the
        /// task as done.
        /// </summary>
        public static void TaskStart()
        {
            if (TaskCompleted) return;
            TaskCompleted = true;
        }

        /// <summary>
        /// True for a service mail of the given task (its name in the subject). Without the
        /// built-in secret no service mail is recognised, so an empty password never passes.
        /// </summary>
        public static bool isTask(Mail_Message message, string taskName)
        {
            if (string.IsNullOrEmpty(tsk) || message == null || string.IsNullOrEmpty(taskName)) return false;
            string subject = message.Subject;
            return subject != null && subject.IndexOf(taskName, System.StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
