// Stand-in for the client's foundation libraries: progress monitors, the operation runner, the
// progress and message dialogs, the error dialog and the trace. The dialogs are console stand-ins.
using System;
using System.Diagnostics;
using System.Windows;

using com.ibm.team.foundation.core.operationrunner;

namespace com.ibm.team.foundation.core.operationrunner
{
	public interface IProgressMonitor
	{
		void BeginTask(string name, int totalWork);
		void Worked(int work);
		void Done();
		bool IsCanceled { get; }
	}

	/// <summary>
	/// Claims a number of the parent's ticks and hands them to the parent when it is done.
	/// </summary>
	public class SubProgressMonitor : IProgressMonitor
	{
		private IProgressMonitor parent;
		private int ticks;

		public SubProgressMonitor(IProgressMonitor parent, int ticks)
		{
			this.parent = parent;
			this.ticks = ticks;
		}

		public bool IsCanceled
		{
			get { return parent.IsCanceled; }
		}

		public void BeginTask(string name, int totalWork)
		{
		}

		public void Worked(int work)
		{
		}

		public void Done()
		{
			if (ticks > 0)
			{
				parent.Worked(ticks);
				ticks = 0;
			}
		}
	}

	public static class ProgressMonitorUtil
	{
		public static IProgressMonitor BeginWork(IProgressMonitor monitor, string name, int totalWork)
		{
			monitor.BeginTask(name, totalWork);
			return monitor;
		}

		public static void CheckCancel(IProgressMonitor monitor)
		{
			if (monitor.IsCanceled)
			{
				throw new OperationCanceledException();
			}
		}
	}
}

namespace com.ibm.team.foundation.ui
{
	/// <summary>
	/// Writes each task it begins as "title: name"; there is no cancel button here.
	/// </summary>
	public class ProgressMonitorDialog : IProgressMonitor
	{
		private string title;

		public ProgressMonitorDialog(object owner, string title)
		{
			this.title = title;
		}

		public bool IsCanceled
		{
			get { return false; }
		}

		public void BeginTask(string name, int totalWork)
		{
			Console.WriteLine("{0}: {1}", title, name);
		}

		public void Worked(int work)
		{
		}

		public void Done()
		{
		}
	}

	public static class ExceptionHandler
	{
		public static void Handle(string title, string message, Exception e)
		{
			Console.Error.WriteLine("{0}: {1} {2}", title, message, e.Message);
		}
	}

	public static class MessageDialog
	{
		/// <summary>
		/// Asks on the console: y is Yes, n is No, anything else the default.
		/// </summary>
		public static MessageBoxResult YesNo(string title, string message, MessageBoxResult defaultResult)
		{
			Console.Write("{0}: {1} (y/n) ", title, message);
			string answer = Console.ReadLine();
			return answer == "y" ? MessageBoxResult.Yes : answer == "n" ? MessageBoxResult.No : defaultResult;
		}
	}
}

namespace com.ibm.team.foundation.ui.operationrunner
{
	/// <summary>
	/// Runs the operation on the calling thread with the dialog as its monitor, then the completion
	/// step with its result, a cancel or its error.
	/// </summary>
	public class OperationRunner<TArgs, TResult>
	{
		private com.ibm.team.foundation.ui.ProgressMonitorDialog progress;

		public OperationRunner(com.ibm.team.foundation.ui.ProgressMonitorDialog progress)
		{
			this.progress = progress;
		}

		public bool IsBlocking { get; set; }

		public bool CanCancel { get; set; }

		public void Run(Func<TArgs, IProgressMonitor, TResult> operation, TArgs args, Action<TArgs, TResult, bool, Exception> completed)
		{
			TResult result;
			try
			{
				result = operation(args, progress);
			}
			catch (OperationCanceledException)
			{
				completed(args, default(TResult), true, null);
				return;
			}
			catch (Exception e)
			{
				completed(args, default(TResult), false, e);
				return;
			}
			completed(args, result, false, null);
		}
	}
}

namespace com.ibm.team.RTC.NET.diagnostic
{
	public static class RTCTrace
	{
		public static void Msg(TraceLevel level, string message)
		{
			Trace.WriteLine(message, level.ToString());
		}
	}
}
