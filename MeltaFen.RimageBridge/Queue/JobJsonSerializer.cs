using System.Web.Script.Serialization;

namespace MeltaFen.RimageBridge.Queue
{
    /// <summary>
    /// JSON (de)serialization for queue request/state documents, using the .NET Framework's own
    /// System.Web.Script.Serialization.JavaScriptSerializer (System.Web.Extensions).
    /// </summary>
    public static class JobJsonSerializer
    {
        private static JavaScriptSerializer CreateSerializer()
        {
            // A new serializer is built per call, so no instance is shared across threads.
            return new JavaScriptSerializer
            {
                // 10 MB - well above a job document's size, prevents any length failure on an
                // unexpectedly large payload.
                MaxJsonLength = 1024 * 1024 * 10
            };
        }

        public static string Serialize<T>(T value)
        {
            return CreateSerializer().Serialize(value);
        }

        public static T Deserialize<T>(string json)
        {
            return CreateSerializer().Deserialize<T>(json);
        }
    }
}
