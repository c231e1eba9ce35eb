/*
 * Checks the rules the jobs rest on. These are cancelling between links, the cases where
 * associating links nothing, and the checks that stop check in and deliver before any check-in.
 * They also cover when new work items are asked for, and delivering with no new comment or work
 * items. A private monitor reports a cancel once anything has been reported as worked.
 */
using System;
using System.Linq;
using System.IO;
using com.ibm.team.filesystem.client;
using com.ibm.team.foundation.core.operationrunner;
using com.ibm.team.scm.workitem.resources;
using com.ibm.team.scm.workitem.util;
using com.ibm.team.workitem.ui.dialogs.workitemselection;
using Xunit;

namespace tests
{
	/// <summary>
	/// The rules, branches and error paths that the jobs rest on.
	/// </summary>
	public class RuleTests
	{
		/// <summary>
		/// The monitor is not cancelled until the first Worked call. A job that reports work after
		/// each link therefore sees the cancel only after the first one.
		/// </summary>
		private class CancelledAfterFirstWorked : IProgressMonitor
		{
			public bool IsCanceled { get; private set; }

			public void BeginTask(string name, int totalWork)
			{
			}

			public void Worked(int work)
			{
				IsCanceled = true;
			}

			public void Done()
			{
			}
		}

		[Fact]
		public void CancelStopsLinkingAndUnlinkingAfterTheFirstWorkItem()
		{
			using Sandbox sandbox = new Sandbox(true, "a.txt");
			sandbox.CheckIn();
			ChangeSet changeSet = sandbox.ChangeSets.Single();

			// Two work items are offered, but only the first is linked before the cancel throws.
			Assert.Throws<OperationCanceledException>(() => AssociateRemoveWorkItemUtility.AssociateWorkItems(new CancelledAfterFirstWorked(), sandbox.Outgoing(), sandbox.Repository.WorkItems.Take(2).ToArray()));
			Assert.Equal(new[] { "1" }, changeSet.WorkItemIds);

			// The change set now holds 1 and 2, and both are offered for removal. The cancel lets
			// only 1 go, so 2 remains.
			changeSet.WorkItemIds.Add("2");
			OutgoingFileSyncInformation info = sandbox.Outgoing().Single();
			Assert.Throws<OperationCanceledException>(() => AssociateRemoveWorkItemUtility.RemoveWorkItems(new CancelledAfterFirstWorked(), info, info.workItemInfos));
			Assert.Equal(new[] { "2" }, changeSet.WorkItemIds);
		}

		[Fact]
		public void AssociateLinksNothingWithoutAnActiveChangeSetASelectionOrAShare()
		{
			using Sandbox sandbox = new Sandbox(true, "a.txt");
			sandbox.CheckIn();
			ChangeSet changeSet = sandbox.ChangeSets.Single();
			changeSet.Active = false;
			StringReader input = sandbox.Answer("1");
			AssociateRemoveWorkItemUtility.AssociateWorkItemsWithProgress(sandbox.Files, sandbox.Folder);
			// The answer "1" is still unread, so no selection prompt was shown for an inactive
			// change set.
			Assert.Equal("1", input.ReadLine());

			changeSet.Active = true;
			// An empty answer picks nothing, so nothing is linked and nothing is added to the
			// history.
			sandbox.Answer("");
			AssociateRemoveWorkItemUtility.AssociateWorkItemsWithProgress(sandbox.Files, sandbox.Folder);
			Assert.Empty(changeSet.WorkItemIds);
			Assert.Empty(WorkItemSelectionDialog.History.Intersect(sandbox.Repository.WorkItems));

			using Sandbox unshared = new Sandbox(false, "a.txt");
			input = unshared.Answer("1");
			AssociateRemoveWorkItemUtility.AssociateWorkItemsWithProgress(unshared.Files, unshared.Folder);
			// The unshared sandbox writes the associate error and again leaves the answer unread.
			Assert.Contains(ScmWorkItemLibraryResources.ErrorAssociateWorkItem, unshared.Error.ToString());
			Assert.Equal("1", input.ReadLine());
		}

		[Fact]
		public void CheckInAndDeliverStopsBeforeCheckInWhenLoggedOutOutOfSyncOrUnshared()
		{
			using Sandbox sandbox = new Sandbox(true, "a.txt");
			// The repository starts logged out, so nothing is checked in.
			CheckInDeliverUtility.CheckInAndDeliver(sandbox.Folder, sandbox.Folder, sandbox.Files);
			Assert.Empty(sandbox.ChangeSets);

			sandbox.Repository.Login();
			// The resource lookup for an out-of-sync workspace throws "Workspace <id> is out of
			// sync". The test expects this as a warning, not the general check-in-and-deliver
			// error.
			FilesystemClient.DefaultInstance.OutOfSyncWorkspaces.Add(sandbox.WorkspaceId);
			CheckInDeliverUtility.CheckInAndDeliver(sandbox.Folder, sandbox.Folder, sandbox.Files);
			Assert.Empty(sandbox.ChangeSets);
			Assert.Contains(sandbox.WorkspaceId + " is out of sync", sandbox.Error.ToString());
			Assert.DoesNotContain(ScmWorkItemLibraryResources.CheckInDeliverError, sandbox.Error.ToString());

			using Sandbox unshared = new Sandbox(false, "a.txt");
			unshared.Repository.Login();
			CheckInDeliverUtility.CheckInAndDeliver(unshared.Folder, unshared.Folder, unshared.Files);
			// An unshared, logged-in sandbox stops without writing any error.
			Assert.Empty(unshared.Error.ToString());
		}

		[Fact]
		public void ShouldAskForNewWorkItemsWhenAChangeSetHasNoLink()
		{
			OutgoingFileSyncInformation linked = new OutgoingFileSyncInformation { workItemInfos = new[] { new WorkItemInfo { WorkItemId = "1" } } };
			OutgoingFileSyncInformation unlinked = new OutgoingFileSyncInformation { workItemInfos = new WorkItemInfo[0] };

			// One change set with an empty list is enough to ask. A null list counts the same way.
			Assert.True(ScmWorkItemUtil.ShouldAskForNewWorkItems(new[] { linked, unlinked }));
			Assert.False(ScmWorkItemUtil.ShouldAskForNewWorkItems(new[] { linked, linked }));
		}

		[Fact]
		public void DeliverWithoutANewCommentOrWorkItemsKeepsTheComment()
		{
			using Sandbox sandbox = new Sandbox(true, "a.txt");
			sandbox.CheckIn();
			ChangeSet changeSet = sandbox.ChangeSets.Single();
			changeSet.Comment = "old comment";

			// A null comment and null work items skip both steps, but the change set is still
			// delivered with its old comment.
			CheckInDeliverUtility.AddCommentWIAndDeliverWithProgress(sandbox.Folder, sandbox.Files, null, null, sandbox.Outgoing());

			Assert.Equal("old comment", changeSet.Comment);
			Assert.Empty(changeSet.WorkItemIds);
			Assert.True(changeSet.Delivered);
		}
	}
}
