/*
 * Event data holding a project id and a Canceled flag, both public writable fields.
 */
using System;
using System.Windows.Forms;

namespace TerProAdmModule.Views
{
	public class ProjectEventArgs : EventArgs
	{
		public string ProjectId;
		public bool Canceled;
	}
}
