/*
 * Drives the work item and delivery jobs from the console. The first argument is the sandbox
 * folder and the second a file of work items, one "id summary" per line. It puts those work items
 * on one repository, logs in and shares the sandbox. It then reads commands from standard input
 * until the input ends; each command is a verb followed by file names relative to the sandbox.
 * After every known command it prints each change set that the file-system client holds.
 */
using System;
using System.IO;
using System.Linq;

using com.ibm.team.filesystem.client;
using com.ibm.team.foundation.ui;
using com.ibm.team.repository.client;
using com.ibm.team.repository.common;
using com.ibm.team.scm.workitem.util;
using com.ibm.team.workitem.ui.explorer.attributes;

namespace example
{
	/// <summary>
	/// Does the client shell's part on the stand-in: example.exe SANDBOX WORKITEMS, then one command a
	/// line on standard input: checkin, associate, show, remove or deliver, and the files.
	/// </summary>
	public class Program
	{
		public static void Main(string[] args)
		{
			string sandbox = Path.GetFullPath(args[0]);
			ITeamRepository repository = TeamPlatform.GetTeamRepositoryClient().GetTeamRepository("https://localhost:9443/ccm");
			// Blank lines are skipped. Splitting into at most two parts keeps spaces in the
			// summary: "3 Fix the build" gives id "3" and summary "Fix the build", and "7" alone
			// gives summary "".
			foreach (string line in File.ReadAllLines(args[1]).Where(line => line.Trim().Length > 0))
			{
				string[] idAndSummary = line.Trim().Split(new char[] { ' ' }, 2);
				repository.WorkItems.Add(new WorkItemSummary(idAndSummary[0], idAndSummary.Length > 1 ? idAndSummary[1] : ""));
			}
			// Logging in is needed first: RuleTests shows that check in and deliver on a
			// logged-out repository checks nothing in.
			repository.Login();
			// Every command needs this share, because the client throws for a sandbox that is not
			// shared.
			FilesystemClient.DefaultInstance.Share(sandbox, repository, "example-workspace");

			string command;
			while ((command = Console.ReadLine()) != null)
			{
				string[] words = command.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
				if (words.Length == 0)
				{
					continue;
				}
				// Path.Combine returns a file name unchanged when it is already absolute.
				string[] files = words.Skip(1).Select(file => Path.Combine(sandbox, file)).ToArray();
				switch (words[0])
				{
					case "checkin":
						foreach (string file in files)
						{
							// Each file gets its own check-in. All of them land in the workspace's
							// one active, undelivered change set, and a file whose content is
							// unchanged commits nothing.
							FilesystemClient.DefaultInstance.CheckInChanges(sandbox, file, new ProgressMonitorDialog(null, "Check in"));
						}
						break;
					case "associate":
						AssociateRemoveWorkItemUtility.AssociateWorkItemsWithProgress(files, sandbox);
						break;
					case "show":
						AssociateRemoveWorkItemUtility.ShowWorkItems(files, sandbox, "Show work items");
						break;
					case "remove":
						AssociateRemoveWorkItemUtility.RemoveWorkItems(files, sandbox, "Remove work items");
						break;
					case "deliver":
						CheckInDeliverUtility.CheckInAndDeliver(sandbox, sandbox, files);
						break;
					default:
						Console.WriteLine("Unknown command: {0}", words[0]);
						// Continue rather than break, so an unknown command prints no change sets.
						continue;
				}

				foreach (ChangeSet changeSet in FilesystemClient.DefaultInstance.ChangeSets)
				{
					// Delivered is tested before Active, so a delivered change set always prints
					// as "delivered".
					Console.WriteLine("{0} {1} \"{2}\" files: {3} work items: {4}", changeSet.Id, changeSet.Delivered ? "delivered" : changeSet.Active ? "active" : "inactive",
						changeSet.Comment, string.Join(" ", changeSet.Files), string.Join(" ", changeSet.WorkItemIds));
				}
			}
		}
	}
}
