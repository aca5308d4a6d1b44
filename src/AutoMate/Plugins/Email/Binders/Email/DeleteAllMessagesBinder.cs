using System;
using AutoMate.Plugins.Email.Actions;

namespace AutoMate.Plugins.Email.Binders.Email
{
    /// <summary>
    /// Settings of the Delete All Messages step.
    /// </summary>
    public class DeleteAllMessagesBinder : FilterBinder
    {
    }
}
