// Stand-in for the file-system client, its REST types and the source-control UI utilities, and for
// the daemon and server behind them: shared sandboxes, check-ins, change sets, their work item
// links and delivery live in memory; the comment prompt and the warning are on the console.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using com.ibm.team.filesystem.client;
using com.ibm.team.filesystem.common.exceptions;
using com.ibm.team.filesystem.rest.client.changeset;
using com.ibm.team.filesystem.rest.client.resource;
using com.ibm.team.foundation.core.operationrunner;
using com.ibm.team.repository.client;
using com.ibm.team.repository.common;

namespace com.ibm.team.filesystem.client
{
	public class WorkItemInfo
	{
		public string WorkItemId { get; set; }

		public string Label { get; set; }
	}

	public class OutgoingFileSyncInformation
	{
		public string sourceRepositoryURI;
		public string sourceWorkspaceId;
		public string changesetId;
		public string changeSetComment;
		public WorkItemInfo[] workItemInfos;
	}

	/// <summary>
	/// The server's record of one change set.
	/// </summary>
	public class ChangeSet
	{
		public string Id { get; set; }

		public string RepositoryURI { get; set; }

		public string WorkspaceId { get; set; }

		public string Comment { get; set; }

		/// <summary>
		/// Open for check-ins.
		/// </summary>
		public bool Active { get; set; }

		public bool Delivered { get; set; }

		public List<string> Files = new List<string>();

		public List<string> WorkItemIds = new List<string>();
	}

	internal class SharedSandbox
	{
		public string Folder;
		public ITeamRepository Repository;
		public string WorkspaceId;

		public bool Holds(ChangeSet changeSet)
		{
			return changeSet.RepositoryURI == Repository.RepositoryURI && changeSet.WorkspaceId == WorkspaceId;
		}

		/// <summary>
		/// True when the path is the folder or lies under it.
		/// </summary>
		public static bool IsUnder(string path, string folder)
		{
			return path == folder || path.StartsWith(folder + Path.DirectorySeparatorChar);
		}
	}

	public class FilesystemClient
	{
		public static readonly FilesystemClient DefaultInstance = new FilesystemClient();

		public readonly List<ChangeSet> ChangeSets = new List<ChangeSet>();

		/// <summary>
		/// Ids of the workspaces that are out of sync.
		/// </summary>
		public readonly ISet<string> OutOfSyncWorkspaces = new HashSet<string>();

		private List<SharedSandbox> shares = new List<SharedSandbox>();
		private Dictionary<string, string> checkedInContent = new Dictionary<string, string>();

		public void Share(string sandbox, ITeamRepository repository, string workspaceId)
		{
			shares.Add(new SharedSandbox { Folder = Path.GetFullPath(sandbox), Repository = repository, WorkspaceId = workspaceId });
		}

		/// <summary>
		/// The share holding the path, or null.
		/// </summary>
		internal SharedSandbox FindShare(string path)
		{
			path = Path.GetFullPath(path);
			return shares.FirstOrDefault(share => SharedSandbox.IsUnder(path, share.Folder));
		}

		internal SharedSandbox GetShare(string sandbox)
		{
			SharedSandbox share = FindShare(sandbox);
			if (share == null)
			{
				throw new InvalidOperationException(sandbox + " is not shared");
			}
			return share;
		}

		public string GetRepositoryUrl(string repositoryId)
		{
			return shares.Select(share => share.Repository).First(repository => repository.Id == repositoryId).RepositoryURI;
		}

