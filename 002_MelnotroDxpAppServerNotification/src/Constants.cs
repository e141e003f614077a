/*
 * Holds one shared string key naming the project guid parameter.
 */
namespace Melnotro.DxpAppServer.NotificationsCommon
{
    public class Constants
    {
        public const string ManagedProjectGuidRevisionParam = "melnotro.project.guid";
    }
}
