using System;
namespace ZenlaTix
{
	/// <summary>
	/// Reported after a sync finishes. RecordCount is a total.
	/// </summary>
	public class PostProcessEventArgs : EventArgs
	{
		/// <summary>
		/// Gets or sets the message.
		/// </summary>
		/// <value>The message.</value>
		public string Message { get; set; }
		/// <summary>
		/// Gets or sets the total number of records.
		/// </summary>
		/// <value>The total.</value>
		public int RecordCount { get; set; }
	}
}
