/*
 * Runs the Exchange create-object activity. It evaluates each field name and value from the
 * binder, and rewrites names and operators when the binder uses Exchange Web Services with a
 * mailbox URL. It then creates an appointment, contact or task from the resulting list. The
 * creation runs through ThreadExecution in a delegate that shares the construct, the property list
 * and the result address with the enclosing method. Afterwards the returned item address is stored
 * in the result variable if one is named, and it is logged.
 */
using System;
using System.Collections.Generic;

using AutoMate.Plugins.Runtime;
using AutoMate.Plugins.Email.Binders.Exchange;
using AutoMate.Plugins.Email.Data;
using AutoMate.Plugins.Email.Actions;
using AutoMate.Plugins.Email.Constructs;
using AutoMate.Plugins.Email.Activities.Exchange;
using AutoMate.Plugins.Email.Core;
using AutoMate.Resources.Plugins.Email;

namespace AutoMate.Plugins.Email.Runtime.Activities.Exchange
{
    [ActivityRuntime(Executes = typeof(CreateObjectActivity))]
    public class CreateObjectRuntime : ExchangeRuntime
    {
        protected override void ExecuteStep(ExecuteArgs args)
        {
            // The binder must be a CreateObjectBinder; any other binder type makes this cast throw
            // InvalidCastException.
            CreateObjectBinder binder = (CreateObjectBinder)args.Binder;

            Log(R.ActivityRunningExchangeCreateObject, new object[] { binder.ExchangeObjectType });

            ExchangeConstruct exchangeConstruct = GetExchangeConstruct(binder);

            IExchange getExchange = exchangeConstruct.ExchangeServer;

            List<Property> propertyData = new List<Property>();

            // Property is changed through the foreach variable, so it is a reference type. The
            // evaluated names, values and renames are written onto the binder's own Property
            // objects, which the list then shares.
            foreach (Property property in binder.ObjectProperties)
            {
                property.Name = this.Evaluate(property.Name);
                property.Value = this.Evaluate(property.Value);

                // Renames and operator defaults apply only to Web Services with a mailbox URL;
                // under any other setup each field goes on with just its evaluated name and value.
                // For example, an appointment field "enddate" becomes "EndTime" with
                // LessThanOrEquals here, since the match ignores case.
                if ((binder.ProtocolType == ExchangeProtocol.WebServices) && binder.HasMailBoxURL)
                {
                    if (String.IsNullOrWhiteSpace(property.Operator))
                    {
                        // An empty or whitespace operator becomes Equals; any operator set in the
                        // field is kept unless a rename below replaces it.
                        property.Operator = Operator.Equals.ToString();
                    }

                    if (binder.ExchangeObjectType == SlimExchangeObjectType.Appointment)
                    {
                        if (property.Name.Equals("StartDate", StringComparison.OrdinalIgnoreCase))
                        {
                            // The start field gets GreaterThanOrEquals and the end field
                            // LessThanOrEquals, overriding any operator the field already carried.
                            property.Name = "StartTime";
                            property.Operator = Operator.GreaterThanOrEquals.ToString();
                        }
                        else if (property.Name.Equals("EndDate", StringComparison.OrdinalIgnoreCase))
                        {
                            property.Name = "EndTime";
                            property.Operator = Operator.LessThanOrEquals.ToString();
                        }
                    }
                    else if (binder.ExchangeObjectType == SlimExchangeObjectType.Task)
                    {
                        // Task start and end fields map to StartDate and DueDate, bounded the same
                        // way as appointment times.
                        if (property.Name.Equals("CommonStart", StringComparison.OrdinalIgnoreCase))
                        {
                            property.Name = "StartDate";
                            property.Operator = Operator.GreaterThanOrEquals.ToString();
                        }
                        else if (property.Name.Equals("CommonEnd", StringComparison.OrdinalIgnoreCase))
                        {
                            property.Name = "DueDate";
                            property.Operator = Operator.LessThanOrEquals.ToString();
                        }
                    }
                    else if (binder.ExchangeObjectType == SlimExchangeObjectType.Contact)
                    {
                        // Contact renames change only the name; the operator stays Equals or as
                        // set.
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

                // Every field is added, renamed or not, in the binder's order.
                propertyData.Add(property);
            }

            Progress = 30;

            // Starts empty and stays empty if the object type is not appointment, contact or task,
            // or if the delegate fails and GetExchangeException returns without throwing.
            String itemAddress = String.Empty;

            // The anonymous delegate captures itemAddress, so the address it assigns is visible
            // here once ThreadExecution.Execute returns; it connects first only when the construct
            // reports no live connection.
            ThreadExecution.Function function =
                delegate
                {
                    if (!exchangeConstruct.IsConnected)
                        getExchange.Connect();

                    if (binder.ExchangeObjectType == SlimExchangeObjectType.Appointment)
                    {
                        itemAddress = getExchange.CreateAppointment(propertyData);
                    }
                    else if (binder.ExchangeObjectType == SlimExchangeObjectType.Contact)
                    {
                        itemAddress = getExchange.CreateContact(propertyData);
                    }
                    else if (binder.ExchangeObjectType == SlimExchangeObjectType.Task)
                    {
                        itemAddress = getExchange.CreateTask(propertyData);
                    }
                };

            try
            {
                ThreadExecution.Execute(function, this);
            }
            catch (AmAbortException) { throw; }
            catch (Exception e)
            {
                GetExchangeException(e);
            }

            // With no result variable named, the address is only logged.
            if (!String.IsNullOrEmpty(binder.ResultVariable))
            {
                UpdateVariable(binder.ResultVariable, itemAddress);
            }

            Log(R.ActivityResultsExchangeCreateObjectItemAddress, new object[] { itemAddress });

            Progress = 90;
        }
    }
}
