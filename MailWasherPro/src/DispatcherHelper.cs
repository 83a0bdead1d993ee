/*
 * Lets the calling UI thread process its pending dispatcher work before it continues. It does this
 * by running a nested message loop that a queued Background-priority callback ends.
 */
using System;
using System.Security.Permissions;
using System.Windows.Threading;

namespace MailWasherPro
{
	public static class DispatcherHelper
	{
		[SecurityPermissionAttribute(SecurityAction.Demand, Flags = SecurityPermissionFlag.UnmanagedCode)]
		public static void DoEvents()
		{
			DispatcherFrame frame = new DispatcherFrame();

			// Background ranks below input and render priority, so ExitFrames runs, and ends the
			// frame, only after that higher-priority work already queued has been handled.
			_ = Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new DispatcherOperationCallback(ExitFrames), frame);
			
			// PushFrame blocks here, pumping messages, until ExitFrames sets Continue to false. An
			// InvalidOperationException from it is swallowed, so the caller simply carries on
			// without the pump.
			try { Dispatcher.PushFrame(frame); }
			catch (InvalidOperationException)
			{}
		}

		private static object ExitFrames(object frame)
		{
			((DispatcherFrame) frame).Continue = false;
			return null;
		}
	}
}
