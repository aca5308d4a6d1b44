using System;

namespace AutoMate.Plugins.Email.Binders.Exchange
{
    /// <summary>
    /// Settings of the Move Objects step.
    /// </summary>
    public class MoveObjectsBinder : ObjectsBinder
    {
        public String Folder { get; set; }

        public String ResultDataset { get; set; }
    }
}
