/*
 * A nested Style resource class that refreshes Android resource IDs once, when the class is first
 * used.
 */
using System.CodeDom.Compiler;
using Android.Runtime;


namespace ZenlaTix.Droid {
	public partial class Resource {
		public partial class Style {
			static Style()
			{
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}

			/// <summary>
			/// The private constructor prevents creating instances.
			/// </summary>
			private Style()
			{
			}
		}

	}
}
