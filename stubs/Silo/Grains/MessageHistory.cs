// Part of the stand-in for the Orleans cluster this gateway fronts (a separate server program).
using Core.DataAccess.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Silo.Grains
{
    /// <summary>
    /// Pushed messages in the order they came, read back newest first a page at a time.
    /// </summary>
    public class MessageHistory
    {
        private readonly List<(string Partner, DateTime Time, string Text)> messages = new List<(string, DateTime, string)>();

        public void Add(string partner, DateTime time, string text) => messages.Add((partner, time, text));

        /// <summary>
        /// The messages with the partner (any partner when null) sent after minDateTime and before maxDateTime.
        /// </summary>
        public List<string> GetPage(string partner, Pagination pagination, DateTime minDateTime, DateTime maxDateTime)
        {
            pagination ??= new Pagination();
            var pageSize = pagination.PageSize > 0 ? pagination.PageSize : 20;
            var pageIndex = Math.Max(pagination.PageIndex, 1);
            minDateTime = AsLocal(minDateTime);
            maxDateTime = AsLocal(maxDateTime);

            return Enumerable.Reverse(messages)
                .Where(m => partner == null || m.Partner == partner)
                .Where(m => m.Time > minDateTime && m.Time < maxDateTime)
                .Skip((pageIndex - 1) * pageSize)
                .Take(pageSize)
                .Select(m => m.Text)
                .ToList();
        }

        private static DateTime AsLocal(DateTime time) => time.Kind == DateTimeKind.Utc ? time.ToLocalTime() : time;
    }
}
