/*
 * Holds a proxy's kind, host, port and logon; Connections uses host, port and credential only when
 * Type is Manual.
 */
using System;
using AutoMate.Plugins.Email.Actions;

namespace AutoMate.Plugins.Email.Constructs
{
    /// <summary>
    /// The proxy a connection goes through.
    /// </summary>
    public class ProxyConstruct
    {
        public ProxyType Type { get; set; }

        public String Server { get; set; }

        public int Port { get; set; }

        public String Username { get; set; }

        public String Password { get; set; }
    }
}
