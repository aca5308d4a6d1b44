/*
 * Updates one Exchange appointment, contact or task, named by the binder's ObjectID, with a list
 * of property values. Each property's name and value are evaluated. Under Web Services with a
 * mailbox URL, each also gets a default operator and is renamed to server field names, as in the
 * query runtimes. After connecting if needed, the list goes to ModifyAppointment, ModifyContact or
 * ModifyTask inside ThreadExecution.Execute. Aborts are rethrown and other failures go to
 * GetExchangeException with the ObjectID.
 */
using System.Collections.Generic;
using AutoMate.Plugins.Email.Actions;
using AutoMate.Plugins.Email.Activities.Exchange;
using AutoMate.Plugins.Email.Binders.Exchange;
using AutoMate.Plugins.Email.Core;
using AutoMate.Plugins.Email.Data;
using AutoMate.Plugins.Runtime;
using AutoMate.Plugins.Runtime.ThreadExecution;
using AutoMate.Resources.Plugins.Email;
using System;

namespace AutoMate.Plugins.Email.Runtime.Activities.Exchange
{
    [ActivityRuntime(Executes = typeof(ModifyObjectActivity))]
    public class ModifyObjectRuntime : ExchangeRuntime
    {
        protected override void ExecuteStep(ExecuteArgs args)
        {
            // The object type here is a SlimExchangeObjectType, and only its Appointment, Contact
            // and Task values lead to a modify call below.
            ModifyObjectBinder binder = (ModifyObjectBinder)args.Binder;

            // Logs the ObjectID that the update uses.
            Log(R.ActivityRunningExchangeModifyObject, binder.ObjectID, binder.ExchangeObjectType);

            var exchangeConstruct = this.GetExchangeConstruct(binder);

            var getExchange = exchangeConstruct.ExchangeServer;

            this.Progress = 30;

            List<Data.Property> propertyData = new List<Data.Property>();

            // The loop edits the binder's own property objects and adds them to propertyData in
            // their original order; this list is what the modify call receives.
            foreach (var property in binder.ObjectProperties)
            {
                property.Name = this.Evaluate(property.Name);
                property.Value = this.Evaluate(property.Value);

                if (binder.ProtocolType == ExchangeProtocol.WebServices && binder.HasMailBoxURL)
                {
                    // A blank operator becomes Equals, and Appointment StartDate or Task
                    // CommonStart then replace it with GreaterThanOrEquals.
                    if (string.IsNullOrWhiteSpace(property.Operator)) property.Operator = Actions.Operator.Equals.ToString();

                    if (binder.ExchangeObjectType == SlimExchangeObjectType.Appointment)
                    {
                        // Example: an Appointment property EndDate is evaluated first, then
                        // renamed EndTime with LessThanOrEquals; a name such as "End Date" with a
                        // space matches neither branch and passes unchanged.
                        if (property.Name.Equals("StartDate", StringComparison.OrdinalIgnoreCase))
                        {
                            property.Name = "StartTime";
                            property.Operator = Actions.Operator.GreaterThanOrEquals.ToString();
                        }
                        else if (property.Name.Equals("EndDate", StringComparison.OrdinalIgnoreCase))
                        {
                            property.Name = "EndTime";
                            property.Operator = Actions.Operator.LessThanOrEquals.ToString();
                        }
                    }
                    else if (binder.ExchangeObjectType == SlimExchangeObjectType.Task)
                    {
                        if (property.Name.Equals("CommonStart", StringComparison.OrdinalIgnoreCase))
                        {
                            property.Name = "StartDate";
                            property.Operator = Actions.Operator.GreaterThanOrEquals.ToString();
                        }
                        else if (property.Name.Equals("CommonEnd", StringComparison.OrdinalIgnoreCase))
                        {
                            property.Name = "DueDate";
                            property.Operator = Actions.Operator.LessThanOrEquals.ToString();
                        }
                    }
                    else if (binder.ExchangeObjectType == SlimExchangeObjectType.Contact)
                    {
                        // Contact properties are only renamed; GivenName becomes First with the
                        // operator left as set above.
                        if (property.Name.Equals("GivenName", StringComparison.OrdinalIgnoreCase))
                        {
                            property.Name = "First";
                        }
                        else if (property.Name.Equals("Surname", StringComparison.OrdinalIgnoreCase))
                        {
                            property.Name = "Last";
                        }
                        else if (property.Name.Equals("Organization", StringComparison.OrdinalIgnoreCase))
                        {
                            property.Name = "Company";
                        }
                        else if (property.Name.Equals("PostalCode", StringComparison.OrdinalIgnoreCase))
                        {
                            property.Name = "ZIPOrPostalCode";
                        }
                        else if (property.Name.Equals("Country", StringComparison.OrdinalIgnoreCase))
                        {
                            property.Name = "CountryOrRegion";
                        }
                        else if (property.Name.Equals("TelephoneNumber", StringComparison.OrdinalIgnoreCase))
                        {
                            property.Name = "BusinessPhone";
                        }
                        else if (property.Name.Equals("Email1", StringComparison.OrdinalIgnoreCase))
                        {
                            property.Name = "Email";
                        }
                    }
                }

                propertyData.Add(property);
            }

            try
            {
                ThreadExecution.Function function = () =>
                {
                    // Connect runs before the type check, so a type with no branch below still
                    // connects and then modifies nothing, with no error raised in this delegate.
                    if (!exchangeConstruct.IsConnected) getExchange.Connect();
                    if (binder.ExchangeObjectType == SlimExchangeObjectType.Appointment)
                    {
                        getExchange.ModifyAppointment(binder.ObjectID, propertyData);
                    }
                    else if (binder.ExchangeObjectType == SlimExchangeObjectType.Contact)
                    {
                        getExchange.ModifyContact(binder.ObjectID, propertyData);
                    }
                    else if (binder.ExchangeObjectType == SlimExchangeObjectType.Task)
                    {
                        getExchange.ModifyTask(binder.ObjectID, propertyData);
                    }
                };
                ThreadExecution.Execute(function,this);
            }
            catch (AmAbortException)
            {
                // Aborts bypass GetExchangeException and propagate unchanged.
                throw;
            }
            catch (Exception ex)
            {
                // Other failures go to GetExchangeException with the ObjectID; progress is set to
                // 90 afterwards only if that call returns.
                this.GetExchangeException(ex, binder.ObjectID);
            }

            this.Progress = 90;
        }
    }
}
