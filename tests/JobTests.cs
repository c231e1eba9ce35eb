/*
 * Checks the associate, remove and check-in-and-deliver jobs end to end. Each test builds a shared
 * Sandbox with its files and checks them in to one change set. It then runs one job and asserts on
 * that change set's links, comment and delivery, and on the selection history.
 */
using System.Linq;
using com.ibm.team.filesystem.client;
using com.ibm.team.scm.workitem.util;
using com.ibm.team.workitem.ui.dialogs.workitemselection;
using com.ibm.team.workitem.ui.explorer.attributes;
using Xunit;

namespace tests
{
	/// <summary>
	/// The associate, remove and check-in and deliver jobs. The show job ends in a WPF dialog,
	/// which Mono can't run, so it has no test.
	/// </summary>
	public class JobTests
	{
		[Fact]
		public void AssociateLinksThePickedWorkItemsToTheActiveChangeSet()
		{
			using Sandbox sandbox = new Sandbox(true, "a.txt", "b.txt");
			sandbox.CheckIn();
			// The prompt splits on spaces and commas, so "1, 3" picks ids 1 and 3, which the
			// assertions match to the repository's first and third work items.
			sandbox.Answer("1, 3");

			AssociateRemoveWorkItemUtility.AssociateWorkItemsWithProgress(sandbox.Files, sandbox.Folder);

			// Single holds because both files went into the same active change set.
			Assert.Equal(new[] { "1", "3" }, sandbox.ChangeSets.Single().WorkItemIds);
			Assert.Contains(sandbox.Repository.WorkItems[0], WorkItemSelectionDialog.History);
			Assert.Contains(sandbox.Repository.WorkItems[2], WorkItemSelectionDialog.History);
		}

		[Fact]
		public void RemoveUnlinksThePickedWorkItems()
		{
			using Sandbox sandbox = new Sandbox(true, "a.txt");
			sandbox.CheckIn();
			// These links are written straight onto the record. Outgoing reads them back in this
			// order, so Take(2) below is ids 1 and 2.
			sandbox.ChangeSets.Single().WorkItemIds.AddRange(new[] { "1", "2", "3" });
			OutgoingFileSyncInformation info = sandbox.Outgoing().Single();

			AssociateRemoveWorkItemUtility.RemoveWorkItemsWithProgress(info, info.workItemInfos.Take(2).ToArray());

			Assert.Equal(new[] { "3" }, sandbox.ChangeSets.Single().WorkItemIds);
		}

		[Fact]
		public void CheckInDeliverSetsTheCommentLinksTheWorkItemsAndDelivers()
		{
			using Sandbox sandbox = new Sandbox(true, "a.txt", "b.txt");
			sandbox.CheckIn();
			WorkItemSummary[] picked = sandbox.Repository.WorkItems.Take(2).ToArray();

			// The test passes the comment and work items directly, so no prompt is answered.
			CheckInDeliverUtility.AddCommentWIAndDeliverWithProgress(sandbox.Folder, sandbox.Files, "new comment", picked, sandbox.Outgoing());

			ChangeSet changeSet = sandbox.ChangeSets.Single();
			Assert.Equal("new comment", changeSet.Comment);
			Assert.Equal(new[] { "1", "2" }, changeSet.WorkItemIds);
			// The history puts the latest first, so adding 1 and then 2 leaves 2 then 1, which is
			// the picked array reversed.
			Assert.Equal(picked.Reverse(), WorkItemSelectionDialog.History.Take(2));
			Assert.True(changeSet.Delivered);
			// Delivered change sets are no longer outgoing.
			Assert.Empty(sandbox.Outgoing());
		}

		[Fact]
		public void CheckInDeliverStopsWhenLinkingFails()
		{
			using Sandbox sandbox = new Sandbox(true, "a.txt");
			sandbox.CheckIn();
			OutgoingFileSyncInformation[] infos = sandbox.Outgoing();
			// No change set has this id, so linking fails. The assertions then check that the
			// history was left alone and nothing was delivered, which means both steps must come
			// after linking.
			infos[0].changesetId = "gone";
			WorkItemSummary[] picked = sandbox.Repository.WorkItems.Take(1).ToArray();

			CheckInDeliverUtility.AddCommentWIAndDeliverWithProgress(sandbox.Folder, sandbox.Files, null, picked, infos);

			Assert.NotEmpty(sandbox.Error.ToString());
			Assert.DoesNotContain(picked[0], WorkItemSelectionDialog.History);
			Assert.False(sandbox.ChangeSets.Single().Delivered);
		}
	}
}
