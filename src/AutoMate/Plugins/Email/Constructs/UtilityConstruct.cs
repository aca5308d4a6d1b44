using System;
using AutoMate.Plugins.Email.Actions;

namespace AutoMate.Plugins.Email.Constructs
{
    /// <summary>
    /// What Get Objects and Move Objects work on; an empty MoveFolder reads without moving.
    /// </summary>
    public class UtilityConstruct
    {
        public AttachmentOptionsConstruct AttachOptions { get; set; }

        public String MoveFolder { get; set; }

        public String Query { get; set; }

        public ExchangeObjectType ObjectType { get; set; }
    }
}
