namespace ZenlaTix
{
    /// <summary>
    /// The answer to a security token request: MessageCode 0 with the Token, otherwise the
    /// code and Message of the failure (the sign-in treats 602 as offline).
    /// </summary>
    public class MGToken
    {
        public int MessageCode { get; set; }
        public string Message { get; set; }
        public string Token { get; set; }
    }
}
