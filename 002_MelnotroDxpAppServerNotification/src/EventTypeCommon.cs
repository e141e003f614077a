/*
 * Defines the notification event types as enum members, each tagged with an EventTypeInfo
 * attribute that carries a GUID string, a display name and, for many members, a stream message
 * template, a mail-skip flag and a parent event. Members form a two-level tree: group headers
 * (Root, Project, Component, LifecycleApprovalRequest, Unread) have no ParentEvent, and the other
 * members name one of those headers as their parent. GetEventTypeByGuid in
 * NotificationsCommonUtils maps a stored GUID string back to a member by comparing it with each
 * member's GetGuid() result.
 */
using Newtonsoft.Json;

namespace Melnotro.DxpAppServer.NotificationsCommon
{
	/// <summary>
	/// Common event types to use in component
	/// </summary>
	public enum EventTypeCommon
	{
		#region Root

		/// <summary>
		/// Root is first and has no explicit value, so it is 0 and also default(EventTypeCommon);
		/// inserting a member above any other shifts the numeric values of all later members.
		/// </summary>
		[EventTypeInfo("88AB88F7-FF31-4B15-BF3C-B19E1566E8FE", "Root")]
		Root,

		#endregion

		#region Project

		/// <summary>
		/// Group header for project events; it has no template and no parent, and the Project*
		/// members below point to it through ParentEvent.
		/// </summary>
		[EventTypeInfo("B274DE85-668D-4E52-A596-F2F072D07DC6", "Projects")]
		Project,

		/// <summary>
		/// ProjectCreate is the only member that sets SkipSendMail. Placeholders in braces such as
		/// {BaseUri}, {ProjectGuid} and {ProjectHrid} are left for the caller to fill, and the link
		/// has the same shape as GetProjectWebUrl.
		/// </summary>
		[EventTypeInfo("7ED081AE-EE79-4D02-A0AE-BAABB6E39665", "Project Create",
			StreamTemplate = "Project <a href='http://{BaseUri}/projectsmanagement/Projects/Details/{ProjectGuid}'>{ProjectHrid}</a> has been created",
			SkipSendMail = true,
			ParentEvent = EventTypeCommon.Project)]
		ProjectCreate,

		[EventTypeInfo("58F2DCB3-1B26-471B-9D5F-7E26EF3F6A9C", "Project Update",
			StreamTemplate =
				"Project <a href='http://{BaseUri}/projectsmanagement/Projects/Details/{ProjectGuid}'>{ProjectHrid}</a> properties were changed",
			ParentEvent = EventTypeCommon.Project)]
		ProjectUpdate,

		/// <summary>
		/// The delete template has no link, only {ProjectHrid}.
		/// </summary>
		[EventTypeInfo("9327A644-253C-455A-B1AB-2907F7BF60C2", "Project Delete",
			StreamTemplate = "Project {ProjectHrid} has been deleted",
			ParentEvent = EventTypeCommon.Project)]
		ProjectDelete,

		[EventTypeInfo("F837A56C-8501-47ED-8AB5-A4E560E12140", "Project commits",
			StreamTemplate =
				"Project <a href='http://{BaseUri}/projectsmanagement/Projects/Details/{ProjectGuid}'>{ProjectHrid}</a> has new commit{CreatorNote}",
			ParentEvent = EventTypeCommon.Project)]
		ProjectCommits,

		/// <summary>
		/// Same display name and template as ComponentRevisionStateChange, so the two are told
		/// apart by GUID and ParentEvent, not by name; the same holds for the two "Release"
		/// members.
		/// </summary>
		[EventTypeInfo("A63ACC7E-119B-4711-88E8-00CE43FEB882", "Revision State Change",
			StreamTemplate =
				"The lifecycle state for {RevisionWebLink} has been changed from {LifeCycleStateBefore} to {LifeCycleStateAfter}",
			ParentEvent = EventTypeCommon.Project)]
		ProjectRevisionStateChange,

		[EventTypeInfo("AD30CC6E-2A3E-47EB-B99B-31BA275B3D9B", "Release",
			StreamTemplate =
				"Project <a href='http://{BaseUri}/projectsmanagement/Projects/Details/{ProjectGuid}'>{ProjectHrid}</a> has been released",
			ParentEvent = EventTypeCommon.Project)]
		ProjectRelease,

		/// <summary>
		/// Share, Comments and Votes set no StreamTemplate, unlike the project members above.
		/// </summary>
		[EventTypeInfo("5E59CCF3-B58C-49AA-B10C-0B6E7A576E42", "Share", ParentEvent = EventTypeCommon.Project)]
		ProjectShare,

