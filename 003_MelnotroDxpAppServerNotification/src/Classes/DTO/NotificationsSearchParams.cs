namespace Melnotro.DxpAppServer.NotificationsService.Classes.DTO
{
    /// <summary>
    /// Filter and page of GetNotifications; TotalCount comes back with the number of notifications
    /// that the filter gives. An empty EventSourceId gives all, the Unread one the unread ones, and
    /// a PageSize of 0 one page of all.
    /// </summary>
    public class NotificationsSearchParams
    {
        public string EventSourceId { get; set; }
        public int PageIndex { get; set; }
        public int PageSize { get; set; }
        public int TotalCount { get; set; }
    }
}
