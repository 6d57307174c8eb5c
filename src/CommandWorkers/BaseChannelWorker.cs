/*
 * Supplies the shared helpers that command workers use to reach the Orleans cluster and to build
 * their DoWorkResponse replies. Every reply copies the incoming message's token and command text
 * so the client can pair it with its request. Each reply also records the milliseconds elapsed
 * since the message's TaskStartDateTime, which the caller must set before the worker runs.
 * Success, validation, missing-worker and cluster-down replies differ only in code, retry fields
 * and optional extras. NotifyMessageParameter is a separate data model for notification queries.
 */
using DotNetty.Framework;
using DotNetty.Main.CommandOfParameter;
using DotNetty.OrleansClient;
using Core.DataAccess.Model;
using Core.Framework;
using Grain.Interfaces;
using Local.Interface;
using Newtonsoft.Json;
using Orleans;
using Orleans.Streams;
using System;

namespace DotNetty.Main.CommandWorkers
{
    public class BaseChannelWorker
    {
        /// <summary>
        /// Resolves the connection object from the service provider on every call. cluster is only
        /// meaningful when this returns true.
        /// </summary>
        public bool GetClusterClient(out IClusterClient cluster)
        {
            var orleansConnaction = ProviderOfServices.GetService<OrleansClientConnaction>();

            return orleansConnaction.IsServiceActive(out cluster);
        }

        public DoWorkResponse GetWorkResponse<TMessage>(
            HandleDoWorkingContext<TMessage> context,
            object body)
            where TMessage : AbstractMessage
        {
            var result = new DoWorkResponse
            {
                Token = context.Message.Token,
                Command = context.Message.CommandText,
                Code = CodeResult.Success200,
                Body = body,

                TaskRunTimeOfMilliseconds = GetTimeDifference(context.Message)
            };

            return result;
        }

        /// <summary>
        /// This overload adds the connection token and a logout flag, for replies that change which
        /// channel a connection is bound to.
        /// </summary>
        public DoWorkResponse GetWorkResponse<TMessage>(
            HandleDoWorkingContext<TMessage> context,
            Guid? wsToken, bool isOutLogin,
            object body)
            where TMessage : AbstractMessage
        {
            var result = new DoWorkResponse
            {
                Token = context.Message.Token,
                Command = context.Message.CommandText,
                Code = CodeResult.Success200,
                Body = body,
                WSToken = wsToken.HasValue ? wsToken.ToString() : string.Empty,
                IsOutLogin = isOutLogin,

                TaskRunTimeOfMilliseconds = GetTimeDifference(context.Message)
            };

            return result;
        }

        public DoWorkResponse GetErrorResponseOfNullWorking<TMessage>(
            HandleDoWorkingContext<TMessage> context)
            where TMessage : AbstractMessage
        {
            var result = new DoWorkResponse
            {
                Token = context.Message.Token,
                Command = context.Message.CommandText,
                Code = CodeResult.WorkerisNull10004,
                RetryDelayedOfSecond = 0,

                TaskRunTimeOfMilliseconds = GetTimeDifference(context.Message)
            };

            return result;
        }

        public DoWorkResponse GetErrorResponseOfParameterValidationFailed<TMessage>(
            HandleDoWorkingContext<TMessage> context, string error)
            where TMessage : AbstractMessage
        {
            var result = new DoWorkResponse
            {
                Token = context.Message.Token,
                Command = context.Message.CommandText,
                Code = CodeResult.WorkerisNull10004,
                RetryDelayedOfSecond = 0,
                Info = error,

                TaskRunTimeOfMilliseconds = GetTimeDifference(context.Message)
            };

            return result;
        }

        public DoWorkResponse GetErrorResponseOfOrleansNotActive<TMessage>(
            HandleDoWorkingContext<TMessage> context)
            where TMessage : AbstractMessage
        {
            var result = new DoWorkResponse
            {
                Token = context.Message.Token,
                Command = context.Message.CommandText,
                Code = CodeResult.OrleansConnactionErrord60006,
                RetryDelayedOfSecond = 2 + context.Message.RetryCount,
                RetryCount = context.Message.RetryCount + 1,

                TaskRunTimeOfMilliseconds = GetTimeDifference(context.Message)
            };

            return result;
        }

        protected string TrimAndToLower(string value)
        {
            // Lowercases the value and removes every space, not only leading and trailing ones, so
            // "iTool Cloud Run" becomes "itoolcloudrun"; a null value throws.
            return value.ToLower().Replace(" ", "");
        }

        private double GetTimeDifference<TMessage>(TMessage message)
            where TMessage : AbstractMessage
        {
            // Both ends use local DateTime.Now, so the caller must stamp TaskStartDateTime the
            // same way, as WebSocketTaskHandler does.
            return DateTime.Now.Subtract(message.TaskStartDateTime).TotalMilliseconds;
        }
    }

    public class NotifyMessageParameter
    {
        public bool IsGroup { get; set; }

        public Pagination Pagination { get; set; }

        public string ReciveChannel { get; set; }

        /// <summary>
        /// 条件：大于该值
        /// </summary>
        public Nullable<DateTime> MinDateTime { get; set; }

        /// <summary>
        /// 条件：小于该值
        /// </summary>
        public Nullable<DateTime> MinHistoryDateTime { get; set; }
    }
}