		/// <summary>
		/// Adds a new or changed file to the workspace's active change set, opening one when there is
		/// none; an unchanged file commits nothing.
		/// </summary>
		public CheckInResultDTO CheckInChanges(string sandbox, string file, IProgressMonitor monitor)
		{
			SharedSandbox share = GetShare(sandbox);
			CheckInResultDTO result = new CheckInResultDTO();
			if (monitor.IsCanceled)
			{
				result.Cancelled = true;
				return result;
			}

			string path = Path.GetFullPath(Path.Combine(sandbox, file));
			string content = File.ReadAllText(path);
			string lastContent;
			if (checkedInContent.TryGetValue(path, out lastContent) && lastContent == content)
			{
				return result;
			}
			checkedInContent[path] = content;

			ChangeSet changeSet = ChangeSets.FirstOrDefault(cs => share.Holds(cs) && cs.Active && !cs.Delivered);
			if (changeSet == null)
			{
				changeSet = new ChangeSet { Id = Guid.NewGuid().ToString(), RepositoryURI = share.Repository.RepositoryURI, WorkspaceId = share.WorkspaceId, Comment = "", Active = true };
				ChangeSets.Add(changeSet);
			}
			if (!changeSet.Files.Contains(path))
			{
				changeSet.Files.Add(path);
			}
			result.ChangeSetsCommitted = new string[] { changeSet.Id };
			return result;
		}

		public void Deliver(string sandbox, string[] changeSetIds, IProgressMonitor monitor)
		{
			GetShare(sandbox);
			foreach (ChangeSet changeSet in ChangeSets.Where(cs => changeSetIds.Contains(cs.Id)))
			{
				changeSet.Delivered = true;
				changeSet.Active = false;
			}
		}
	}

	public class FilesystemWorkItemClient
	{
		public static readonly FilesystemWorkItemClient DefaultInstance = new FilesystemWorkItemClient();

		public void AddWorkItem(string repositoryURI, string workspaceId, string changeSetId, string workItemId, IProgressMonitor monitor)
		{
			List<string> links = GetChangeSet(repositoryURI, workspaceId, changeSetId).WorkItemIds;
			if (!links.Contains(workItemId))
			{
				links.Add(workItemId);
			}
		}

		public void RemoveWorkItem(string repositoryURI, string workspaceId, string changeSetId, string workItemId, IProgressMonitor monitor)
		{
			GetChangeSet(repositoryURI, workspaceId, changeSetId).WorkItemIds.Remove(workItemId);
		}

		private static ChangeSet GetChangeSet(string repositoryURI, string workspaceId, string changeSetId)
		{
			return FilesystemClient.DefaultInstance.ChangeSets.First(cs => cs.Id == changeSetId && cs.RepositoryURI == repositoryURI && cs.WorkspaceId == workspaceId);
		}
	}
}

namespace com.ibm.team.filesystem.common.exceptions
{
	public class WorkspaceOutofSyncException : Exception
	{
		public WorkspaceOutofSyncException(string workspaceId)
			: base("Workspace " + workspaceId + " is out of sync")
		{
		}
	}
}

namespace com.ibm.team.filesystem.rest.client.resource
{
	public class ResourcePropertiesDTO
	{
		public bool Shared { get; set; }

		public ShareDTO Share { get; set; }
	}

	public class ShareDTO
	{
		public string RepositoryId { get; set; }
	}
}

namespace com.ibm.team.filesystem.rest.client.changeset
{
	public class CheckInResultDTO
	{
		public bool Cancelled { get; set; }

		public string[] ChangeSetsCommitted { get; set; }
	}

	public class ChangeSetCheckinParms
	{
		public static readonly ChangeSetCheckinParms DefaultInstance = new ChangeSetCheckinParms();

		/// <summary>
		/// The user's preference to edit the comment when checking in and delivering.
		/// </summary>
		public bool AskForCheckinComment { get; set; }
	}
}

namespace com.ibm.team.scm.ui.util
{
	public static class FilesystemUtil
	{
		public class GetResourcePropertiesArgs
		{
			public GetResourcePropertiesArgs(string sandbox, string path)
			{
				Sandbox = sandbox;
				Path = path;
			}

			public string Sandbox { get; private set; }

			public string Path { get; private set; }
		}

