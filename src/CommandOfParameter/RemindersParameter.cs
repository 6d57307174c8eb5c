/*
 * Reminder name, module name and period in minutes, read by RemindersWorker when it registers a
 * reminder.
 */
namespace DotNetty.Main.CommandOfParameter
{
    public class RemindersParameter
    {
        public string ReminderName { get; set; }
        public string ModuleName { get; set; }
        public double PeriodOfMinutes { get; set; }
    }
}
