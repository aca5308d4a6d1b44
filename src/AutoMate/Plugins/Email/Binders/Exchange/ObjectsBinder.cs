using System;
using System.Collections.Generic;
using AutoMate.Plugins.Email.Actions;
using AutoMate.Plugins.Email.Data;

namespace AutoMate.Plugins.Email.Binders.Exchange
{
    /// <summary>
    /// Settings of a step that works on the objects matching the given properties and query.
    /// </summary>
    public class ObjectsBinder : ExchangeServerBinder
    {
        public ExchangeObjectType ExchangeObjectType { get; set; }

        public List<Property> ObjectProperties { get; set; } = new List<Property>();

        public String Query { get; set; }
    }
}
