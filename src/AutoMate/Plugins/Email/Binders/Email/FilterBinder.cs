/*
 * Adds the message filter to the read/delete server settings and exposes it through IFilterBinder.
 * Text fields stay null when not set. The BoolFilter fields default to Undefined, and each date
 * condition has its own Has flag beside it.
 */
using System;
using AutoMate.Plugins.Email.Actions;

namespace AutoMate.Plugins.Email.Binders.Email
{
    /// <summary>
    /// Settings of a step that works on every message passing a filter.
    /// </summary>
    public class FilterBinder : EmailServerBinder, IFilterBinder
    {
        public String From { get; set; }
        public String To { get; set; }
        public String Subject { get; set; }
        public String Body { get; set; }
        public String Cc { get; set; }
        public BoolFilter HasAttachments { get; set; }
        public BoolFilter HasRead { get; set; }
        public bool HasIfNewerThan { get; set; }
        public bool HasIfOlderThan { get; set; }
        /// <summary>
        /// Both conditions start as empty objects rather than null. Reading DateTimeExpression is
        /// then safe, though the expression itself is null until set.
        /// </summary>
        public DateTimeCondition IfNewerThan { get; set; } = new DateTimeCondition();
        public DateTimeCondition IfOlderThan { get; set; } = new DateTimeCondition();
    }
}
