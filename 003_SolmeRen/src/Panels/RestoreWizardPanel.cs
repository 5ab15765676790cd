/*
 * Base for restore wizard panels: a subclass calls RaiseOnNext to tell OnNext subscribers that the
 * panel is done.
 */
using System;
using System.Windows.Controls;

namespace SolmeRen.Panels
{
	public abstract class RestoreWizardPanel : UserControl
	{
		public event EventHandler<EventArgs> OnNext;

		public RestoreWizardPanel()
		{
		}

		protected void RaiseOnNext()
		{
			if (OnNext != null)
			{
				OnNext(this, new EventArgs());
			}
		}
	}
}
