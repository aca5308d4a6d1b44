/*
 * Reads Exchange appointments, contacts, tasks or emails that match property filters and stores
 * them in the result dataset named by the binder. Filters are evaluated and, under Web Services
 * with a mailbox URL, given default operators and server field names. They are then packed with
 * the query, object type and attachment-saving options into a UtilityConstruct. GetOrMoveObjects,
 * shared with the move runtime, does the work inside ThreadExecution.Execute, and this runtime
 * passes an empty MoveFolder. A non-null result with no rows raises NoMessagesCollected through
 * Muffle before the dataset is created.
 */
using System;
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
using DataSet=AutoMate.Plugins.Types.DataSet;
using Property=AutoMate.Plugins.Email.Data.Property;

namespace AutoMate.Plugins.Email.Runtime.Activities.Exchange
{
    [ActivityRuntime(Executes = typeof(GetObjectsActivity))]
    public class GetObjectsRuntime : ExchangeRuntime
    {
        protected override void ExecuteStep(ExecuteArgs args)
        {
            var binder = (GetObjectsBinder) args.Binder;

            Log(R.ActivityRunningExchangeGetObjects, binder.ExchangeObjectType);

            var exchangeConstruct = this.GetExchangeConstruct(binder);

            // Attachment settings are copied from the binder as they stand, before the filter loop
            // runs.
            var attachOptions = new AttachmentOptionsConstruct {SaveAttachment = binder.SaveAttachments,Destination = binder.AttachDestination, Mode = binder.SaveMode};

            this.Progress = 30;

            List<Data.Property> propertyData = new List<Data.Property>();

            // Each binder property is changed in place, and the same object is added to
            // propertyData.
            foreach (var property in binder.ObjectProperties)
            {
                property.Name = this.Evaluate(property.Name);
                property.Value = this.Evaluate(property.Value);

                if (binder.ProtocolType == ExchangeProtocol.WebServices && binder.HasMailBoxURL)
                {
                    // Defaulting happens first: a blank operator on a Task CommonEnd filter ends
                    // as LessThanOrEquals on DueDate, while a blank operator on a Contact Surname
                    // filter ends as Equals on Last.
                    if (string.IsNullOrWhiteSpace(property.Operator)) property.Operator = Actions.Operator.Equals.ToString();

                    if (binder.ExchangeObjectType == ExchangeObjectType.Appointment)
                    {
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
            utilityConstruct.AttachOptions = attachOptions;
            // MoveFolder is set empty and AttachOptions filled, whereas the move runtime sets a
            // folder and null options; these fields are what differ in the input the two runtimes
            // give GetOrMoveObjects.
            utilityConstruct.MoveFolder = string.Empty;
            utilityConstruct.Query = binder.Query;
            utilityConstruct.ObjectType = binder.ExchangeObjectType;

            // Recurrence settings are added only for appointments with Reoccurrences on, so
            // ReOcurrence is always true when set; they hang off AttachOptions, not the
            // UtilityConstruct itself.
            if (binder.ExchangeObjectType == ExchangeObjectType.Appointment)
            {
                if (binder.Reoccurrences)
                {
                    ReOcurrenceConstruct reocurrenceConstruct = new ReOcurrenceConstruct();
                    reocurrenceConstruct.ReOcurrence = binder.Reoccurrences;
                    reocurrenceConstruct.StartDate = binder.StartDate;
                    reocurrenceConstruct.EndDate = binder.EndDate;
                    utilityConstruct.AttachOptions.ReOcurrenceConstruct = reocurrenceConstruct;
                }
            }

            // Stays null when the delegate does not assign it, for example when GetOrMoveObjects
            // throws and GetExchangeException returns; then no dataset is created.
            Types.DataSet resultDataset = null;

            try
            {
                ThreadExecution.Function function = () =>
                {
                    // The result is assigned inside the delegate and read only after
                    // ThreadExecution.Execute returns.
                    resultDataset = this.GetOrMoveObjects(exchangeConstruct, utilityConstruct, propertyData);
                };
                ThreadExecution.Execute(function,this);
            }
            catch (AmAbortException) {
                throw;
            }
            catch (Exception ex) {
                this.GetExchangeException(ex);
            }

            if (resultDataset != null)
            {
                // An empty result raises ActivityException with NoMessagesCollected inside Muffle;
                // if Muffle returns, CreateDataset still runs and stores a table with zero rows.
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

            this.Progress = 90;
        }
    }
}
