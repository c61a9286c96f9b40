using System.Collections.Generic;

namespace HybrisConnect.Model
{
    /// <summary>
    /// The XML body of a 401 or 400 reply.
    /// </summary>
    public class errorList
    {
        public error errors { get; set; }
    }

    public class error
    {
        public string type { get; set; }
        public string message { get; set; }
    }

    /// <summary>
    /// The JSON body of a 403 reply.
    /// </summary>
    public class ForbiddenError
    {
        public List<error> errors { get; set; }
    }
}
