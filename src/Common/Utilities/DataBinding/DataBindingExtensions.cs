using System;
using System.Collections.Generic;

namespace Quatezo.Common.Utilities.DataBinding
{
	public static class DataBindingExtensions
	{
		/// <summary>
		/// Sets the field and raises the handler, with the sender as its sender, only when the value changed.
		/// </summary>
		public static void SetAndNotifyIfChanged<T>(this object sender, ref T field, T value, EventHandler handler)
		{
			// The value is compared with the default comparer for T, so an equal value leaves the
			// field as it is and raises nothing.
			if (EqualityComparer<T>.Default.Equals(field, value))
				return;

			field = value;
			if (handler != null)
				handler(sender, EventArgs.Empty);
		}
	}
}
