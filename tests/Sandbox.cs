using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using com.ibm.team.filesystem.client;
using com.ibm.team.foundation.ui;
using com.ibm.team.repository.client;
using com.ibm.team.repository.common;
using com.ibm.team.scm.ui.util;
using com.ibm.team.workitem.ui.explorer.attributes;
using Xunit;

// The stand-in's state and the console belong to the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace tests
{
	/// <summary>
	/// A folder with real files, its own repository holding work items 1 to 3 (logged out), a
	/// workspace the folder is shared to (unless told not to), and the console's error output.
	/// </summary>
	public class Sandbox : IDisposable
	{
		public readonly string Folder = Path.Combine(Path.GetTempPath(), "scm-workitem-" + Guid.NewGuid());
		public readonly string WorkspaceId = Guid.NewGuid().ToString();
		public readonly ITeamRepository Repository = TeamPlatform.GetTeamRepositoryClient().GetTeamRepository("https://localhost/ccm/" + Guid.NewGuid());
		public readonly StringWriter Error = new StringWriter();
		public readonly string[] Files;

		public Sandbox(bool shared, params string[] names)
		{
			Directory.CreateDirectory(Folder);
			Files = names.Select(name => Path.Combine(Folder, name)).ToArray();
			foreach (string file in Files)
			{
				File.WriteAllText(file, file);
			}
			for (int i = 1; i <= 3; i++)
			{
				Repository.WorkItems.Add(new WorkItemSummary(i.ToString(), "Work item " + i));
			}
			if (shared)
			{
				FilesystemClient.DefaultInstance.Share(Folder, Repository, WorkspaceId);
			}
			Answer("");
			Console.SetError(Error);
		}

		public IEnumerable<ChangeSet> ChangeSets => FilesystemClient.DefaultInstance.ChangeSets.Where(cs => cs.WorkspaceId == WorkspaceId);

		public void CheckIn()
		{
			foreach (string file in Files)
			{
				FilesystemClient.DefaultInstance.CheckInChanges(Folder, file, new ProgressMonitorDialog(null, "check in"));
			}
		}

		public OutgoingFileSyncInformation[] Outgoing() => FilesystemUtil.GetOutgoingChangeSetInfo(null, Files, Folder);

		/// <summary>
		/// What the console prompts read next; the reader tells what they left unread.
		/// </summary>
		public StringReader Answer(string input)
		{
			StringReader reader = new StringReader(input);
			Console.SetIn(reader);
			return reader;
		}

		public void Dispose()
		{
			Directory.Delete(Folder, true);
		}
	}
}
