/*
 * Holds a method call's result as mapped from JSON by Newtonsoft attributes, with the error text
 * read from a lowercase "error" key.
 */
using Newtonsoft.Json;

namespace ZenlaTix
{
	public class MethodResponse{
		[JsonProperty("Message")]
		public string Message { get; set; }

		[JsonProperty("MessageCode")]
		public int MessageCode { get; set; }

		[JsonProperty("Parameters")]
		public string[] Parameters { get; set; }

		[JsonProperty("ReturnValue")]
		public int? ReturnValue { get; set; }

		[JsonProperty("error")]
		public string Error { get; set; }

		public MethodResponse(){

			this.Message = null;
			this.MessageCode = 0;
			// ReturnValue starts at 0 rather than null, so it stays 0 when the JSON omits it.
			this.ReturnValue = 0;
		}
	}
}
