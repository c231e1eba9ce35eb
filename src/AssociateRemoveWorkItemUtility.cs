/*
 * Lets the user attach work items to the outgoing change sets behind a set of versionables in a
 * sandbox, see the work items already attached, or detach them. Each public entry point runs a
 * blocking, cancellable fetch of change-set info under a progress dialog. Its completion callback
 * then opens a picker or add/remove dialog. For associate and remove, the callback starts a second
 * progress run that calls FilesystemWorkItemClient once per change set and work item. The
 * progress-free AssociateWorkItems and RemoveWorkItems make the server calls, so they can also run
 * inside another operation's monitor, as the check-in flow does. Work items associated through the
 * progress overload are then added to the work-item history.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;

using com.ibm.team.repository.common;
using com.ibm.team.repository.client;

using com.ibm.team.filesystem.client;

using com.ibm.team.foundation.core.operationrunner;
using com.ibm.team.foundation.ui;
using com.ibm.team.foundation.ui.operationrunner;

using com.ibm.team.scm.ui.util;
using com.ibm.team.scm.workitem.resources;

using com.ibm.team.workitem.ui.dialogs.workitemselection;
using com.ibm.team.workitem.ui.explorer.attributes;

using com.ibm.team.RTC.NET.diagnostic;


namespace com.ibm.team.scm.workitem.util
{
	public class AssociateRemoveWorkItemUtility
	{
		/// <summary>
		/// Entry point for associating. The versionables and sandbox select the active outgoing
		/// change sets, the user picks work items, and every fetched change set is linked to every
		/// picked item.
		/// </summary>
		public static void AssociateWorkItemsWithProgress(string[] versionables, string sandbox)
		{
			ProgressMonitorDialog progress = new ProgressMonitorDialog(null, ScmWorkItemLibraryResources.Associateworkitems);
			OperationRunner<object, OutgoingFileSyncInformation[]> obtain = new OperationRunner<object, OutgoingFileSyncInformation[]>(progress)
			{
				IsBlocking = true,
				CanCancel = true,
			};

			obtain.Run(
				delegate(object obj, IProgressMonitor monitor)
				{
					try
					{
						monitor = ProgressMonitorUtil.BeginWork(monitor, ScmWorkItemLibraryResources.GetChangeSetInfo, 100);
						return FilesystemUtil.GetActiveOutgoingChangeSetInfo(new SubProgressMonitor(monitor, 50), versionables, sandbox);
					}
					finally
					{
						monitor.Done();
					}
				},
				new object(),
				delegate(object obj, OutgoingFileSyncInformation[] outgoingChangeSetInfo, bool isCancelled, Exception e)
				{
					if (isCancelled)
					{
						return;
					}
					if (e != null)
					{
						// Reporting the error does not return. The null check below ends the
						// callback when the fetch produced no result.
						ExceptionHandler.Handle(ScmWorkItemLibraryResources.Associateworkitems, ScmWorkItemLibraryResources.ErrorAssociateWorkItem, e);
					}

					if (outgoingChangeSetInfo == null)
					{
						return;
					}
					if (outgoingChangeSetInfo.Length == 0)
					{
						RTCTrace.Msg(TraceLevel.Warning, "OutgoingChangeSetInfo is of zero length");
						return;
					}

					IList<WorkItemSummary> wiSummaryList = null;
					// The picker is given the repository of the first change set only. A null
					// first entry leaves the list null, so nothing is associated.
					if (outgoingChangeSetInfo[0] != null)
					{
						ITeamRepository repository = TeamPlatform.GetTeamRepositoryClient().GetTeamRepository(outgoingChangeSetInfo[0].sourceRepositoryURI);
						wiSummaryList = WorkItemSelectionDialog.GetWorkItems(null, repository);
					}

					if (wiSummaryList == null)
					{
						return;
					}

					// Hands off to the overload below, which makes the server calls under its own
					// progress dialog.
					AssociateWorkItemsWithProgress(outgoingChangeSetInfo, wiSummaryList.ToArray());
				}
			);
		}

		//associate from selected repositoryWorkspace into selected Work Items
		public static void AssociateWorkItemsWithProgress(OutgoingFileSyncInformation[] syncinfos, WorkItemSummary[] wisummaryArray)
		{
			ProgressMonitorDialog progress = new ProgressMonitorDialog(null, ScmWorkItemLibraryResources.Associateworkitems);
			// The result type is the chosen work items rather than server data, so the completion
			// callback can add them to the history.
			OperationRunner<object, List<WorkItemSummary>> obtain = new OperationRunner<object, List<WorkItemSummary>>(progress);
			obtain.IsBlocking = true;
			obtain.CanCancel = true;

			obtain.Run(
				delegate(object nullObj, IProgressMonitor monitor)
				{
					try
					{
						monitor = ProgressMonitorUtil.BeginWork(monitor, ScmWorkItemLibraryResources.Associteworkitemsprogress, 100);
						// AssociateWorkItems reports into 70 of the 100 units. If it throws, the
						// list below is never built and the completion callback receives no items.
						AssociateWorkItems(new SubProgressMonitor(monitor, 70), syncinfos, wisummaryArray);
						List<WorkItemSummary> items = new List<WorkItemSummary>();
						items.AddRange(wisummaryArray);
						return items;
					}
					finally
					{
						monitor.Done();
					}
				},
				null,
				AssociateWIRunCompleted
			);
		}

		//associate from selected repositoryWorkspace into selected Work Items
		public static void AssociateWorkItems(IProgressMonitor monitor, OutgoingFileSyncInformation[] syncinfos, WorkItemSummary[] wisummaryList)
		{
			// A null work-item array returns before BeginWork, so the monitor is never started or
			// marked done. syncinfos must not be null, because the loop below enumerates it.
			if (wisummaryList == null)
			{
				return;
			}

			monitor = ProgressMonitorUtil.BeginWork(monitor, ScmWorkItemLibraryResources.Associteworkitemsprogress, 100);
			try
			{
				// unit is each work item's share of the 100 units: 4 items give 25, 3 give 33, and
				// 150 give 0, which is raised to 1. The default of 10 survives only for an empty
				// array, where the inner loop never runs.
				int unit = 10;
				if (wisummaryList.Length > 0)
				{
					unit = (100 / wisummaryList.Length);
					if (unit <= 0)
					{
						unit = 1;
					}
				}

				// Every change set is paired with every work item, so 2 change sets and 3 items
				// make 6 AddWorkItem calls.
				foreach (OutgoingFileSyncInformation syncInfo in syncinfos)
				{
					foreach (WorkItemSummary wiSummary in wisummaryList)
					{
						FilesystemWorkItemClient.DefaultInstance.AddWorkItem(syncInfo.sourceRepositoryURI, syncInfo.sourceWorkspaceId, syncInfo.changesetId, wiSummary.ItemId, new SubProgressMonitor(monitor, unit));
						monitor.Worked(unit);
						// Cancellation is checked after each call, and this method does not undo
						// pairs that were already linked.
						ProgressMonitorUtil.CheckCancel(monitor);
					}
				}
			}
			finally
			{
				monitor.Done();
			}
		}

		/// <summary>
		/// Completion for the associate run. It reports any error first and writes to the history
		/// only when a list came back.
		/// </summary>
		private static void AssociateWIRunCompleted(object obj, List<WorkItemSummary> wiSummaryList, bool isCancelled, Exception e)
		{
			if (isCancelled)
			{
				return;
			}
			if (e != null)
			{
				ExceptionHandler.Handle(ScmWorkItemLibraryResources.Associateworkitems, ScmWorkItemLibraryResources.ErrorAssociateWorkItem, e);
			}
			if (wiSummaryList == null)
			{
				return;
			}
			ScmWorkItemUtil.AddWorkItemsToHistory(wiSummaryList.ToArray());
		}

		/// <summary>
		/// Shows the work items already linked to each outgoing change set. Unlike associate and
		/// remove, it fetches with GetOutgoingChangeSetInfo rather than the Active variant, and it
		/// changes nothing on the server afterwards.
		/// </summary>
		public static void ShowWorkItems(string[] versionables, string sandbox, string commandDescription)
		{
			ProgressMonitorDialog progress = new ProgressMonitorDialog(null, ScmWorkItemLibraryResources.AssociatedWorkItems);
			OperationRunner<object, OutgoingFileSyncInformation[]> obtain = new OperationRunner<object, OutgoingFileSyncInformation[]>(progress);
			obtain.IsBlocking = true;
			obtain.CanCancel = true;

			obtain.Run(
				delegate(object obj, IProgressMonitor monitor)
				{
					try
					{
						monitor = ProgressMonitorUtil.BeginWork(monitor, ScmWorkItemLibraryResources.AssociatedWorkItems, 100);
						return FilesystemUtil.GetOutgoingChangeSetInfo(new SubProgressMonitor(monitor, 80), versionables, sandbox);
					}
					finally
					{
						monitor.Done();
					}
				},
				new object(),
				delegate(object obj, OutgoingFileSyncInformation[] outgoingChangeSetInfos, bool isCancelled, Exception e)
				{
					if (isCancelled)
					{
						return;
					}
					if (e != null)
					{
						ExceptionHandler.Handle(ScmWorkItemLibraryResources.AssociatedWorkItems, ScmWorkItemLibraryResources.OutgoingChangeSetError, e);
					}

					if (outgoingChangeSetInfos == null)
					{
						return;
					}
					if (outgoingChangeSetInfos.Length == 0)
					{
						RTCTrace.Msg(TraceLevel.Warning, "OutgoingChangeSetInfo is of zero length");
						return;
					}

					// Dialogs open one after another, one per change set, each bound to that
					// change set's own repository URI.
					foreach (OutgoingFileSyncInformation outgoingChangeSetInfo in outgoingChangeSetInfos)
					{
						AddRemoveWorkItemDialog dialog = new AddRemoveWorkItemDialog(null, outgoingChangeSetInfo.sourceRepositoryURI, commandDescription, false);
						dialog.ShowWorkItems(outgoingChangeSetInfo.workItemInfos);
					}
				}
			);
		}

		/// <summary>
		/// Lets the user drop links from each active outgoing change set. Each change set gets its
		/// own dialog and, when anything was removed, its own progress run.
		/// </summary>
		public static void RemoveWorkItems(string[] versionables, string sandbox, string commandDescription)
		{
			ProgressMonitorDialog progress = new ProgressMonitorDialog(null, ScmWorkItemLibraryResources.RemoveWorkItems);
			OperationRunner<object, OutgoingFileSyncInformation[]> obtain = new OperationRunner<object, OutgoingFileSyncInformation[]>(progress);
			obtain.IsBlocking = true;
			obtain.CanCancel = true;

			obtain.Run(
				delegate(object obj, IProgressMonitor monitor)
				{
					try
					{
						monitor = ProgressMonitorUtil.BeginWork(monitor, ScmWorkItemLibraryResources.RemoveWorkItemsInProgress, 100);
						return FilesystemUtil.GetActiveOutgoingChangeSetInfo(new SubProgressMonitor(monitor, 80), versionables, sandbox);
					}
					finally
					{
						monitor.Done();
					}
				},
				new object(),
				delegate(object obj, OutgoingFileSyncInformation[] outgoingChangeSetInfos, bool isCancelled, Exception e)
				{
					if (isCancelled)
					{
						return;
					}
					if (e != null)
					{
						ExceptionHandler.Handle(ScmWorkItemLibraryResources.RemoveWorkItems, ScmWorkItemLibraryResources.ErrorRemoveWorkItem, e);
					}

					if (outgoingChangeSetInfos == null)
					{
						return;
					}
					if (outgoingChangeSetInfos.Length == 0)
					{
						RTCTrace.Msg(TraceLevel.Warning, "OutgoingChangeSetInfo is of zero length");
						return;
					}

					foreach (OutgoingFileSyncInformation outgoingChangeSetInfo in outgoingChangeSetInfos)
					{
						AddRemoveWorkItemDialog dialog = new AddRemoveWorkItemDialog(null, outgoingChangeSetInfo.sourceRepositoryURI, commandDescription, true);
						// The last constructor argument is true here and false in ShowWorkItems.
						// Only a non-empty result leads to RemoveWorkItemsWithProgress, so an
						// empty one skips the server work for this change set.
						WorkItemInfo[] removedWorkItems = dialog.GetRemovedWorkItems(outgoingChangeSetInfo.workItemInfos);
						if (removedWorkItems.Length != 0)
						{
							RemoveWorkItemsWithProgress(outgoingChangeSetInfo, removedWorkItems);
						}
					}
				}
			);
		}

		/// <summary>
		/// Runs RemoveWorkItems for one change set under its own progress dialog and gives it all
		/// 100 units. IsBlocking and CanCancel are left at the runner's defaults.
		/// </summary>
		public static void RemoveWorkItemsWithProgress(OutgoingFileSyncInformation outgoingSyncInfo, WorkItemInfo[] removedWorkItems)
		{
			ProgressMonitorDialog progress = new ProgressMonitorDialog(null, ScmWorkItemLibraryResources.RemoveWorkItems);
			OperationRunner<object, object> obtain = new OperationRunner<object, object>(progress);

			obtain.Run(
				(object nullObj, IProgressMonitor monitor) =>
				{
					try
					{
						monitor = ProgressMonitorUtil.BeginWork(monitor, ScmWorkItemLibraryResources.RemoveWorkItemsInProgress, 100);
						RemoveWorkItems(new SubProgressMonitor(monitor, 100), outgoingSyncInfo, removedWorkItems);
						return null;
					}
					finally
					{
						monitor.Done();
					}
				},
				new object(),
				delegate(object obj, object nullobj, bool cancelled, Exception error)
				{
					// Nothing is added to the history after a removal; only errors are reported.
					if (cancelled)
					{
						return;
					}
					if (error != null)
					{
						ExceptionHandler.Handle(ScmWorkItemLibraryResources.RemoveWorkItems, ScmWorkItemLibraryResources.ErrorRemoveWorkItem, error);
					}
				}
			);
		}

		//remove from selected repositoryWorkspace from selected Work Items
		public static void RemoveWorkItems(IProgressMonitor monitor, OutgoingFileSyncInformation outgoingSyncInfo, WorkItemInfo[] removedWorkItems)
		{
			// removedWorkItems must not be null. The unit arithmetic matches AssociateWorkItems;
			// for example, 5 items give 20 units each.
			monitor = ProgressMonitorUtil.BeginWork(monitor, ScmWorkItemLibraryResources.RemoveWorkItemsInProgress, 100);
			try
			{
				int unit = 10;
				if (removedWorkItems.Length > 0)
				{
					unit = (100 / removedWorkItems.Length);
					if (unit <= 0)
					{
						unit = 1;
					}
				}

				foreach (WorkItemInfo removedInfo in removedWorkItems)
				{
					FilesystemWorkItemClient.DefaultInstance.RemoveWorkItem(outgoingSyncInfo.sourceRepositoryURI, outgoingSyncInfo.sourceWorkspaceId, outgoingSyncInfo.changesetId, removedInfo.WorkItemId, new SubProgressMonitor(monitor, unit));
					monitor.Worked(unit);
					ProgressMonitorUtil.CheckCancel(monitor);
				}
			}
			finally
			{
				monitor.Done();
			}
		}

	}
}
