/*
 * Checks in files from a sandbox and delivers them, optionally updating the change-set comment and
 * linking work items first. CheckInAndDeliver reads the share's properties and makes sure its
 * repository is connected and logged in. CheckInAndDeliverWithProgress then checks in each file,
 * collects the committed change-set IDs and turns them into outgoing change-set info. Its
 * completion callback asks for a comment and work items, then AddCommentWIAndDeliverWithProgress
 * applies both in one progress run. Only if that run neither fails nor is cancelled does it record
 * the work items and start delivery. Each stage is chained from the completion callback of the one
 * before, so a cancel or early return at any stage stops the rest.
 */
using com.ibm.team.filesystem.client;
using com.ibm.team.filesystem.common.exceptions;
using com.ibm.team.filesystem.rest.client.changeset;
using com.ibm.team.filesystem.rest.client.resource;
using com.ibm.team.foundation.core.operationrunner;
using com.ibm.team.foundation.ui;
using com.ibm.team.foundation.ui.operationrunner;
using com.ibm.team.process.ui.authentication;
using com.ibm.team.repository.common;
using System;
using System.Collections.Generic;
using System.Linq;

using com.ibm.team.scm.ui.util;
using com.ibm.team.scm.workitem.handlers;
using com.ibm.team.scm.workitem.resources;
using com.ibm.team.workitem.ui.explorer.attributes;
using System.Windows;
using System.Windows.Threading;
using System.Diagnostics;
using com.ibm.team.RTC.NET.diagnostic;

namespace com.ibm.team.scm.workitem.util
{
    public class CheckInDeliverUtility
    {
        /// <summary>
        /// sharedir is the path whose resource properties are read. A path that is not shared, or a
        /// repository the user is not logged in to, ends the flow without any check-in.
        /// </summary>
        public static void CheckInAndDeliver(string sandbox, string sharedir, string[] files)
        {
            ProgressMonitorDialog progress = new ProgressMonitorDialog(null, ScmWorkItemLibraryResources.CheckInDeliver);
            OperationRunner<FilesystemUtil.GetResourcePropertiesArgs, ResourcePropertiesDTO> obtain = new OperationRunner<FilesystemUtil.GetResourcePropertiesArgs, ResourcePropertiesDTO>(progress);
            obtain.Run(
                FilesystemUtil.DoGetResourceProperties,
                new FilesystemUtil.GetResourcePropertiesArgs(sandbox, sharedir),               
                delegate(FilesystemUtil.GetResourcePropertiesArgs args, ResourcePropertiesDTO properties, bool isCancelled, Exception error)
                {
                    if (isCancelled)
                    {
                        return;
                    }

                    if (error != null)
                    {
                        // An out-of-sync workspace gets its own warning instead of the generic
                        // error dialog. Either way the callback goes on to the properties check,
                        // which needs non-null properties.
                        if (error is WorkspaceOutofSyncException)
                        {
                            FilesystemUtil.WarnOutOfSyncWorkspaces(error as WorkspaceOutofSyncException);
                        }
                        else
                        {
                            ExceptionHandler.Handle(ScmWorkItemLibraryResources.CheckInDeliver, ScmWorkItemLibraryResources.CheckInDeliverError, error);
                        }
                    }

                    if (properties != null && properties.Shared)
                    {
                        // The share carries only a repository ID, so the URL is looked up first.
                        // Validation runs against the current thread's dispatcher.
                        string repositoryUrl = FilesystemClient.DefaultInstance.GetRepositoryUrl(properties.Share.RepositoryId);
                        ITeamRepository repository = RepositoryConnectionUtils.ValidateRepositoryConnection(Dispatcher.CurrentDispatcher, repositoryUrl);
                        if (RepositoryConnectionUtils.IsRepoLoggedIn(repository))
                        {
                            CheckInAndDeliverWithProgress(sandbox, sharedir, files);
                        }
                    }
                }
            );
        }

