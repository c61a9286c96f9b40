namespace HybrisConnect.Model
{
    public class Token
    {
        public static string HybrisToken { get; set; }
    }

    /// <summary>
    /// The JSON reply of the token endpoint.
    /// </summary>
    public class Rootobject
    {
        public string access_token { get; set; }
    }
}
