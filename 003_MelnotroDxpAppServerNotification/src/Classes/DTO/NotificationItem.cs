namespace Melnotro.DxpAppServer.NotificationsService.Classes.DTO
{
    using System;

    /// <summary>
    /// One notification of the user with its message; Text is the message's stream text.
    /// </summary>
    public class NotificationItem
    {
        public string Guid { get; set; }
        public string MessageGuid { get; set; }
        public string EventSourceId { get; set; }
        public string ObjectGuid { get; set; }
        public string CreatedByGuid { get; set; }
        public DateTime CreatedAt { get; set; }
        public int MessageRead { get; set; }
        public string Text { get; set; }
    }
}
