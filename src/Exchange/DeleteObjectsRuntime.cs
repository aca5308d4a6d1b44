/*
 * Deletes Exchange appointments, contacts, tasks or emails that match a set of property filters
 * from the activity's binder. ExecuteStep evaluates each filter's name and value. When the binder
 * uses Web Services with a mailbox URL, it also fills in a default operator and renames some
 * filters to server field names. The list then goes, with the binder's query, to the delete call
 * for the object type, inside a delegate run through ThreadExecution.Execute. Aborts are rethrown,
 * other failures go to GetExchangeException, and progress moves from 30 to 90.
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
    [ActivityRuntime(Executes = typeof(DeleteObjectsActivity))]
    public class DeleteObjectsRuntime : ExchangeRuntime
    {
        protected override void ExecuteStep(ExecuteArgs args)
        {
            DeleteObjectsBinder binder = (DeleteObjectsBinder)args.Binder;

            Log(R.ActivityRunningExchangeDeleteObjects, binder.ExchangeObjectType);

            var exchangeConstruct = this.GetExchangeConstruct(binder);

            // Both the construct and its server are kept because the delegate checks the
            // construct's IsConnected flag but calls Connect and the delete on the server.
            var getExchange = exchangeConstruct.ExchangeServer;

            this.Progress = 30;

            List<Data.Property> propertyData = new List<Data.Property>();

            // Each binder property object is edited in place and then added to propertyData, so
            // the list holds the binder's own objects with their evaluated and possibly renamed
            // values.
            foreach (var property in binder.ObjectProperties)
            {
                property.Name = this.Evaluate(property.Name);
                property.Value = this.Evaluate(property.Value);

                // For any other protocol, or with no mailbox URL, filters reach the delete call
                // with only their evaluated name and value.
                if (binder.ProtocolType == ExchangeProtocol.WebServices && binder.HasMailBoxURL)
                {
                    // A blank or whitespace operator becomes Equals; the date renames below then
                    // overwrite it, so a user-chosen operator survives only on filters not renamed
                    // to a range.
                    if (string.IsNullOrWhiteSpace(property.Operator)) property.Operator = Actions.Operator.Equals.ToString();

                    if (binder.ExchangeObjectType == ExchangeObjectType.Appointment)
                    {
                        // Example: an Appointment filter named "startdate" matches
                        // case-insensitively and becomes StartTime with GreaterThanOrEquals;
                        // EndDate likewise becomes EndTime with LessThanOrEquals.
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
                    else if (binder.ExchangeObjectType == ExchangeObjectType.Task)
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
                    else if (binder.ExchangeObjectType == ExchangeObjectType.Contact)
                    {
                        // Contact renames change only the name and keep the operator set above;
                        // Email filters reach no rename branch.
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
                    // Connect runs only when the construct reports no connection, inside the same
                    // ThreadExecution call as the delete; an object type matching none of the four
                    // branches below connects and deletes nothing.
                    if (!exchangeConstruct.IsConnected) getExchange.Connect();
                    if (binder.ExchangeObjectType == ExchangeObjectType.Appointment)
                    {
                        getExchange.DeleteAppointments(propertyData, binder.Query, false, string.Empty);
                    }
                    else if (binder.ExchangeObjectType == ExchangeObjectType.Contact)
                    {
                        getExchange.DeleteContacts(propertyData, binder.Query);
                    }
                    else if (binder.ExchangeObjectType == ExchangeObjectType.Task)
                    {
                        getExchange.DeleteTasks(propertyData, binder.Query);
                    }
                    else if (binder.ExchangeObjectType == ExchangeObjectType.Email)
                    {
                        getExchange.DeleteEmails(propertyData, binder.Query);
                    }
                }; ThreadExecution.Execute(function, this);
            }
            catch (AmAbortException)
            {
                // Aborts are rethrown unchanged so they bypass GetExchangeException.
                throw;
            }
            catch (Exception ex)
            {
                // Other failures go to GetExchangeException; if it returns, the step still sets
                // progress to 90.
                this.GetExchangeException(ex);
            }

            this.Progress = 90;
        }
    }
}
