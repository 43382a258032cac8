using Common.Enum;
using System;

namespace Common.Model
{
    /// <summary>
    /// An event for the store's operators: resource keys of its header and body, with their
    /// parameters.
    /// </summary>
    public class EventModel
    {
        public string HeaderKey { get; set; }
        public string[] HeaderParams { get; set; }
        public string BodyKey { get; set; }
        public string[] BodyParams { get; set; }
        public Priority Priority { get; set; }
        public bool Checked { get; set; }
        public DateTime Timestamp { get; set; }
    }
}
