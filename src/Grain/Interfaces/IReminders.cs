/*
 * Declares an integer-keyed grain through which callers list reminders by name, check whether a
 * name or module path is taken, and register or drop a reminder.
 */
using Grain.State.StateEntitys;
using Orleans;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Grain.Interfaces
{
    /// <summary>
    /// Named reminders that run a cloud function module every period.
    /// </summary>
    public interface IReminders : IGrainWithIntegerKey
    {
        Task<Dictionary<string, ReminderInfo>> GetReminderList();
        Task<bool> IsExistByModulePath(string modulePath);
        Task<bool> IsExistByReminderName(string reminderName);
        /// <summary>
        /// The period is a double in minutes, so a fraction of a minute can be passed.
        /// </summary>
        Task DoSomethingThatTriggersReminder(string reminderName, string modulePath, double periodOfMinutes);
        Task UnregisterReminder(string reminderName);
    }
}
