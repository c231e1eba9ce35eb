using System.Linq;
using System.Windows;
using System.Windows.Controls;

using com.ibm.team.filesystem.client;

using com.ibm.team.scm.workitem.resources;


namespace com.ibm.team.scm.workitem.util
{
	/// <summary>
	/// Lists the work items linked to one change set of a repository, read-only or with a check box
	/// each to pick the links to remove.
	/// </summary>
	public class AddRemoveWorkItemDialog : Window
	{
		private bool isRemove;
		private StackPanel workItemList = new StackPanel();

		public AddRemoveWorkItemDialog(Window owner, string repositoryURI, string commandDescription, bool isRemove)
		{
			this.isRemove = isRemove;
			Owner = owner;
			Title = commandDescription;
			SizeToContent = SizeToContent.WidthAndHeight;

			StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
			if (isRemove)
			{
				Button ok = new Button { Content = ScmWorkItemLibraryResources.OK, IsDefault = true, Margin = new Thickness(5) };
				ok.Click += delegate { DialogResult = true; };
				buttons.Children.Add(ok);
				buttons.Children.Add(new Button { Content = ScmWorkItemLibraryResources.Cancel, IsCancel = true, Margin = new Thickness(5) });
			}
			else
			{
				buttons.Children.Add(new Button { Content = ScmWorkItemLibraryResources.Close, IsCancel = true, IsDefault = true, Margin = new Thickness(5) });
			}

			StackPanel panel = new StackPanel { Margin = new Thickness(10) };
			panel.Children.Add(new TextBlock { Text = repositoryURI, Margin = new Thickness(5) });
			panel.Children.Add(workItemList);
			panel.Children.Add(buttons);
			Content = panel;
		}

		/// <summary>
		/// Shows the work items read-only until the dialog is closed.
		/// </summary>
		public void ShowWorkItems(WorkItemInfo[] workItemInfos)
		{
			AddWorkItems(workItemInfos);
			ShowDialog();
		}

		/// <summary>
		/// Returns the checked work items on OK and an empty array otherwise.
		/// </summary>
		public WorkItemInfo[] GetRemovedWorkItems(WorkItemInfo[] workItemInfos)
		{
			AddWorkItems(workItemInfos);
			if (ShowDialog() != true)
			{
				return new WorkItemInfo[0];
			}
			return workItemList.Children.OfType<CheckBox>().Where(box => box.IsChecked == true).Select(box => (WorkItemInfo)box.Tag).ToArray();
		}

		private void AddWorkItems(WorkItemInfo[] workItemInfos)
		{
			foreach (WorkItemInfo info in workItemInfos)
			{
				string text = info.WorkItemId + " " + info.Label;
				workItemList.Children.Add(isRemove ? (UIElement)new CheckBox { Content = text, Tag = info, Margin = new Thickness(5) } : new TextBlock { Text = text, Margin = new Thickness(5) });
			}
		}
	}
}
