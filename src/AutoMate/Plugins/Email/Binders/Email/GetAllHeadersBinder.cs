using System;

namespace AutoMate.Plugins.Email.Binders.Email
{
    /// <summary>
    /// Settings of the Get All Headers step.
    /// </summary>
    public class GetAllHeadersBinder : FilterBinder
    {
        public bool RemoveMessage { get; set; }

        public String ResultDataset { get; set; }
    }
}