		[EventTypeInfo("2A51337C-ED47-4296-BA6C-5C843A7F7359", "Comments", ParentEvent = EventTypeCommon.Project)]
		ProjectComments,

		[EventTypeInfo("92DBD1F7-0F25-4CED-8EAA-D0F3D26F62F5", "Votes", ParentEvent = EventTypeCommon.Project)]
		ProjectVotes,

		#endregion

		#region Component

		[EventTypeInfo("15B18548-8F6A-48E7-BDC6-57A7A573D2AD", "Components")]
		Component,

		[EventTypeInfo("678C397B-C885-408E-8EFE-0D809A00135", "Revision State Change",
			StreamTemplate =
				"The lifecycle state for {RevisionWebLink} has been changed from {LifeCycleStateBefore} to {LifeCycleStateAfter}",
			ParentEvent = EventTypeCommon.Component)]
		ComponentRevisionStateChange,

		/// <summary>
		/// The link here has the same shape as GetItemWebUrl, with {ItemGuid} in the item position.
		/// </summary>
		[EventTypeInfo("063ACC68-AF8B-4760-B069-7EB2531C571A", "Release",
			StreamTemplate =
				"New Revision for <a href='http://{BaseUri}/vaultexplorer/explorer#Item/{ItemGuid}/Full'>{ItemHrid}</a> released",
			ParentEvent = EventTypeCommon.Component)]
		ComponentRelease,

		/// <summary>
		/// {CreatorNote} is appended straight after the text with no separator, so any spacing must
		/// come from the value put in its place.
		/// </summary>
		[EventTypeInfo("29B6EE37-45FE-40E0-AD22-94520800A821", "Delete", StreamTemplate = "{ItemOrRevisionName} has been deleted{CreatorNote}",
		    ParentEvent = EventTypeCommon.Component)]
		ComponentDelete,

		#endregion

		#region Lifecycle

		/// <summary>
		/// Group header for approval request events; every Lifecycle* member below names it as
		/// ParentEvent, and it has no parent of its own.
		/// </summary>
		[EventTypeInfo("F9C8881A-801E-4D97-A493-25DB486686E6", "Approval Request")]
		LifecycleApprovalRequest,

		[EventTypeInfo("ADEF395A-5CB8-42F2-A3A5-665E52B3D68D", "Lifecycle Request Create",
			StreamTemplate = "New Approval Request for {ItemWebLink} to review{CreatorNote}",
			ParentEvent = EventTypeCommon.LifecycleApprovalRequest)]
		LifecycleApprovalRequestCreate,

		[EventTypeInfo("29C07331-A9B7-42CE-A948-F917895FAB5B", "Approval Request Assignee Change",
			StreamTemplate = "Approval Request for {ItemWebLink} processed and assigned to next approval group{CreatorNote}",
			ParentEvent = EventTypeCommon.LifecycleApprovalRequest)]
		LifecycleApprovalRequestAssigneChange,

		[EventTypeInfo("F13F6E77-153D-4D62-B4B3-C80B56CD6CBC", "Approval Request Reject",
			StreamTemplate = "Approval Request for {ItemWebLink} rejected{CreatorNote}",
			ParentEvent = EventTypeCommon.LifecycleApprovalRequest)]
		LifecycleApprovalRequestReject,

		[EventTypeInfo("FA1687D2-2F40-447A-9502-E5B9AAE57D97", "Approval Request Complete",
			StreamTemplate = "Approval Request for {ItemWebLink} completed{CreatorNote}",
			ParentEvent = EventTypeCommon.LifecycleApprovalRequest)]
		LifecycleApprovalRequestComplete,

		[EventTypeInfo("E8C92CCD-E060-40C1-8F61-D55CEEC3CE2A", "Approval Request Cancel",
			StreamTemplate = "Approval Request for {ItemWebLink} cancelled{CreatorNote}",
			ParentEvent = EventTypeCommon.LifecycleApprovalRequest)]
		LifecycleApprovalRequestCancel,

		/// <summary>
		/// Same wording as LifecycleApprovalRequestCreate with a "Reminder - " prefix.
		/// </summary>
		[EventTypeInfo("CAE00E5E-1ACB-467C-8D1B-DA2D11C1033C", "Approval Request Remind",
			StreamTemplate = "Reminder - New Approval Request for {ItemWebLink} to review{CreatorNote}",
			ParentEvent = EventTypeCommon.LifecycleApprovalRequest)]
		LifecycleApprovalRequestRemind,

		#endregion

		#region Unread

		/// <summary>
		/// Unread is a standalone group header with no parent and no template.
		/// </summary>
		[EventTypeInfo("1F2F0F53-6EEC-4AA7-A890-025447229915", "Unread")]
		Unread,

		#endregion
	}
}