        internal static void CheckInAndDeliverWithProgress(string sandbox, string sharedir, string[] files)
        {
            RTCTrace.Msg(TraceLevel.Info, "CheckInAndDeliverWithProgress : Enter");

            ProgressMonitorDialog progress = new ProgressMonitorDialog(null, ScmWorkItemLibraryResources.CheckInDeliver);
            OperationRunner<Object, OutgoingFileSyncInformation[]> obtain = new OperationRunner<Object, OutgoingFileSyncInformation[]>(progress);

            obtain.Run(
                delegate(Object obj, IProgressMonitor monitor)
                {
                    try
                    {
                        // The total is 50 units. Each file gives 1 unit to its check-in and then
                        // adds 10 more, and the final lookup takes another 50.
                        monitor = ProgressMonitorUtil.BeginWork(monitor, ScmWorkItemLibraryResources.CheckinInProgress, 50);

                        FilesystemClient fsClient = FilesystemClient.DefaultInstance;

                        List<string> outgoingChangeSetIDs = new List<string>();
                        foreach (string file in files)
                        {
                            CheckInResultDTO checkInResult = fsClient.CheckInChanges(sandbox, file, new SubProgressMonitor(monitor, 1));
                            // A cancelled check-in, or one with no committed change sets, adds no
                            // IDs, and the loop still goes on to the next file.
                            if (!checkInResult.Cancelled && checkInResult.ChangeSetsCommitted != null)
                            {
                                outgoingChangeSetIDs.AddRange(checkInResult.ChangeSetsCommitted);
                            }
                            monitor.Worked(10);
                            ProgressMonitorUtil.CheckCancel(monitor);
                        }

                        // get outgoing change set info
                        return FilesystemUtil.GetOutgoingChangeSetInfoFromChangeSetIds(new SubProgressMonitor(monitor, 50), outgoingChangeSetIDs.ToArray());
                    }
                    finally
                    {
                        monitor.Done();
                    }
                },
                null,
                delegate(Object obj, OutgoingFileSyncInformation[] outgoingChangeSetInfo, bool isCancelled, Exception e)
                {
                    if (isCancelled)
                    {
                        return;
                    }
                    if (e != null)
                    {
                        ExceptionHandler.Handle(ScmWorkItemLibraryResources.CheckInDeliver, ScmWorkItemLibraryResources.CheckInDeliverError, e);
                    }

                    if (outgoingChangeSetInfo == null)
                    {
                        RTCTrace.Msg(TraceLevel.Info, "CheckInAndDeliverWithProgress : Outgoing changeset information is null");
                        return;
                    }
                    if (outgoingChangeSetInfo.Length == 0)
                    {
                        RTCTrace.Msg(TraceLevel.Info, "CheckInAndDeliverWithProgress : Outgoing changeset information is empty");
                        return;
                    }

                    // Only the first change set's comment is offered as the starting text, even
                    // when several change sets were committed.
                    string outgoingChangeSetComment = "";
                    if (outgoingChangeSetInfo[0] != null)
                    {
                        outgoingChangeSetComment = outgoingChangeSetInfo[0].changeSetComment;
                    }

                    // This stays null when no comment is asked for, and null makes
                    // AddCommentWIAndDeliverWithProgress leave the comments untouched.
                    string newChangeSetComment = null;
                    if (ChangeSetCheckinParms.DefaultInstance.AskForCheckinComment)
                    {
                        FilesystemUtil.GetChangeSetComment(outgoingChangeSetComment, out newChangeSetComment);
                    }

                    WorkItemSummary[] wiSummaryList = null;
                    if (ScmWorkItemUtil.ShouldAskForNewWorkItems(outgoingChangeSetInfo))
                    {
                        wiSummaryList = ScmWorkItemUtil.GetNewWorkItemsForAssociation(outgoingChangeSetInfo);

                        // When work items were expected but none were picked, the user must
                        // confirm delivering without links. No stops the flow before the comment
                        // is set or delivery starts; Yes continues with a null or empty list.
                        if (wiSummaryList == null || wiSummaryList.Length == 0)
                        {
                            MessageBoxResult result = MessageDialog.YesNo(ScmWorkItemLibraryResources.Deliver, ScmWorkItemLibraryResources.Deliver_Not_Associate_Question, MessageBoxResult.No);
                            if (result == MessageBoxResult.No)
                            {
                                return;
                            }
                        }
                    }

                    AddCommentWIAndDeliverWithProgress(sandbox, files, newChangeSetComment, wiSummaryList, outgoingChangeSetInfo);
                }
            );
        }

        /// <summary>
        /// changeSetComment and wiSummaryList are optional; a null value skips the matching step.
        /// </summary>
        public static void AddCommentWIAndDeliverWithProgress(string sandbox, string[] files, string changeSetComment, WorkItemSummary[] wiSummaryList, OutgoingFileSyncInformation[] outgoingChangeSetInfos)
        {
            ProgressMonitorDialog progress = new ProgressMonitorDialog(null, ScmWorkItemLibraryResources.CheckInDeliver);
            OperationRunner<object, object> obtain = new OperationRunner<object, object>(progress);

            obtain.Run(
                (object obj, IProgressMonitor monitor) =>
                {
                    // The comment is applied to the whole outgoing array before any work items are
                    // linked.
                    if (changeSetComment != null)
                    {
                        monitor = ProgressMonitorUtil.BeginWork(monitor, ScmWorkItemLibraryResources.EditingChangeSetCommentProgress, 1);
                        FilesystemUtil.SetChangeSetComment(new SubProgressMonitor(monitor, 50), outgoingChangeSetInfos, changeSetComment);
                    }

                    if (wiSummaryList != null)
                    {
                        // An empty array still reaches AssociateWorkItems, whose loops then make
                        // no calls.
                        monitor = ProgressMonitorUtil.BeginWork(monitor, ScmWorkItemLibraryResources.AssociatingWorkItemsInProgress, 1);
                        AssociateRemoveWorkItemUtility.AssociateWorkItems(new SubProgressMonitor(monitor, 50), outgoingChangeSetInfos, wiSummaryList);
                    }

                    return null;
                },
                null,
                delegate(object obj, object nullObj, bool isCancelled, Exception e)
                {
                    if (isCancelled)
                    {
                        return;
                    }
                    // A failure while setting the comment or linking work items returns here, so
                    // delivery starts only after both steps have succeeded.
                    if (e != null)
                    {
                        ExceptionHandler.Handle(ScmWorkItemLibraryResources.CheckInDeliver, ScmWorkItemLibraryResources.CheckInDeliverError, e);
                        return;
                    }

                    // The list may be null when no work items were asked for.
                    ScmWorkItemUtil.AddWorkItemsToHistory(wiSummaryList);

                    // Delivery covers the original files in the sandbox, not the change-set IDs
                    // collected during check-in.
                    DeliverVersionablesHandler handler = new DeliverVersionablesHandler(sandbox, files);
                    handler.ExecuteCommandExplicitly(null);
                }
            );
        }
    }
}
