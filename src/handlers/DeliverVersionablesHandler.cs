/*
 * Delivers the undelivered change sets of the sandbox's workspace that hold any of the given files
 * or folders. The constructor only stores the sandbox and the versionables.
 * ExecuteCommandExplicitly hands a progress dialog to an operation runner. The runner's operation
 * looks the change sets up and delivers their ids, and its completion step reports any error.
 */
using System;
using System.Linq;

using com.ibm.team.filesystem.client;

using com.ibm.team.foundation.core.operationrunner;
using com.ibm.team.foundation.ui;
using com.ibm.team.foundation.ui.operationrunner;

using com.ibm.team.scm.ui.util;
using com.ibm.team.scm.workitem.resources;


namespace com.ibm.team.scm.workitem.handlers
{
	/// <summary>
	/// Delivers the outgoing change sets that hold the given files or folders.
	/// </summary>
	public class DeliverVersionablesHandler
	{
		private string sandbox;
		private string[] versionables;

		public DeliverVersionablesHandler(string sandbox, string[] versionables)
		{
			this.sandbox = sandbox;
			this.versionables = versionables;
		}

		/// <summary>
		/// Runs the delivery behind its own progress dialog.
		/// </summary>
		public void ExecuteCommandExplicitly(object parameter)
		{
			ProgressMonitorDialog progress = new ProgressMonitorDialog(null, ScmWorkItemLibraryResources.Deliver);
			OperationRunner<object, object> obtain = new OperationRunner<object, object>(progress);
			obtain.IsBlocking = true;
			obtain.CanCancel = true;

			obtain.Run(
				delegate(object obj, IProgressMonitor monitor)
				{
					try
					{
						// The lookup and the delivery each claim 50 of these 100 ticks, and each
						// hands its ticks to this monitor when it is done.
						monitor = ProgressMonitorUtil.BeginWork(monitor, ScmWorkItemLibraryResources.DeliverInProgress, 100);
						OutgoingFileSyncInformation[] outgoingChangeSetInfos = FilesystemUtil.GetOutgoingChangeSetInfo(new SubProgressMonitor(monitor, 50), versionables, sandbox);
						// If no change set holds a versionable, Deliver gets an empty id array.
						FilesystemClient.DefaultInstance.Deliver(sandbox, outgoingChangeSetInfos.Select(info => info.changesetId).ToArray(), new SubProgressMonitor(monitor, 50));
						return null;
					}
					finally
					{
						// This runs even when the lookup or the delivery throws, before the
						// completion step sees the error.
						monitor.Done();
					}
				},
				null,
				delegate(object obj, object nullObj, bool isCancelled, Exception e)
				{
					// A cancel arrives here as isCancelled with no exception, and it is dropped
					// silently.
					if (isCancelled)
					{
						return;
					}
					if (e != null)
					{
						// An unshared sandbox, for example, fails the lookup and is reported here
						// under the Deliver title.
						ExceptionHandler.Handle(ScmWorkItemLibraryResources.Deliver, ScmWorkItemLibraryResources.DeliverError, e);
					}
				}
			);
		}
	}
}
