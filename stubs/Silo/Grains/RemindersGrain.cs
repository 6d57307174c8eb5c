// Part of the stand-in for the Orleans cluster this gateway fronts (a separate server program).
using Grain.Interfaces;
using Grain.State.StateEntitys;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Silo.Grains
{
    /// <summary>
    /// Named grain timers, each running a module's default export every period and recording how the last run went.
    /// </summary>
    public class RemindersGrain : Orleans.Grain, IReminders
    {
        private readonly Dictionary<string, ReminderInfo> reminders = new Dictionary<string, ReminderInfo>();
        private readonly Dictionary<string, IDisposable> timers = new Dictionary<string, IDisposable>();

        public Task<Dictionary<string, ReminderInfo>> GetReminderList()
        {
            return Task.FromResult(new Dictionary<string, ReminderInfo>(reminders));
        }

        public Task<bool> IsExistByModulePath(string modulePath)
        {
            return Task.FromResult(reminders.Values.Any(r => r.FunctionModuleName == modulePath));
        }

        public Task<bool> IsExistByReminderName(string reminderName)
        {
            return Task.FromResult(reminderName != null && reminders.ContainsKey(reminderName));
        }

        /// <summary>
        /// Registers (or replaces) the timer; the first run is one period from now.
        /// </summary>
        public Task DoSomethingThatTriggersReminder(string reminderName, string modulePath, double periodOfMinutes)
        {
            if (string.IsNullOrWhiteSpace(reminderName))
                throw new ArgumentException("reminder name is empty");
            if (!(periodOfMinutes > 0))
                throw new ArgumentOutOfRangeException(nameof(periodOfMinutes), "the period must be more than 0 minutes");
            var prefix = CloudFunctionFolder.Root + "/";
            if (modulePath == null || !modulePath.StartsWith(prefix, StringComparison.Ordinal))
                throw new ArgumentException($"module path {modulePath} is not under {CloudFunctionFolder.Root}");
            CloudFunctionFolder.Folder(modulePath.Substring(prefix.Length));

            StopTimer(reminderName);
            reminders[reminderName] = new ReminderInfo
            {
                RegTime = DateTime.Now,
                PeriodOfMinutes = periodOfMinutes,
                FunctionModuleName = modulePath
            };
            var period = TimeSpan.FromMinutes(periodOfMinutes);
            timers[reminderName] = RegisterTimer(_ => RunAsync(reminderName), null, period, period);
            return Task.CompletedTask;
        }

        public Task UnregisterReminder(string reminderName)
        {
            if (reminderName != null)
            {
                StopTimer(reminderName);
                reminders.Remove(reminderName);
            }
            return Task.CompletedTask;
        }

        private async Task RunAsync(string reminderName)
        {
            if (!reminders.TryGetValue(reminderName, out var reminder))
                return;

            var moduleName = reminder.FunctionModuleName.Substring(CloudFunctionFolder.Root.Length + 1);
            try
            {
                await GrainFactory.GetGrain<ICloudRunningFunction>(moduleName).Invoke(null, new object[0]);
                reminder.IsRunSuccess = true;
                reminder.ErrorInfo = null;
            }
            catch (Exception e)
            {
                reminder.IsRunSuccess = false;
                reminder.ErrorInfo = e.Message;
            }
            reminder.LastRunTime = DateTime.Now;
        }

        private void StopTimer(string reminderName)
        {
            if (timers.Remove(reminderName, out var timer))
                timer.Dispose();
        }
    }
}
