/*
 * Event data that carries one string each: a workspace's status message, or the name of the
 * controller setup to edit.
 */
using System;

namespace PowerTool_WPF
{
	public class WorkspaceStatusUpdateEventArgs : EventArgs
	{
		public string Message { get; }

		public WorkspaceStatusUpdateEventArgs(string message)
		{
			Message = message;
		}
	}

	public class ControllerSetupEditRequestEventArgs : EventArgs
	{
		public string ControllerName { get; }

		public ControllerSetupEditRequestEventArgs(string controllerName)
		{
			ControllerName = controllerName;
		}
	}
}
