using System.Collections.Generic;
using System.Linq;

using com.ibm.team.repository.common;
using com.ibm.team.repository.client;

using com.ibm.team.filesystem.client;

using com.ibm.team.workitem.ui.dialogs.workitemselection;
using com.ibm.team.workitem.ui.explorer.attributes;


namespace com.ibm.team.scm.workitem.util
{
	/// <summary>
	/// Work item helpers shared by the associate and the check-in and deliver steps.
	/// </summary>
	public class ScmWorkItemUtil
	{
		/// <summary>
		/// Puts each work item into the selection dialog's history; null adds nothing.
		/// </summary>
		public static void AddWorkItemsToHistory(WorkItemSummary[] workItems)
		{
			if (workItems == null)
			{
				return;
			}
			foreach (WorkItemSummary workItem in workItems)
			{
				WorkItemSelectionDialog.AddToHistory(workItem);
			}
		}

		/// <summary>
		/// True when some change set has no linked work item.
		/// </summary>
		public static bool ShouldAskForNewWorkItems(OutgoingFileSyncInformation[] outgoingChangeSetInfos)
		{
			return outgoingChangeSetInfos.Any(info => info.workItemInfos == null || info.workItemInfos.Length == 0);
		}

		/// <summary>
		/// Lets the user pick work items from the repository of the first change set; null when the
		/// selection dialog is dismissed.
		/// </summary>
		public static WorkItemSummary[] GetNewWorkItemsForAssociation(OutgoingFileSyncInformation[] outgoingChangeSetInfos)
		{
			ITeamRepository repository = TeamPlatform.GetTeamRepositoryClient().GetTeamRepository(outgoingChangeSetInfos[0].sourceRepositoryURI);
			IList<WorkItemSummary> wiSummaryList = WorkItemSelectionDialog.GetWorkItems(null, repository);
			return wiSummaryList == null ? null : wiSummaryList.ToArray();
		}
	}
}
