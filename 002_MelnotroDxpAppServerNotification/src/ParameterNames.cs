/*
 * Lists the parameter names used for event data: creator, creation time, project, revision and
 * item ids and hrids, lifecycle states before and after, a creator note and a comma-separated file
 * list.
 */
namespace Melnotro.DxpAppServer.NotificationsCommon
{
    public class ParameterNames
    {
        /// <summary>
        /// Each value equals its field name.
        /// </summary>
        public static string CreatedByGuid = "CreatedByGuid";
        public static string CreatedByName = "CreatedByName";
        public static string CreatedAt = "CreatedAt";

        public static string ProjectGuid = "ProjectGuid";
        public static string ProjectHrid = "ProjectHrid";
        public static string RevisionGuid = "RevisionGuid";
        public static string RevisionHrid = "RevisionHrid";
        public static string ItemGuid = "ItemGuid";
        public static string ItemHrid = "ItemHrid";

        public static string LifeCycleStateBefore = "LifeCycleStateBefore";
        public static string LifeCycleStateAfter = "LifeCycleStateAfter";

        public static string CreatorNote = "CreatorNote";
        public static string CommaSeparatedFiles = "CommaSeparatedFiles";
    }
}
