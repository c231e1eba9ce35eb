// Stand-in for the repository client, its sign-in and the work item libraries: repositories and
// their work items live in memory, sign-in needs no credentials and the work item selection dialog
// is a console prompt.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;

using com.ibm.team.repository.client;
using com.ibm.team.repository.common;
using com.ibm.team.workitem.ui.explorer.attributes;

namespace com.ibm.team.repository.common
{
	public interface ITeamRepository
	{
		string Id { get; }
		string RepositoryURI { get; }
		bool LoggedIn { get; }
		void Login();
		IList<WorkItemSummary> WorkItems { get; }
	}
}

namespace com.ibm.team.repository.client
{
	public class TeamRepository : ITeamRepository
	{
		public TeamRepository(string repositoryURI)
		{
			Id = Guid.NewGuid().ToString();
			RepositoryURI = repositoryURI;
			WorkItems = new List<WorkItemSummary>();
		}

		public string Id { get; private set; }

		public string RepositoryURI { get; private set; }

		public bool LoggedIn { get; private set; }

		public IList<WorkItemSummary> WorkItems { get; private set; }

		public void Login()
		{
			LoggedIn = true;
		}
	}

	public class TeamRepositoryClient
	{
		private Dictionary<string, ITeamRepository> repositories = new Dictionary<string, ITeamRepository>();

		/// <summary>
		/// The same repository for the same URI, created logged out the first time.
		/// </summary>
		public ITeamRepository GetTeamRepository(string repositoryURI)
		{
			ITeamRepository repository;
			if (!repositories.TryGetValue(repositoryURI, out repository))
			{
				repository = new TeamRepository(repositoryURI);
				repositories.Add(repositoryURI, repository);
			}
			return repository;
		}
	}

	public static class TeamPlatform
	{
		private static TeamRepositoryClient client = new TeamRepositoryClient();

		public static TeamRepositoryClient GetTeamRepositoryClient()
		{
			return client;
		}
	}
}

namespace com.ibm.team.process.ui.authentication
{
	public static class RepositoryConnectionUtils
	{
		public static ITeamRepository ValidateRepositoryConnection(Dispatcher dispatcher, string repositoryUrl)
		{
			return TeamPlatform.GetTeamRepositoryClient().GetTeamRepository(repositoryUrl);
		}

		public static bool IsRepoLoggedIn(ITeamRepository repository)
		{
			return repository != null && repository.LoggedIn;
		}
	}
}

namespace com.ibm.team.workitem.ui.explorer.attributes
{
	public class WorkItemSummary
	{
		public WorkItemSummary(string itemId, string summary)
		{
			ItemId = itemId;
			Summary = summary;
		}

		public string ItemId { get; private set; }

		public string Summary { get; private set; }
	}
}

namespace com.ibm.team.workitem.ui.dialogs.workitemselection
{
	public static class WorkItemSelectionDialog
	{
		private static List<WorkItemSummary> history = new List<WorkItemSummary>();

		/// <summary>
		/// Recently picked work items, the latest first.
		/// </summary>
		public static IList<WorkItemSummary> History
		{
			get { return history; }
		}

		public static void AddToHistory(WorkItemSummary workItem)
		{
			history.RemoveAll(item => item.ItemId == workItem.ItemId);
			history.Insert(0, workItem);
		}

		/// <summary>
		/// Lists the repository's work items, those in the history first, and reads one line of ids;
		/// null when the input ends (the dialog was dismissed).
		/// </summary>
		public static IList<WorkItemSummary> GetWorkItems(object owner, ITeamRepository repository)
		{
			List<string> recent = history.Select(item => item.ItemId).ToList();
			foreach (WorkItemSummary item in repository.WorkItems.OrderBy(item => recent.Contains(item.ItemId) ? recent.IndexOf(item.ItemId) : recent.Count))
			{
				Console.WriteLine("{0} {1}", item.ItemId, item.Summary);
			}
			Console.Write("Work items: ");
			string line = Console.ReadLine();
			if (line == null)
			{
				return null;
			}

			List<WorkItemSummary> picked = new List<WorkItemSummary>();
			foreach (string id in line.Split(new char[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries))
			{
				WorkItemSummary item = repository.WorkItems.FirstOrDefault(workItem => workItem.ItemId == id);
				if (item == null)
				{
					Console.WriteLine("Unknown work item {0}", id);
				}
				else
				{
					picked.Add(item);
				}
			}
			return picked;
		}
	}
}
