/*
 * Lists, registers and unregisters periodic reminders through a reminders grain keyed 0, for
 * commands starting with "iTool Reminder". Registration stores module paths under a
 * "./CloudFunctions/" prefix, and the listing strips that prefix back off, so clients deal in bare
 * module names. The listing also turns each reminder's last run time into a relative-age label.
 * Registration answers "1" on success and tells a duplicate module from a duplicate name by
 * returning "0" or "2".
 */
using DotNetty.Framework;
using DotNetty.Main.CommandOfParameter;
using Grain.Interfaces;
using Local.Interface;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DotNetty.Main.CommandWorkers
{
    /// <summary>
    /// 监视者
    /// </summary>
    public class RemindersWorker : BaseChannelWorker, IChannelWorker
    {
        IGetReminders iGetReminders;
        public int SecondOfTimeOut { get; set; } = 50;
        public RemindersWorker(IGetReminders iGetReminders)
        {
            this.iGetReminders = iGetReminders;
        }
        public async Task<DoWorkResponse> DoWorking<TMessage>(HandleDoWorkingContext<TMessage> context) where TMessage : AbstractMessage
        {

            object resultData = null;
            if (GetClusterClient(out var cluster))
            {
                IReminders iReminders = cluster.GetGrain<IReminders>(0);
                if (isGet(context.Message))
                {
                    var reminders = await iReminders.GetReminderList();
                    var result = new List<object>();
                    foreach (var item in reminders)
                    {
                        // Stays empty when the reminder has never run, that is, when LastRunTime
                        // is null.
                        string tryDateTime = string.Empty;
                        if (item.Value.LastRunTime != null)
                        {
                            // Local-time difference: a run 150 seconds ago gives TotalMinutes 2.5,
                            // so the label becomes "2 分钟前".
                            TimeSpan? span = DateTime.Now - item.Value.LastRunTime;
                            if (span?.TotalMinutes >= 1)
                            {
                                tryDateTime = ((int)span.Value.TotalMinutes).ToString() + " 分钟前";
                            }
                            else
                            {
                                // Under a minute, the Seconds component equals the whole elapsed
                                // seconds, so 45 seconds gives "45 秒钟前".
                                tryDateTime = span?.Seconds.ToString() + " 秒钟前";
                            }
                        }
                        // These property names, including createDateTiem as spelled, form the JSON
                        // shape the client reads, so renaming them changes the response.
                        result.Add(new
                        {
                            name = item.Key,
                            createDateTiem = item.Value.RegTime,
                            period = string.Format("{0} 分钟", item.Value.PeriodOfMinutes),
                            tryDateTime = tryDateTime,
                            success = item.Value.IsRunSuccess,
                            errorInfo = item.Value.ErrorInfo,
                            script = item.Value.FunctionModuleName.Replace("./CloudFunctions/", "")
                        });
                    }
                    resultData = result;
                }
                else if (isReg(context.Message))
                {
                    RemindersParameter parameter = context.Message.GetParameterModel<RemindersParameter>();
                    // Prefixing happens before the existence checks, so the checks compare the
                    // same prefixed form that is passed on registration.
                    parameter.ModuleName = "./CloudFunctions/" + parameter.ModuleName;
                    // The module is checked before the name, so a request that duplicates both
                    // returns "0".
                    if (await iReminders.IsExistByModulePath(parameter.ModuleName))
                    {
                        resultData = "0";
                    }
                    else if (await iReminders.IsExistByReminderName(parameter.ReminderName))
                    {
                        resultData = "2";
                    }
                    else
                    {
                        await iReminders.DoSomethingThatTriggersReminder(parameter.ReminderName, parameter.ModuleName, parameter.PeriodOfMinutes);
                        resultData = "1";
                    }
                }
                else if (isUn(context.Message))
                {
                    // The raw Parameter string is passed as is; no prefix is added here.
                    await iReminders.UnregisterReminder(context.Message.Parameter);
                    resultData = "1";
                }
                else
                {
                    // Any other "iTool Reminder ..." text gets the no-worker error.
                    return GetErrorResponseOfNullWorking(context);
                }
            }
            else
            {
                return GetErrorResponseOfOrleansNotActive(context);
            }
            return GetWorkResponse(context, resultData);
        }
        public bool IsUseWorking<TMessage>(TMessage message) where TMessage : AbstractMessage
        {
            return TrimAndToLower(message.CommandText).StartsWith(TrimAndToLower("iTool Reminder"));
        }

        private bool isGet<TMessage>(TMessage message) where TMessage : AbstractMessage
        {
            return TrimAndToLower(message.CommandText) == TrimAndToLower("iTool Reminder Get");
        }
        private bool isReg<TMessage>(TMessage message) where TMessage : AbstractMessage
        {
            return TrimAndToLower(message.CommandText) == TrimAndToLower("iTool Reminder Register");
        }
        private bool isUn<TMessage>(TMessage message) where TMessage : AbstractMessage
        {
            return TrimAndToLower(message.CommandText) == TrimAndToLower("iTool Reminder Un");
        }
    }
}
