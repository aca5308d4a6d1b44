/*
 * Hands Exchange items matching property filters to GetOrMoveObjects with the binder's Folder as
 * MoveFolder, and stores the returned rows in the binder's result dataset. Filters are evaluated
 * and, under Web Services with a mailbox URL, given default operators and renamed to server field
 * names. They are then combined with the query and object type in a UtilityConstruct. The call
 * runs inside ThreadExecution.Execute; aborts are rethrown and other failures go to
 * GetExchangeException. A non-null result with no rows raises NoMessagesCollected through Muffle
 * before the dataset is created.
 */
using System.Collections.Generic;
using AutoMate.Plugins.Email.Actions;
using AutoMate.Plugins.Email.Activities.Exchange;
using AutoMate.Plugins.Email.Binders.Exchange;
using AutoMate.Plugins.Email.Constructs;
using AutoMate.Plugins.Email.Core;
using AutoMate.Plugins.Email.Data;
using AutoMate.Plugins.Runtime;
using AutoMate.Plugins.Runtime.ThreadExecution;
using AutoMate.Plugins.Types;
using AutoMate.Resources.Plugins.Email;
using System;
using DataSet=AutoMate.Plugins.Types.DataSet;
using Property=AutoMate.Plugins.Email.Data.Property;

namespace AutoMate.Plugins.Email.Runtime.Activities.Exchange
{
    [ActivityRuntime(Executes=typeof(MoveObjectsActivity))]
    public class MoveObjectsRuntime : ExchangeRuntime
    {
        protected override void ExecuteStep(ExecuteArgs args)
        {
            MoveObjectsBinder binder = (MoveObjectsBinder)args.Binder;

            Log(R.ActivityRunningExchangeMoveObjects, binder.ExchangeObjectType);

            var exchangeConstruct = this.GetExchangeConstruct(binder);

            // Progress reaches 30 once the construct is obtained, before filters are processed.
            this.Progress = 30;

            List<Data.Property> propertyData = new List<Data.Property>();

            // Names and values are evaluated before any renaming compares them, so an expression
            // that yields "EndDate" is still renamed; each binder object is edited in place.
            foreach (var property in binder.ObjectProperties)
            {
                property.Name = this.Evaluate(property.Name);
                property.Value = this.Evaluate(property.Value);

                if (binder.ProtocolType == ExchangeProtocol.WebServices && binder.HasMailBoxURL)
                {
                    // Example: a Contact filter named Email1 with a blank operator ends as Email
                    // with Equals, while a Task filter CommonStart ends as StartDate with
                    // GreaterThanOrEquals regardless of its operator.
                    if (string.IsNullOrWhiteSpace(property.Operator)) property.Operator = Actions.Operator.Equals.ToString();

                    if (binder.ExchangeObjectType == ExchangeObjectType.Appointment) {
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
                    else if (binder.ExchangeObjectType == ExchangeObjectType.Task) {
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
                    else if (binder.ExchangeObjectType == ExchangeObjectType.Contact) {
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

            UtilityConstruct utilityConstruct = new UtilityConstruct();
            // With AttachOptions null, no attachment or recurrence settings reach
            // GetOrMoveObjects; MoveFolder takes the binder's Folder without evaluation.
            utilityConstruct.AttachOptions = null;
            utilityConstruct.MoveFolder = binder.Folder;
            utilityConstruct.Query = binder.Query;
            utilityConstruct.ObjectType = binder.ExchangeObjectType;

            // Stays null if the delegate never assigns it, and then no result dataset is created.
            Types.DataSet resultDataset = null;

            try
            {
                ThreadExecution.Function function = () => 
                { 
                    // Unlike the delete and modify runtimes, no Connect call appears here;
                    // GetOrMoveObjects receives the whole construct.
                    resultDataset = this.GetOrMoveObjects(exchangeConstruct,utilityConstruct,propertyData); 
                }; 
                ThreadExecution.Execute(function,this);
            }
            catch (AmAbortException) {
                // Aborts propagate unchanged rather than going through GetExchangeException.
                throw;
            }
            catch (Exception ex) {
                this.GetExchangeException(ex);
            }

            if (resultDataset != null)
            {
                // Zero rows raise ActivityException with NoMessagesCollected inside Muffle; if
                // Muffle returns, the empty table is still stored under the binder's ResultDataset
                // name.
                if (resultDataset.Rows.Count == 0)
                {
                    Muffle(() =>
                    {
                        throw new ActivityException(EmailErrors.NoMessagesCollected,
                            R.ErrorNoExchangeObjectsFound);
                    });

                }
                this.CreateDataset(binder.ResultDataset, resultDataset);
            }

            // Progress ends at 90 whether or not a dataset was created, as long as no exception
            // left the step.
            this.Progress = 90;
        }
    }
}
