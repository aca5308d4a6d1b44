/*
 * Gives a read-only view of the filter fields, which FilterBinder implements. Code that only
 * applies the filter can read these settings without being able to change them.
 */
using System;
using AutoMate.Plugins.Email.Actions;

namespace AutoMate.Plugins.Email.Binders.Email
{
    /// <summary>
    /// The message filter settings of a step.
    /// </summary>
    public interface IFilterBinder
    {
        String From { get; }
        String To { get; }
        String Subject { get; }
        String Body { get; }
        String Cc { get; }
        BoolFilter HasAttachments { get; }
        BoolFilter HasRead { get; }
        bool HasIfNewerThan { get; }
        bool HasIfOlderThan { get; }
        DateTimeCondition IfNewerThan { get; }
        DateTimeCondition IfOlderThan { get; }
    }
}
