/*
 * Shared base for Exchange activities. It turns binder settings into an ExchangeConstruct, runs
 * get or move queries, flattens their results into datasets, and maps exceptions to activity
 * errors. The two BuildExchangeConstruct overloads set up the same server fields but differ in
 * proxy defaults, and GetExchangeConstruct chooses between a stored session and a fresh build.
 * GetOrMoveObjects connects when needed, reflects over the dataset type to get sorted column
 * names, and fills one row per returned object in that column order. GetExchangeException throws
 * on every path, so callers never continue after it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using AutoMate.Plugins.Email.Actions;
using AutoMate.Plugins.Email.Binders.Exchange;
using AutoMate.Plugins.Email.Constructs;
using AutoMate.Plugins.Email.Core;
using AutoMate.Plugins.Email.Data;
using AutoMate.Plugins.Email.Datasets;
using AutoMate.Plugins.Email.Exchange;
using AutoMate.Plugins.Runtime;
using AutoMate.Plugins.Types;
using AutoMate.Resources.Plugins.Email;
using AutoMate.Utilities.v10;

namespace AutoMate.Plugins.Email.Runtime.Activities.Exchange
{
    public abstract class ExchangeRuntime : ActivityRuntime
    {
        /// <summary>
        /// Overload for per-step connections. DefaultProxySettings is the fallback passed to
        /// StringToEnum here, and that value copies the host's DefaultSettings.Proxy fields into
        /// the proxy construct.
        /// </summary>
        protected ExchangeConstruct BuildExchangeConstruct(ExchangeServerBinder binder)
        {
            var result = new ExchangeConstruct();

            var proxyConstruct = new ProxyConstruct();

            // The binder's proxy type is converted through its lowercased name into
            // Actions.ProxyType.
            proxyConstruct.Type = StringUtilities.StringToEnum(binder.ProxyType.ToString().ToLower(), Actions.ProxyType.DefaultProxySettings);
            if (proxyConstruct.Type == Actions.ProxyType.DefaultProxySettings)
            {
                proxyConstruct.Server = this.DefaultSettings.Proxy.Hostname;
                proxyConstruct.Port = this.DefaultSettings.Proxy.Port;
                proxyConstruct.Username = this.DefaultSettings.Proxy.Username;
                proxyConstruct.Password = this.DefaultSettings.Proxy.Password;
                // The host's own proxy type replaces DefaultProxySettings, with None passed as the
                // fallback, so the construct carries the type named in the host settings.
                proxyConstruct.Type = StringUtilities.StringToEnum(this.DefaultSettings.Proxy.Type.ToString().ToLower(), Actions.ProxyType.None);
            }

            else if (proxyConstruct.Type == Actions.ProxyType.Manual)
            {
                proxyConstruct.Server = binder.ProxyServer;
                // Convert.ToInt32 throws FormatException when given text that is not an integer,
                // which stops the build before any connection is made.
                proxyConstruct.Port = Convert.ToInt32(binder.ProxyPort);
                proxyConstruct.Username = binder.ProxyUsername;

                // Passwords are decrypted only when present; an empty one leaves Password unset on
                // the construct.
                if (!String.IsNullOrEmpty(binder.ProxyPassword))
                    proxyConstruct.Password = this.Decrypt(binder.ProxyPassword);
            }

            ExchangeServerConstruct exchangeServer;

            if (binder.ProtocolType == Actions.ExchangeProtocol.WebDav)
            {
                exchangeServer = new ExchangeServerConstruct();
                exchangeServer.EmailAddress = binder.REmailAddress;
                exchangeServer.MailBoxURL = String.Format("{0}://{1}/exchange/{2}",
                    binder.HttpProtocol.ToString().ToLower(),
                    binder.RServer,
                    binder.REmailAddress);
                // WebDav receives the authentication mode as the lowercased enum name, while the
                // EWS branch passes binder.AuthType unchanged.
                exchangeServer.AuthenticationType = binder.WebDavAuthentication.ToString().ToLower();
                exchangeServer.UserName = binder.Username;

                if (!String.IsNullOrEmpty(binder.Password))
                    exchangeServer.Password = this.Decrypt(binder.Password);

                exchangeServer.DomainName = binder.DomainName;
                exchangeServer.Proxy = proxyConstruct;
                exchangeServer.CurrentFolder = binder.CurrentFolder;
                exchangeServer.Timeout = binder.Timeout;

                result.ExchangeServer = new WebdavClient(exchangeServer);
            }
            else
            {
                exchangeServer = new ExchangeServerConstruct();
                exchangeServer.EmailAddress = binder.REmailAddress;
                if (binder.AutoDiscover)
                {
                    exchangeServer.UseAutoDiscovery = true;
                    exchangeServer.AllowRedirection = true;
                }
                else
                    exchangeServer.ExternalEWSUrl = String.Format("{0}://{1}/EWS/Exchange.asmx", binder.HttpProtocol.ToString().ToLower(), binder.RServer);
                exchangeServer.AuthenticationType = binder.AuthType;
                exchangeServer.UserName = binder.Username;

                if (!String.IsNullOrEmpty(binder.Password))
                    exchangeServer.Password = this.Decrypt(binder.Password);

                exchangeServer.DomainName = binder.DomainName;
                // Certificate skipping and impersonation are set only on the EWS construct; the
                // WebDav construct leaves them at their defaults.
                exchangeServer.IgnoreServerCertificate = binder.IgnoreCertificate;
                exchangeServer.Impersonate = binder.Impersonate;
                exchangeServer.Proxy = proxyConstruct;
                exchangeServer.CurrentFolder = binder.CurrentFolder;
                exchangeServer.Timeout = binder.Timeout;

                result.ExchangeServer = new ExchangeClient(exchangeServer);
            }

            return result;
        }

        /// <summary>
        /// Session overload. It does the same server setup, but the proxy fallback is None and
        /// there is no DefaultProxySettings branch, so proxy details are filled in only for the
        /// Manual type.
        /// </summary>
        protected ExchangeConstruct BuildExchangeConstruct(CreateSessionBinder binder)
        {
            var result = new ExchangeConstruct();

            ProxyConstruct proxyConstruct = new ProxyConstruct();

            proxyConstruct.Type = StringUtilities.StringToEnum(binder.ProxyType.ToString().ToLower(), Actions.ProxyType.None);
            if (proxyConstruct.Type == Actions.ProxyType.Manual)
            {
                proxyConstruct.Server = binder.ProxyServer;
                proxyConstruct.Port = Convert.ToInt32(binder.ProxyPort);
                proxyConstruct.Username = binder.ProxyUsername;

                if (!String.IsNullOrEmpty(binder.ProxyPassword))
                    proxyConstruct.Password = this.Decrypt(binder.ProxyPassword);
            }

            ExchangeServerConstruct exchangeServer;

            if (binder.ProtocolType == Actions.ExchangeProtocol.WebDav)
            {
                exchangeServer = new ExchangeServerConstruct();
                exchangeServer.EmailAddress = binder.REmailAddress;
                exchangeServer.MailBoxURL = String.Format("{0}://{1}/exchange/{2}",
                    binder.HttpProtocol.ToString().ToLower(),
                    binder.RServer,
                    binder.REmailAddress);
                exchangeServer.AuthenticationType = binder.WebDavAuthentication.ToString().ToLower();
                exchangeServer.UserName = binder.Username;

                if (!String.IsNullOrEmpty(binder.Password))
                    exchangeServer.Password = this.Decrypt(binder.Password);

                exchangeServer.DomainName = binder.DomainName;
                exchangeServer.Proxy = proxyConstruct;
                exchangeServer.CurrentFolder = binder.CurrentFolder;
                exchangeServer.Timeout = binder.Timeout;

                result.ExchangeServer = new WebdavClient(exchangeServer);
            }
            else
            {
                exchangeServer = new ExchangeServerConstruct();
                exchangeServer.EmailAddress = binder.REmailAddress;
                if (binder.AutoDiscover)
                {
                    exchangeServer.UseAutoDiscovery = true;
                    exchangeServer.AllowRedirection = true;
                }
                else
                    exchangeServer.ExternalEWSUrl = String.Format("{0}://{1}/EWS/Exchange.asmx", binder.HttpProtocol.ToString().ToLower(), binder.RServer);
                exchangeServer.AuthenticationType = binder.AuthType;
                exchangeServer.UserName = binder.Username;

                if (!String.IsNullOrEmpty(binder.Password))
                    exchangeServer.Password = this.Decrypt(binder.Password);

                exchangeServer.DomainName = binder.DomainName;
                exchangeServer.IgnoreServerCertificate = binder.IgnoreCertificate;
                exchangeServer.Impersonate = binder.Impersonate;
                exchangeServer.Proxy = proxyConstruct;
                exchangeServer.CurrentFolder = binder.CurrentFolder;
                exchangeServer.Timeout = binder.Timeout;

                result.ExchangeServer = new ExchangeClient(exchangeServer);
            }

            return result;
        }

        /// <summary>
        /// Runs one query against the construct's client and returns the results as a dataset, or
        /// null when ObjectType is none of the four handled types. An empty MoveFolder means get,
        /// which passes AttachOptions. A non-empty MoveFolder moves the matching items to that
        /// folder and tabulates the list the move returns, without attachment options. Connect is
        /// called only when IsConnected is false, so a session opened by CreateSessionRuntime is
        /// reused as it is.
        /// </summary>
        protected DataSet GetOrMoveObjects(ExchangeConstruct exchangeConstruct, UtilityConstruct utilityConstruct, List<Property> propertyData)
        {
            DataSet resultDataSet = null;
            IExchange exchange = exchangeConstruct.ExchangeServer;
            if (!exchangeConstruct.IsConnected)
                exchange.Connect();

            ExchangeObjectType objectType = utilityConstruct.ObjectType;
            // GetDatasetColumns fills names in place, and that list then sets both the DataSet
            // columns and the order of values in every row.
            List<string> names = new List<string>();
            
            if (objectType == ExchangeObjectType.Appointment)
            {
                this.GetDatasetColumns<AppointmentDataset>(names);
                resultDataSet = new DataSet(names.ToArray());

                List<AppointmentDataset> appDatasetList = new List<AppointmentDataset>();

                if (String.IsNullOrEmpty(utilityConstruct.MoveFolder))
                    appDatasetList = exchange.GetAppointments(propertyData, utilityConstruct.Query, utilityConstruct.AttachOptions);
                else
                    appDatasetList = exchange.MoveAppointments(propertyData, utilityConstruct.Query, utilityConstruct.MoveFolder);

                this.AddDatasetRows<AppointmentDataset>(resultDataSet, names, appDatasetList);
            }
            else if (objectType == ExchangeObjectType.Contact)
            {
                this.GetDatasetColumns<ContactDataset>(names);
                resultDataSet = new DataSet(names.ToArray());

                List<ContactDataset> dataList = new List<ContactDataset>();

                if (String.IsNullOrEmpty(utilityConstruct.MoveFolder))
                    dataList = exchange.GetContacts(propertyData, utilityConstruct.Query, utilityConstruct.AttachOptions);
                else
                    dataList = exchange.MoveContacts(propertyData, utilityConstruct.Query, utilityConstruct.MoveFolder);

                this.AddDatasetRows<ContactDataset>(resultDataSet, names, dataList);
            }
            else if (objectType == ExchangeObjectType.Email)
            {
                this.GetDatasetColumns<EmailDataset>(names);
                resultDataSet = new DataSet(names.ToArray());

                List<EmailDataset> dataList = new List<EmailDataset>();

                if (String.IsNullOrEmpty(utilityConstruct.MoveFolder))
                    dataList = exchange.GetEmails(propertyData, utilityConstruct.Query, utilityConstruct.AttachOptions);
                else
                    dataList = exchange.MoveEmails(propertyData, utilityConstruct.Query, utilityConstruct.MoveFolder);

                this.AddDatasetRows<EmailDataset>(resultDataSet, names, dataList);
            }
            else if (objectType == ExchangeObjectType.Task)
            {
                this.GetDatasetColumns<TaskDataset>(names);
                resultDataSet = new DataSet(names.ToArray());

                List<TaskDataset> dataList = new List<TaskDataset>();

                if (String.IsNullOrEmpty(utilityConstruct.MoveFolder))
                    dataList = exchange.GetTasks(propertyData, utilityConstruct.Query, utilityConstruct.AttachOptions);
                else
                    dataList = exchange.MoveTasks(propertyData, utilityConstruct.Query, utilityConstruct.MoveFolder);

                this.AddDatasetRows<TaskDataset>(resultDataSet, names, dataList);
            }

            return resultDataSet;
        }

        /// <summary>
        /// Adds one row per item and reads each named property by reflection, so values line up
        /// with the columns. A null or empty list adds no rows, and a missing property or a null
        /// value becomes an empty string. Example: with names [X, Y], an item whose X is null and
        /// whose Y is 5 gives the row ["", "5"].
        /// </summary>
        private void AddDatasetRows<T>(DataSet resultDataset, List<string> names, List<T> datasetList)
        {
            if (datasetList != null && datasetList.Count > 0)
            {
                foreach (var dataset in datasetList)
                {
                    List<string> values = new List<string>();
                    foreach (var name in names)
                    {
                        string value = String.Empty;
                        var propInfo = typeof(T).GetProperty(name);
                        if (propInfo != null)
                        {
                            var data = propInfo.GetValue(dataset, null);
                            if (data != null)
                            {
                                value = data.ToString();
                            }
                        }

                        values.Add(value);
                    }

                    resultDataset.Rows.Add(resultDataset.CreateRow(values.ToArray()));
                }
            }
        }

        /// <summary>
        /// Appends the public property names of T and sorts them with the default string comparer,
        /// so the columns come out in alphabetical order rather than declaration order. Names
        /// already in the list stay in it and are sorted along with the new ones.
        /// </summary>
        private void GetDatasetColumns<T>(List<string> names)
        {
            PropertyInfo[] propertyArray = typeof(T).GetProperties();

            for (int i = 0; i < propertyArray.Length; i++)
            {
                names.Add(propertyArray[i].Name);
            }
            names.Sort();
        }

        /// <summary>
        /// Turns an exception into an ActivityException by searching its lowercased message for
        /// known server texts. Example: "The remote server returned an error: (401) Unauthorized."
        /// lowercases to match the first check and raises ErrorUnauthorizedAccess. Only the 404
        /// branch reads args.
        /// </summary>
        protected void GetExchangeException(Exception ex, params object[] args)
        {
            string errorMessage;
            // A null or empty message becomes an empty string, which matches no check and ends in
            // ErrorUnknownError.
            if (!String.IsNullOrEmpty(ex.Message))
                errorMessage = ex.Message.ToLower();
            else
                errorMessage = String.Empty;

            if (errorMessage.Contains("the remote server returned an error: (401) unauthorized"))
            {
                throw new ActivityException(Actions.EmailErrors.ErrorUnauthorizedAccess, R.ErrorUnauthorizedAccess);

            }
            else if (errorMessage.Contains("invalid uri: the format of the uri could not be determined") || errorMessage.Contains("the remote name could not be resolved"))
            {
                // A malformed URI and an unresolvable host name both map to the same ErrorUri
                // code.
                throw new ActivityException(Actions.EmailErrors.ErrorUri, R.ErrorInvalidURI);
            }
            else if (errorMessage.Contains("the remote server returned an error: (404) not found"))
            {
                // Names the item when the caller passes one, else the failure's own text.
                throw new ActivityException(Actions.EmailErrors.ErrorItemNotFound, R.ErrorExchangeObjectNotFound_f, args.Length > 0 ? args[0] : ex.Message);
            }
            else
            {
                // Anything not matched, including other HTTP status codes, is reported with the
                // original, non-lowercased message text.
                throw new ActivityException(Actions.EmailErrors.ErrorUnknownError, R.ErrorExchangeFailed_f, ex.Message);
            }
        }

        /// <summary>
        /// Session mode looks up the named stored object and casts it, so a stored object of
        /// another type throws InvalidCastException. Other modes build a new construct that this
        /// code has not yet connected.
        /// </summary>
        protected ExchangeConstruct GetExchangeConstruct(ExchangeServerBinder binder)
        {
            return binder.ConnectionType == Actions.ConnectionType.Session ? (ExchangeConstruct)Action.Sessions[binder.SessionName] : this.BuildExchangeConstruct(binder);
        }
    }
}
