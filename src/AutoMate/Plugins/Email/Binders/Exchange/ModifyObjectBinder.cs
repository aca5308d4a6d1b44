/*
 * Identifies one object by ObjectID together with its kind and the properties to change.
 * ObjectProperties starts empty rather than null, so items can be added without creating the list.
 */
using System;
using System.Collections.Generic;
using AutoMate.Plugins.Email.Actions;
using AutoMate.Plugins.Email.Data;

namespace AutoMate.Plugins.Email.Binders.Exchange
{
    /// <summary>
    /// Settings of the Modify Object step.
    /// </summary>
    public class ModifyObjectBinder : ExchangeServerBinder
    {
        public String ObjectID { get; set; }

        public SlimExchangeObjectType ExchangeObjectType { get; set; }

        public List<Property> ObjectProperties { get; set; } = new List<Property>();
    }
}
