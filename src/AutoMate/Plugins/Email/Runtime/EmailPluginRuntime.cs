/*
 * Declares the email plugin's runtime class, bound by attribute to EmailPlugin and exposed to COM
 * under a fixed GUID with an auto-dual class interface; it adds no members to AmRuntime.
 */
using System;

using AutoMate.Plugins.Runtime;
using System.Runtime.InteropServices;

using AutoMate.Resources.Plugins.Email;
using AutoMate.Plugins.Email.Core;
using AutoMate.Plugins.Email.Data;
using AutoMate.Utilities.v10;
using AutoMate.Plugins.Email.Activities;
using AutoMate.Plugins.Email.Runtime.Activities;

namespace AutoMate.Plugins.Email.Runtime
{
    [AutoMate.Plugins.PluginAttribute(DefinedBy = typeof(EmailPlugin))]
    [Guid("A7AA6E5C-F777-4D3A-81F3-5511D4306935")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class EmailPluginRuntime : AmRuntime
    {
    }
}
