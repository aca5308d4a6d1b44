using System;
using System.Collections.Generic;
using AutoMate.Plugins.Email.Actions;
using AutoMate.Plugins.Email.Data;

namespace AutoMate.Plugins.Email.Binders.Exchange
{
    /// <summary>
    /// Settings of the Delete Objects step.
    /// </summary>
    public class DeleteObjectsBinder : ObjectsBinder
    {
    }
}