		public static ResourcePropertiesDTO DoGetResourceProperties(GetResourcePropertiesArgs args, IProgressMonitor monitor)
		{
			SharedSandbox share = FilesystemClient.DefaultInstance.FindShare(Path.Combine(args.Sandbox, args.Path));
			if (share == null)
			{
				return new ResourcePropertiesDTO();
			}
			if (FilesystemClient.DefaultInstance.OutOfSyncWorkspaces.Contains(share.WorkspaceId))
			{
				throw new WorkspaceOutofSyncException(share.WorkspaceId);
			}
			return new ResourcePropertiesDTO { Shared = true, Share = new ShareDTO { RepositoryId = share.Repository.Id } };
		}

		/// <summary>
		/// The sandbox workspace's undelivered change sets that hold a versionable (that file or a file
		/// under that folder).
		/// </summary>
		public static OutgoingFileSyncInformation[] GetOutgoingChangeSetInfo(IProgressMonitor monitor, string[] versionables, string sandbox)
		{
			return GetOutgoingChangeSetInfo(versionables, sandbox, false);
		}

		public static OutgoingFileSyncInformation[] GetActiveOutgoingChangeSetInfo(IProgressMonitor monitor, string[] versionables, string sandbox)
		{
			return GetOutgoingChangeSetInfo(versionables, sandbox, true);
		}

		private static OutgoingFileSyncInformation[] GetOutgoingChangeSetInfo(string[] versionables, string sandbox, bool activeOnly)
		{
			SharedSandbox share = FilesystemClient.DefaultInstance.GetShare(sandbox);
			string[] paths = versionables.Select(versionable => Path.GetFullPath(Path.Combine(sandbox, versionable))).ToArray();
			return ToSyncInformation(FilesystemClient.DefaultInstance.ChangeSets.Where(cs =>
				share.Holds(cs) && !cs.Delivered && (cs.Active || !activeOnly) && cs.Files.Any(file => paths.Any(path => SharedSandbox.IsUnder(file, path)))));
		}

		public static OutgoingFileSyncInformation[] GetOutgoingChangeSetInfoFromChangeSetIds(IProgressMonitor monitor, string[] changeSetIds)
		{
			return ToSyncInformation(FilesystemClient.DefaultInstance.ChangeSets.Where(cs => changeSetIds.Contains(cs.Id)));
		}

		private static OutgoingFileSyncInformation[] ToSyncInformation(IEnumerable<ChangeSet> changeSets)
		{
			return changeSets.Select(cs => new OutgoingFileSyncInformation
			{
				sourceRepositoryURI = cs.RepositoryURI,
				sourceWorkspaceId = cs.WorkspaceId,
				changesetId = cs.Id,
				changeSetComment = cs.Comment,
				workItemInfos = cs.WorkItemIds.Select(id => new WorkItemInfo
				{
					WorkItemId = id,
					Label = TeamPlatform.GetTeamRepositoryClient().GetTeamRepository(cs.RepositoryURI).WorkItems.Where(item => item.ItemId == id).Select(item => item.Summary).FirstOrDefault(),
				}).ToArray(),
			}).ToArray();
		}

		public static void SetChangeSetComment(IProgressMonitor monitor, OutgoingFileSyncInformation[] infos, string comment)
		{
			foreach (ChangeSet changeSet in FilesystemClient.DefaultInstance.ChangeSets.Where(cs => infos.Any(info => info.changesetId == cs.Id)))
			{
				changeSet.Comment = comment;
			}
		}

		/// <summary>
		/// Prompts for a new comment; an empty line keeps the comment, the end of input gives null.
		/// </summary>
		public static bool GetChangeSetComment(string comment, out string newComment)
		{
			Console.Write("Comment [{0}]: ", comment);
			string line = Console.ReadLine();
			newComment = line == "" ? comment : line;
			return line != null;
		}

		public static void WarnOutOfSyncWorkspaces(WorkspaceOutofSyncException e)
		{
			Console.Error.WriteLine("Warning: {0}", e.Message);
		}
	}
}
