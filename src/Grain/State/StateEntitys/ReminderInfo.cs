/*
 * Plain record of a periodic reminder: registration, last run if any, period in minutes, last
 * outcome with its error text, and a function module name.
 */
using System;

namespace Grain.State.StateEntitys
{
    public class ReminderInfo
    {
        public DateTime RegTime { get; set; }
        public DateTime? LastRunTime { get; set; }
        public double PeriodOfMinutes { get; set; }
        public bool IsRunSuccess { get; set; }
        public string ErrorInfo { get; set; }
        public string FunctionModuleName { get; set; }
    }
}
